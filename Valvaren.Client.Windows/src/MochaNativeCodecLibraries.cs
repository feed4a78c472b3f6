using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// The codec imports name each library by its Windows name; without the -dev packages Linux has
/// only the versioned file (libopus.so.0, ...), which default probing never tries, so one resolver
/// maps each name to both.
/// </summary>
internal static class MochaNativeCodecLibraries
{
    internal const string Opus = "opus";
    internal const string Vpx = "vpx";
    internal const string SpeexDsp = "speexdsp";

    private static readonly Dictionary<string, string> LinuxNames = new()
    {
        [Opus] = "libopus.so.0",
        [Vpx] = "libvpx.so.7",
        [SpeexDsp] = "libspeexdsp.so.1"
    };

    private static readonly Dictionary<string, IntPtr> Handles = new();

    static MochaNativeCodecLibraries()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(MochaNativeCodecLibraries).Assembly,
            (name, _, _) => LinuxNames.ContainsKey(name) ? Load(name) : IntPtr.Zero);
    }

    /// <summary>
    /// True only when the library really loaded; the callers fall back to PCM and JPEG otherwise.
    /// </summary>
    internal static bool IsAvailable(string name) => Load(name) != IntPtr.Zero;

    private static IntPtr Load(string name)
    {
        lock (Handles)
        {
            if (!Handles.TryGetValue(name, out var handle)
                && !NativeLibrary.TryLoad(name, out handle)
                && !NativeLibrary.TryLoad(LinuxNames[name], out handle))
            {
                handle = IntPtr.Zero;
            }

            Handles[name] = handle;
            return handle;
        }
    }
}
