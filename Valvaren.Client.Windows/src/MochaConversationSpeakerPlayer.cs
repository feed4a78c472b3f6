using System.Runtime.InteropServices;

namespace Valvaren.Client.Windows;

/// <summary>
/// Streams a call's received 16-bit mono PCM to a WaveOut device, one header per chunk, and keeps
/// what it played as the echo reference for the microphone. The network thread plays, the capture
/// thread cancels echo and the UI thread starts and stops it, so all of it works under one lock.
/// </summary>
internal sealed class MochaConversationSpeakerPlayer : IDisposable
{
    // About 400 ms of 20 ms chunks; a chunk arriving when that much is still queued is dropped, so
    // the delay cannot grow without bound.
    private const int MaxQueuedBuffers = 20;

    private readonly object _sync = new();
    private readonly List<(IntPtr Header, IntPtr Buffer)> _queued = new();
    private IntPtr _handle = IntPtr.Zero;
    private int _volumePercent = 100;
    private MochaSpeexEchoCanceller? _echoCanceller;

    public bool IsStarted
    {
        get
        {
            lock (_sync)
            {
                return _handle != IntPtr.Zero;
            }
        }
    }

    public uint SampleRate { get; private set; }

    public bool Start(int deviceId, int volumePercent, uint sampleRate)
    {
        Stop();

        lock (_sync)
        {
            var format = NativeMethods.CreatePcmFormat(sampleRate, MochaLegacyMediaFormat.Channels, MochaLegacyMediaFormat.BitsPerSample);
            if (NativeMethods.waveOutOpen(out _handle, (uint)deviceId, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0)
            {
                _handle = IntPtr.Zero;
                return false;
            }

            SampleRate = sampleRate;
            _volumePercent = Math.Clamp(volumePercent, 0, 100);
            _echoCanceller = new MochaSpeexEchoCanceller(sampleRate);
            return true;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_handle != IntPtr.Zero)
            {
                // Reset returns every queued header, so each can be unprepared and freed.
                NativeMethods.waveOutReset(_handle);
                foreach (var (header, buffer) in _queued)
                {
                    ReleaseBuffer(header, buffer);
                }

                _queued.Clear();
                NativeMethods.waveOutClose(_handle);
                _handle = IntPtr.Zero;
            }

            _echoCanceller?.Dispose();
            _echoCanceller = null;
        }
    }

    public void SetVolumePercent(int volumePercent)
    {
        lock (_sync)
        {
            _volumePercent = Math.Clamp(volumePercent, 0, 100);
        }
    }

    public void PlayPcmChunk(byte[] pcm16Mono)
    {
        lock (_sync)
        {
            if (_handle == IntPtr.Zero || pcm16Mono.Length == 0)
            {
                return;
            }

            _queued.RemoveAll(entry =>
            {
                // Bit 0x1 of dwFlags is WHDR_DONE, set by the driver once the buffer has played.
                if ((Marshal.PtrToStructure<NativeMethods.WAVEHDR>(entry.Header).dwFlags & NativeMethods.WHDR_DONE) == 0)
                {
                    return false;
                }

                ReleaseBuffer(entry.Header, entry.Buffer);
                return true;
            });
            if (_queued.Count >= MaxQueuedBuffers)
            {
                return;
            }

            // The volume is applied to the samples, so the echo reference is what is heard.
            var played = new byte[pcm16Mono.Length & ~1];
            for (var i = 0; i < played.Length; i += 2)
            {
                var sample = (short)Math.Clamp(BitConverter.ToInt16(pcm16Mono, i) * _volumePercent / 100, short.MinValue, short.MaxValue);
                played[i] = (byte)(sample & 0xFF);
                played[i + 1] = (byte)((sample >> 8) & 0xFF);
            }

            var buffer = Marshal.AllocHGlobal(played.Length);
            Marshal.Copy(played, 0, buffer, played.Length);
            var header = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WAVEHDR>());
            Marshal.StructureToPtr(new NativeMethods.WAVEHDR { lpData = buffer, dwBufferLength = (uint)played.Length }, header, false);

            if (NativeMethods.waveOutPrepareHeader(_handle, header, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>()) != 0 ||
                NativeMethods.waveOutWrite(_handle, header, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>()) != 0)
            {
                ReleaseBuffer(header, buffer);
                return;
            }

            _queued.Add((header, buffer));
            _echoCanceller?.AddPlayedPcm(played);
        }
    }

    /// <summary>
    /// Cancels the echo of what this player played from a microphone chunk at the player's rate.
    /// </summary>
    public byte[] ApplyAcousticEchoCancellation(byte[] micPcm)
    {
        // Under the lock, so Stop cannot dispose the canceller while it runs.
        lock (_sync)
        {
            return _echoCanceller?.Cancel(micPcm) ?? micPcm;
        }
    }

    /// <summary>
    /// The Opus path uses the same canceller (the player runs at the Opus rate then); its noise
    /// reduction follows in MochaOpusNoiseReduction.
    /// </summary>
    public byte[] ApplyOpusEchoCancellation(byte[] micPcm) => ApplyAcousticEchoCancellation(micPcm);

    public void Dispose()
    {
        Stop();
    }

    private void ReleaseBuffer(IntPtr header, IntPtr buffer)
    {
        NativeMethods.waveOutUnprepareHeader(_handle, header, (uint)Marshal.SizeOf<NativeMethods.WAVEHDR>());
        Marshal.FreeHGlobal(header);
        Marshal.FreeHGlobal(buffer);
    }
}
