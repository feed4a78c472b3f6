using static Valvaren.Client.Windows.MochaSpeexNativeMethods;

namespace Valvaren.Client.Windows;

/// <summary>
/// Speex noise suppression for the microphone audio of Opus calls, run on the capture thread and
/// reset from the UI thread. It assumes the preferred Opus rate; without libspeexdsp the audio
/// passes through unchanged.
/// </summary>
internal sealed class MochaOpusNoiseReduction
{
    private readonly object _gate = new();
    private IntPtr _state;
    private int _frameSize;

    public void Reset()
    {
        lock (_gate)
        {
            if (_state != IntPtr.Zero)
            {
                speex_preprocess_state_destroy(_state);
                _state = IntPtr.Zero;
            }
        }
    }

    public byte[] ApplyToPcm16Mono(byte[] pcm16Mono)
    {
        var frameSize = pcm16Mono.Length / sizeof(short);
        if (frameSize == 0 || !IsLoaded)
        {
            return pcm16Mono;
        }

        var samples = new short[frameSize];
        Buffer.BlockCopy(pcm16Mono, 0, samples, 0, frameSize * sizeof(short));

        lock (_gate)
        {
            if (_state == IntPtr.Zero || frameSize != _frameSize)
            {
                Reset();
                _state = speex_preprocess_state_init(frameSize, (int)MochaMediaAudioSettings.PreferredOpus.SampleRate);
                var enabled = 1;
                speex_preprocess_ctl(_state, SPEEX_PREPROCESS_SET_DENOISE, ref enabled);
                _frameSize = frameSize;
            }

            speex_preprocess_run(_state, samples);
        }

        var result = new byte[frameSize * sizeof(short)];
        Buffer.BlockCopy(samples, 0, result, 0, result.Length);
        return result;
    }
}
