/*
 * Tests the voice and video codec sessions and the audio processing stages through round trips.
 * Pcm turns sample values into 16-bit PCM bytes. Rms measures the level of such bytes, so lossy
 * output is judged by level ratios instead of byte equality. Fixed Random seeds make the noise and
 * echo inputs repeat from run to run.
 */
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public class MediaCodecTests
{
    /// <summary>
    /// Rounds each sample to a short and emits its two bytes in BitConverter order. For example,
    /// 320 samples become 640 bytes.
    /// </summary>
    private static byte[] Pcm(IEnumerable<double> samples) =>
        samples.SelectMany(s => BitConverter.GetBytes((short)Math.Round(s))).ToArray();

    /// <summary>
    /// Reads the bytes as shorts, averages their squares and takes the root. An odd trailing byte
    /// is ignored. An empty array makes Average throw InvalidOperationException.
    /// </summary>
    private static double Rms(byte[] pcm) =>
        Math.Sqrt(Enumerable.Range(0, pcm.Length / 2).Average(i => Math.Pow(BitConverter.ToInt16(pcm, i * 2), 2)));

    [Fact]
    public void AudioSettingsGiveTheFrameSizesOfEachCodec()
    {
        // Two bytes per sample: 221 samples give 442 bytes, and 320 samples (20 ms at 16 kHz) give
        // 640 bytes.
        Assert.Equal((221, 442, "pcm16"), (MochaMediaAudioSettings.LegacyPcm.SamplesPerFrame, MochaMediaAudioSettings.LegacyPcm.PcmBytesPerFrame, MochaMediaAudioSettings.LegacyPcm.WireCodecName));
        Assert.Equal((320, 640, "opus"), (MochaMediaAudioSettings.PreferredOpus.SamplesPerFrame, MochaMediaAudioSettings.PreferredOpus.PcmBytesPerFrame, MochaMediaAudioSettings.PreferredOpus.WireCodecName));
    }

    [Fact]
    public void OpusCarriesAToneAt16KhzAndConcealsALostFrame()
    {
        Assert.True(OpusVoiceCodecSession.IsRuntimeAvailable);
        Assert.True(OpusNativeMethods.IsSupportedSampleRate(16000));
        Assert.False(OpusNativeMethods.IsSupportedSampleRate(11025));
        var settings = MochaMediaAudioSettings.PreferredOpus;
        using var session = settings.CreateCodecSession();
        Assert.IsType<OpusVoiceCodecSession>(session);

        // A 440 Hz sine with amplitude 8000, sampled at 16 kHz for 20 frames. Each loop step
        // slices one 640-byte frame.
        var tone = Pcm(Enumerable.Range(0, settings.SamplesPerFrame * 20).Select(i => 8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        var decoded = Enumerable.Range(0, 20)
            .Select(n => session.DecodeAudioFrame(session.EncodeAudioFrame(tone[(n * 640)..((n + 1) * 640)])))
            .ToList();

        Assert.All(decoded, frame => Assert.Equal(settings.PcmBytesPerFrame, frame.Length));
        // A pure sine of amplitude 8000 has an RMS of about 5657. The last decoded frame must lie
        // between 70% and 130% of that.
        Assert.InRange(Rms(decoded[^1]) / Rms(tone), 0.7, 1.3);
        // Concealing a lost frame still yields a full-length frame.
        Assert.Equal(settings.PcmBytesPerFrame, session.DecodeMissingAudioFrame().Length);
        session.Dispose();
        // After Dispose, encoding returns an empty array instead of throwing.
        Assert.Empty(session.EncodeAudioFrame(tone[..640]));
    }

    [Fact]
    public void Pcm16PassesFramesThroughAndConcealsWithSilence()
    {
        using var session = MochaMediaAudioSettings.LegacyPcm.CreateCodecSession();
        // A ramp from 0 to 22000 stays within short range, so the pass-through must return it byte
        // for byte.
        var frame = Pcm(Enumerable.Range(0, 221).Select(i => i * 100.0));
        Assert.Equal(frame, session.DecodeAudioFrame(session.EncodeAudioFrame(frame)));
        Assert.Equal(new byte[442], session.DecodeMissingAudioFrame());
    }

    [Fact]
    public void Vp8EncodesAForcedKeyFrameThatDecodesCloseToTheSource()
    {
        Assert.True(MochaVideoCodecSupport.IsVp8RuntimeAvailable);
        Assert.Equal(["vp8", "jpeg"], MochaVideoCodecSupport.GetSupportedOutgoingVideoCodecs());
        Assert.Equal("vp8", MochaVideoCodecSupport.GetPreferredOutgoingVideoSettings().WireCodecName);
        Assert.Equal("jpeg", MochaMediaVideoSettings.LegacyJpeg.WireCodecName);

        const int width = 64, height = 48;
        // Four bytes per pixel: byte 0 is column × 4 (0–252), byte 1 is row × 5 (0–235), then 128
        // and 255. The stride is width × 4 = 256.
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            (pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]) = ((byte)(i % width * 4), (byte)(i / width * 5), 128, 255);
        }

        var source = new MochaRawVideoFrame(width, height, width * 4, pixels);
        using var sender = new MochaVp8VideoCodecSession(MochaMediaVideoSettings.PreferredVp8);
        using var receiver = new MochaVp8VideoCodecSession(MochaMediaVideoSettings.PreferredVp8);
        // The same source is encoded twice, first as a forced key frame and then as an inter
        // frame.
        var keyFrame = sender.EncodeFrame(source, forceKeyFrame: true)!;
        var interFrame = sender.EncodeFrame(source, forceKeyFrame: false)!;

        // An inter frame cannot be decoded before the first key frame.
        Assert.Null(receiver.DecodeFrame(interFrame));
        var decoded = receiver.DecodeFrame(keyFrame)!;
        Assert.Equal((width, height), (decoded.Width, decoded.Height));
        // The mean absolute difference per byte between decoded and source pixels must be at most
        // 4.
        Assert.InRange(decoded.Pixels.Zip(pixels, (a, b) => Math.Abs(a - b)).Average(), 0, 4);
        // Once the key frame has been decoded, the same inter frame that failed before now
        // decodes.
        Assert.NotNull(receiver.DecodeFrame(interFrame));
    }

    [Fact]
    public void OpusNoiseReductionLowersSteadyNoise()
    {
        // 150 frames of 320 uniform samples in ±1000, from a fixed seed.
        var random = new Random(3);
        var reduction = new MochaOpusNoiseReduction();
        var frames = Enumerable.Range(0, 150).Select(_ => Pcm(Enumerable.Range(0, 320).Select(_ => random.NextDouble() * 2000 - 1000))).ToList();
        var output = frames.Select(reduction.ApplyToPcm16Mono).ToList();

        Assert.Equal(640, output[^1].Length);
        // Uniform noise in ±1000 has an RMS of about 577. The mean level of the last 20 output
        // frames must be under half that of their inputs.
        Assert.True(output.TakeLast(20).Average(Rms) < frames.TakeLast(20).Average(Rms) / 2);
    }

    [Fact]
    public void SpeexEchoCancellationLowersAKnownEcho()
    {
        var random = new Random(7);
        // 400 frames of 320 uniform samples in ±8000. The mic signal is that delayed by 80 samples
        // (5 ms at 16 kHz) at half amplitude.
        var farEnd = Enumerable.Range(0, 320 * 400).Select(_ => random.NextDouble() * 16000 - 8000).ToArray();
        // The microphone hears the speaker 5 ms later at half the level.
        var mic = farEnd.Select((_, i) => i >= 80 ? farEnd[i - 80] * 0.5 : 0).ToArray();
        using var canceller = new MochaSpeexEchoCanceller(16000);
        double micRms = 0, outRms = 0;
        for (var n = 0; n < 400; n++)
        {
            // Each played frame is handed over before the matching mic frame is cancelled.
            canceller.AddPlayedPcm(Pcm(farEnd.Skip(n * 320).Take(320)));
            var micFrame = Pcm(mic.Skip(n * 320).Take(320));
            var output = canceller.Cancel(micFrame);
            Assert.Equal(micFrame.Length, output.Length);
            // Only the last 50 frames (350–399) are summed, so the message divides by 50 to show
            // mean levels.
            if (n >= 350)
            {
                (micRms, outRms) = (micRms + Rms(micFrame), outRms + Rms(output));
            }
        }

        // The remaining level must be under a tenth of the echo level.
        Assert.True(outRms < micRms / 10, $"echo {micRms / 50:0} left {outRms / 50:0}");
    }
}
