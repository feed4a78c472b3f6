namespace Valvaren.Client.Windows;

/// <summary>
/// The "pcm16" wire codec: frames travel as they are, and a lost frame is played as silence.
/// </summary>
internal sealed class Pcm16VoiceCodecSession(MochaMediaAudioSettings settings) : IMochaVoiceCodecSession
{
    public MochaMediaAudioSettings Settings { get; } = settings;

    public byte[] EncodeAudioFrame(byte[] pcmFrameBytes) => pcmFrameBytes;

    public byte[] DecodeAudioFrame(byte[] packetBytes) => packetBytes;

    public byte[] DecodeMissingAudioFrame() => new byte[Settings.PcmBytesPerFrame];

    public void Dispose()
    {
    }
}
