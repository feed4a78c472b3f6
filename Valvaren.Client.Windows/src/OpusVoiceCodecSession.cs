/*
 * Adapts libopus to the IMochaVoiceCodecSession calls. The constructor creates one encoder and one
 * decoder from the call's sample rate and channel count, and the encode and decode methods convert
 * between PCM byte arrays and the 16-bit sample arrays that libopus works on. Encoding always
 * hands libopus one whole frame. Decoding sizes its buffer for the longest packet, while a lost
 * frame is concealed for one frame only. Native error codes become InvalidOperationException.
 */
namespace Valvaren.Client.Windows;

/// <summary>
/// One Opus encoder and decoder for a call. The pump, the network thread and the UI thread (which
/// disposes it) all reach it, so every native call is made under one lock and a disposed session
/// answers with empty arrays.
/// </summary>
internal sealed class OpusVoiceCodecSession : IMochaVoiceCodecSession
{
    // The largest Opus packet is 120 ms, and a packet never needs more than 4000 bytes.
    private const int MaxPacketDurationMs = 120;
    private const int MaxPacketBytes = 4000;

    private readonly object _gate = new();
    private IntPtr _encoder;
    private IntPtr _decoder;

    public OpusVoiceCodecSession(MochaMediaAudioSettings settings)
    {
        if (!IsRuntimeAvailable)
        {
            throw new DllNotFoundException("The Opus library (opus / libopus.so.0) could not be loaded.");
        }

        Settings = settings;
        _encoder = OpusNativeMethods.opus_encoder_create((int)settings.SampleRate, settings.Channels, OpusNativeMethods.OPUS_APPLICATION_VOIP, out var error);
        if (error != OpusNativeMethods.OPUS_OK)
        {
            throw new InvalidOperationException($"The Opus encoder could not be created (error {error}).");
        }

        _decoder = OpusNativeMethods.opus_decoder_create((int)settings.SampleRate, settings.Channels, out error);
        if (error != OpusNativeMethods.OPUS_OK)
        {
            // A constructor that throws leaves no object for the caller to dispose, so this call
            // frees the encoder created above.
            Dispose();
            throw new InvalidOperationException($"The Opus decoder could not be created (error {error}).");
        }
    }

    public static bool IsRuntimeAvailable => OpusNativeMethods.IsLoaded;

    public MochaMediaAudioSettings Settings { get; }

    public byte[] EncodeAudioFrame(byte[] pcmFrameBytes)
    {
        // Opus takes whole frames only, so a short chunk is padded with silence.
        var samples = new short[Settings.PcmBytesPerFrame / sizeof(short)];
        // Copies the shorter of the two lengths: a long chunk is cut to one frame, and a short one
        // leaves the zeroed tail as silence. For example, if samples has 960 slots, a 1000-byte
        // chunk fills only the first 500.
        Buffer.BlockCopy(pcmFrameBytes, 0, samples, 0, Math.Min(pcmFrameBytes.Length, samples.Length * sizeof(short)));
        var packet = new byte[MaxPacketBytes];

        lock (_gate)
        {
            if (_encoder == IntPtr.Zero)
            {
                return [];
            }

            var length = OpusNativeMethods.opus_encode(_encoder, samples, Settings.SamplesPerFrame, packet, packet.Length);
            if (length < 0)
            {
                throw new InvalidOperationException($"Opus encoding failed (error {length}).");
            }

            // Only the bytes that opus_encode wrote are returned, never the whole 4000-byte
            // scratch buffer.
            return packet[..length];
        }
    }

    /// <summary>
    /// Leaving room for the longest packet stops a long packet from failing for lack of space. At
    /// 48000 Hz this is 48000 × 120 / 1000 = 5760 samples per channel.
    /// </summary>
    public byte[] DecodeAudioFrame(byte[] packetBytes) => Decode(packetBytes, (int)(Settings.SampleRate * MaxPacketDurationMs / 1000));

    /// <summary>
    /// Concealment fills exactly the frame size it is given, so this asks for one frame rather than
    /// the 120 ms a real packet may need.
    /// </summary>
    public byte[] DecodeMissingAudioFrame() => Decode(null, Settings.SamplesPerFrame);

    public void Dispose()
    {
        lock (_gate)
        {
            // Each handle is zeroed after it is destroyed, so a second Dispose frees nothing
            // twice.
            if (_encoder != IntPtr.Zero)
            {
                OpusNativeMethods.opus_encoder_destroy(_encoder);
                _encoder = IntPtr.Zero;
            }

            if (_decoder != IntPtr.Zero)
            {
                OpusNativeMethods.opus_decoder_destroy(_decoder);
                _decoder = IntPtr.Zero;
            }
        }
    }

    private byte[] Decode(byte[]? packetBytes, int maxSamplesPerChannel)
    {
        var samples = new short[maxSamplesPerChannel * Settings.Channels];

        lock (_gate)
        {
            if (_decoder == IntPtr.Zero)
            {
                return [];
            }

            // The result counts samples per channel. A decodeFec of 0 decodes the packet's own
            // audio rather than recovering an earlier frame from redundant data.
            var decoded = OpusNativeMethods.opus_decode(_decoder, packetBytes, packetBytes?.Length ?? 0, samples, maxSamplesPerChannel, 0);
            if (decoded < 0)
            {
                throw new InvalidOperationException($"Opus decoding failed (error {decoded}).");
            }

            var pcm = new byte[decoded * Settings.BytesPerSample];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
            return pcm;
        }
    }
}
