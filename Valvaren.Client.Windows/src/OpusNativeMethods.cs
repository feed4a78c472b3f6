/*
 * Binds the libopus C functions that create, use and destroy an encoder and a decoder, using the
 * cdecl convention and opaque IntPtr handles that the caller must later pass to the matching
 * destroy function. A caller checks IsLoaded before the first call, because each import resolves
 * the library only when it is first called. The opus.h constants below are passed to create and
 * compared with the error it returns.
 */
using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// libopus imports (opus.h); opus_int32 is int.
/// </summary>
internal static class OpusNativeMethods
{
    internal const int OPUS_OK = 0;
    internal const int OPUS_APPLICATION_VOIP = 2048;

    internal static bool IsLoaded => MochaNativeCodecLibraries.IsAvailable(MochaNativeCodecLibraries.Opus);

    /// <summary>
    /// These are exactly the rates that libopus accepts for an encoder or decoder; create reports
    /// OPUS_BAD_ARG for any other rate.
    /// </summary>
    public static bool IsSupportedSampleRate(uint sampleRate) => sampleRate is 8000 or 12000 or 16000 or 24000 or 48000;

    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr opus_encoder_create(int fs, int channels, int application, out int error);

    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int opus_encode(IntPtr encoder, short[] pcm, int frameSize, byte[] data, int maxDataBytes);

    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void opus_encoder_destroy(IntPtr encoder);

    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr opus_decoder_create(int fs, int channels, out int error);

    /// <summary>
    /// A null packet asks the decoder to conceal one lost frame of frameSize samples.
    /// </summary>
    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int opus_decode(IntPtr decoder, byte[]? data, int length, short[] pcm, int frameSize, int decodeFec);

    [DllImport(MochaNativeCodecLibraries.Opus, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void opus_decoder_destroy(IntPtr decoder);
}
