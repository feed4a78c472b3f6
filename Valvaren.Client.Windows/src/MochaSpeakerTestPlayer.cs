/*
 * Plays a four-second sine tone on a chosen WaveOut device and raises PlaybackCompleted once the
 * device marks the buffer done. Start opens the device, copies a 16-bit mono PCM buffer into
 * unmanaged memory, then prepares and writes a single header before launching a background poll.
 * The poll reads the header's flags every 150 ms and, when the done flag appears, tears everything
 * down. Stop, Dispose, a failed write and completion all release resources through StopInternal,
 * under one lock.
 */
using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// Speaker test tone played through the legacy WaveOut API.
/// </summary>
internal sealed class MochaSpeakerTestPlayer : IDisposable
{
    /// <summary>
    /// Guards the handle, both unmanaged pointers and the poll token source, which the polling task
    /// and callers reach from different threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Non-zero only while a device is open; IsPlaying relies on this.
    /// </summary>
    private System.IntPtr _handle = System.IntPtr.Zero;
    private System.IntPtr _bufferPointer = System.IntPtr.Zero;
    private System.IntPtr _headerPointer = System.IntPtr.Zero;
    private CancellationTokenSource? _pollCancellation;

    /// <summary>
    /// Raised only when the poll sees the done flag, never on Stop or Dispose.
    /// </summary>
    public event System.EventHandler? PlaybackCompleted;

    public bool IsPlaying
    {
        get
        {
            lock (_sync)
            {
                return _handle != System.IntPtr.Zero;
            }
        }
    }

    public bool Start(int deviceId, int volumePercent)
    {
        // Releases any earlier tone first so a repeated Start does not leak its device or memory.
        Stop();

        lock (_sync)
        {
            // Rate, channel count and bit depth must match CreateToneBuffer's 22050 Hz, two-byte
            // samples.
            var format = NativeMethods.CreatePcmFormat(22050, 1, 16);
            if (NativeMethods.waveOutOpen(out _handle, (uint)deviceId, ref format, System.IntPtr.Zero, System.IntPtr.Zero, 0) != 0)
            {
                _handle = System.IntPtr.Zero;
                return false;
            }

            var pcmBuffer = CreateToneBuffer(volumePercent);
            // Unmanaged copy because the device keeps reading after waveOutWrite returns, and a
            // managed array may be moved.
            _bufferPointer = Marshal.AllocHGlobal(pcmBuffer.Length);
            Marshal.Copy(pcmBuffer, 0, _bufferPointer, pcmBuffer.Length);

            var header = new NativeMethods.WAVEHDR
            {
                lpData = _bufferPointer,
                dwBufferLength = (uint)pcmBuffer.Length,
                dwFlags = 0
            };

            // The header is unmanaged too, so the driver can set dwFlags in place for HasCompleted
            // to read back.
            _headerPointer = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WAVEHDR>());
            Marshal.StructureToPtr(header, _headerPointer, false);

            if (NativeMethods.waveOutPrepareHeader(_handle, _headerPointer, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>()) != 0 ||
                NativeMethods.waveOutWrite(_handle, _headerPointer, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>()) != 0)
            {
                // The handle is already open here, so this also closes it and frees both
                // allocations.
                StopInternal(notifyCompleted: false);
                return false;
            }

            _pollCancellation = new CancellationTokenSource();
            _ = MonitorCompletionAsync(_pollCancellation.Token);
            return true;
        }
    }

    public void Stop()
    {
        StopInternal(notifyCompleted: false);
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task MonitorCompletionAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation makes the delay throw OperationCanceledException, which the empty
                // catch absorbs.
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                if (HasCompleted())
                {
                    // StopInternal cancels and disposes this loop's own token source, so the loop
                    // returns instead of checking it again.
                    StopInternal(notifyCompleted: true);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool HasCompleted()
    {
        lock (_sync)
        {
            // A header already freed by teardown counts as finished.
            if (_headerPointer == System.IntPtr.Zero)
            {
                return true;
            }

            var header = Marshal.PtrToStructure<NativeMethods.WAVEHDR>(_headerPointer);
            return (header.dwFlags & NativeMethods.WHDR_DONE) != 0;
        }
    }

    private void StopInternal(bool notifyCompleted)
    {
        EventHandler? completed = null;

        lock (_sync)
        {
            _pollCancellation?.Cancel();
            _pollCancellation?.Dispose();
            _pollCancellation = null;

            if (_handle != System.IntPtr.Zero)
            {
                // Resetting stops playback and hands the header back, which must happen before
                // unpreparing and freeing it.
                NativeMethods.waveOutReset(_handle);
            }

            if (_headerPointer != System.IntPtr.Zero && _handle != System.IntPtr.Zero)
            {
                NativeMethods.waveOutUnprepareHeader(_handle, _headerPointer, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>());
            }

            if (_headerPointer != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_headerPointer);
                _headerPointer = System.IntPtr.Zero;
            }

            if (_bufferPointer != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_bufferPointer);
                _bufferPointer = System.IntPtr.Zero;
            }

            if (_handle != System.IntPtr.Zero)
            {
                NativeMethods.waveOutClose(_handle);
                _handle = System.IntPtr.Zero;
            }

            if (notifyCompleted)
            {
                // Copied under the lock but invoked after it is released, so handlers do not run
                // while holding it.
                completed = PlaybackCompleted;
            }
        }

        completed?.Invoke(this, System.EventArgs.Empty);
    }

    private static byte[] CreateToneBuffer(int volumePercent)
    {
        const int sampleRate = 22050;
        const double seconds = 4.0;
        const double freqHz = 523.25; // C5 as a cleaner speaker-test tone.
        // 22050 × 4.0 gives 88200 samples, or 176400 bytes.
        var sampleCount = (int)(sampleRate * seconds);
        // Peak is capped at 22% of full scale; for example, 50 gives 0.11, so the peak is about
        // 3604, and 150 is clamped to 100.
        var volume = System.Math.Clamp(volumePercent, 0, 100) / 100.0 * 0.22;
        var buffer = new byte[sampleCount * 2];

        for (var i = 0; i < sampleCount; i++)
        {
            var sample = (short)(System.Math.Sin((i * 2.0 * System.Math.PI * freqHz) / sampleRate) * short.MaxValue * volume);
            // Low byte first, the little-endian order 16-bit PCM uses.
            buffer[i * 2] = (byte)(sample & 0xFF);
            buffer[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }

        return buffer;
    }
}
