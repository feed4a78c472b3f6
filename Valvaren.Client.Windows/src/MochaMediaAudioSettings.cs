/*
 * Describes a voice audio format (codec, sample rate, channel count, frame length) and derives
 * from it the frame size in samples and PCM bytes, a wire codec name, a display label and a
 * matching codec session. Three presets cover 11025 Hz PCM, 16000 Hz PCM and 16000 Hz Opus.
 */
using System;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

internal sealed record MochaMediaAudioSettings(
    MochaVoiceCodecKind CodecKind,
    uint SampleRate,
    ushort Channels,
    int FrameDurationMs
)
{
    public static MochaMediaAudioSettings LegacyPcm { get; } = new(MochaVoiceCodecKind.Pcm16, 11025, 1, 20);
    public static MochaMediaAudioSettings ModernPcm { get; } = new(MochaVoiceCodecKind.Pcm16, 16000, 1, 20);
    public static MochaMediaAudioSettings PreferredOpus { get; } = new(MochaVoiceCodecKind.Opus, 16000, 1, 20);

    public string WireCodecName => CodecKind == MochaVoiceCodecKind.Opus ? "opus" : "pcm16";

    public int BytesPerSample => sizeof(short) * Channels;

    /// <summary>
    /// Example: 16000 Hz over 20 ms gives 320 samples, and 11025 Hz gives 220.5, which rounds up to
    /// 221. The result never drops below 1.
    /// </summary>
    public int SamplesPerFrame => Math.Max(
        1,
        (int)Math.Round(SampleRate * (FrameDurationMs / 1000d), MidpointRounding.AwayFromZero));

    /// <summary>
    /// Example: 221 samples of mono 16-bit audio give 442 bytes.
    /// </summary>
    public int PcmBytesPerFrame
    {
        get
        {
            var alignment = Math.Max(BytesPerSample, 1);
            var raw = SamplesPerFrame * alignment;
            var remainder = raw % alignment;

            return remainder == 0 ? raw : raw + (alignment - remainder);
        }
    }

    public string DisplayName => CodecKind == MochaVoiceCodecKind.Opus
        ? $"Opus ({SampleRate / 1000d:0.#} kHz)"
        : $"PCM ({SampleRate / 1000d:0.###} kHz)";

    /// <summary>
    /// Any codec kind other than Opus gets the PCM session.
    /// </summary>
    public IMochaVoiceCodecSession CreateCodecSession() =>
        CodecKind == MochaVoiceCodecKind.Opus
            ? new OpusVoiceCodecSession(this)
            : new Pcm16VoiceCodecSession(this);
}
