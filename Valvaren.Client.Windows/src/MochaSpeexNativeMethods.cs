/*
 * P/Invoke declarations for libspeexdsp's echo canceller and preprocessor, all with the cdecl
 * convention. Each state_init call returns a native handle. That handle goes to the matching ctl,
 * cancellation or run calls and must be released once with the matching destroy call. The short
 * arrays are passed as 16-bit sample buffers.
 */
using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// libspeexdsp imports (speex_echo.h, speex_preprocess.h); spx_int16_t is short.
/// </summary>
internal static class MochaSpeexNativeMethods
{
    internal const int SPEEX_ECHO_SET_SAMPLING_RATE = 24;
    internal const int SPEEX_PREPROCESS_SET_DENOISE = 0;

    /// <summary>
    /// Check this before any import call, since calling into a library that cannot be loaded throws
    /// DllNotFoundException.
    /// </summary>
    internal static bool IsLoaded => MochaNativeCodecLibraries.IsAvailable(MochaNativeCodecLibraries.SpeexDsp);

    /// <summary>
    /// The filter length is in samples: at 16000 Hz the canceller's 200 ms tail gives 3200.
    /// </summary>
    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr speex_echo_state_init(int frameSize, int filterLength);

    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void speex_echo_state_destroy(IntPtr state);

    /// <summary>
    /// All three arrays must hold the frame size the state was created with.
    /// </summary>
    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void speex_echo_cancellation(IntPtr state, short[] recorded, short[] played, short[] output);

    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int speex_echo_ctl(IntPtr state, int request, ref int value);

    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr speex_preprocess_state_init(int frameSize, int samplingRate);

    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void speex_preprocess_state_destroy(IntPtr state);

    /// <summary>
    /// Processes the frame in place, overwriting samples.
    /// </summary>
    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int speex_preprocess_run(IntPtr state, short[] samples);

    [DllImport(MochaNativeCodecLibraries.SpeexDsp, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int speex_preprocess_ctl(IntPtr state, int request, ref int value);
}
