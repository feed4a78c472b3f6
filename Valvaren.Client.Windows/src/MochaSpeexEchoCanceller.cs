using static Valvaren.Client.Windows.MochaSpeexNativeMethods;

namespace Valvaren.Client.Windows;

/// <summary>
/// Speex acoustic echo cancellation for 16-bit mono PCM. What the speaker played is queued as the
/// far-end reference, and each microphone chunk is cancelled against the same number of the oldest
/// queued samples; the adaptive filter absorbs the playback delay up to its tail length. Playback
/// and capture threads both reach it, so it works under one lock. Without libspeexdsp the
/// microphone audio passes through unchanged.
/// </summary>
internal sealed class MochaSpeexEchoCanceller(uint sampleRate) : IDisposable
{
    private const int EchoTailMs = 200;
    // The reference is capped at one second, so a capture that stalls cannot make it grow for ever.
    private const int MaxReferenceMs = 1000;

    private readonly object _gate = new();
    private readonly Queue<short> _reference = new();
    private IntPtr _state;
    private int _frameSize;

    public void AddPlayedPcm(byte[] pcm16Mono)
    {
        lock (_gate)
        {
            for (var i = 0; i + 1 < pcm16Mono.Length; i += 2)
            {
                _reference.Enqueue(BitConverter.ToInt16(pcm16Mono, i));
            }

            while (_reference.Count > sampleRate * MaxReferenceMs / 1000)
            {
                _reference.Dequeue();
            }
        }
    }

    public byte[] Cancel(byte[] micPcm16Mono)
    {
        var frameSize = micPcm16Mono.Length / sizeof(short);
        if (frameSize == 0 || !IsLoaded)
        {
            return micPcm16Mono;
        }

        var recorded = new short[frameSize];
        var played = new short[frameSize];
        var output = new short[frameSize];
        Buffer.BlockCopy(micPcm16Mono, 0, recorded, 0, frameSize * sizeof(short));

        lock (_gate)
        {
            // Speex works on a fixed frame size, so a new chunk length starts a new state.
            if (_state == IntPtr.Zero || frameSize != _frameSize)
            {
                DestroyState();
                _state = speex_echo_state_init(frameSize, (int)(sampleRate * EchoTailMs / 1000));
                var rate = (int)sampleRate;
                speex_echo_ctl(_state, SPEEX_ECHO_SET_SAMPLING_RATE, ref rate);
                _frameSize = frameSize;
            }

            // Silence stands in for reference samples not played yet.
            for (var i = 0; i < frameSize && _reference.Count > 0; i++)
            {
                played[i] = _reference.Dequeue();
            }

            speex_echo_cancellation(_state, recorded, played, output);
        }

        var result = new byte[frameSize * sizeof(short)];
        Buffer.BlockCopy(output, 0, result, 0, result.Length);
        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DestroyState();
            _reference.Clear();
        }
    }

    private void DestroyState()
    {
        if (_state != IntPtr.Zero)
        {
            speex_echo_state_destroy(_state);
            _state = IntPtr.Zero;
        }
    }
}
