using System.Text.Json;
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public class ChatPayloadTests
{
    private static JsonElement Parse(object payload)
        => JsonDocument.Parse(MochaConversationPayload.Serialize(payload)).RootElement;

    [Fact]
    public void MediaInviteWrittenByTheInviterReadsBackUnderTheAudioNames()
    {
        // The shape StartMediaConversationAsync sends for a voice call: video fields null.
        var root = Parse(new
        {
            kind = "media-invite",
            inviteId = "abc",
            mode = MochaConversationPayload.ToWireMediaMode(MediaInviteMode.Voice),
            audioCodecs = new[] { "opus", "pcm16" },
            preferredAudioCodec = "opus",
            audioSampleRate = 16000u,
            audioChannels = (ushort)1,
            audioFrameDurationMs = 20,
            videoCodecs = (string[]?)null,
            preferredVideoCodec = (string?)null,
            videoFrameWidth = (int?)null
        });

        Assert.Equal(MediaInviteMode.Voice, MochaConversationPayload.ParseMediaInviteMode(MochaConversationPayload.TryGetString(root, "mode")));
        Assert.Equal(["opus", "pcm16"], MochaConversationPayload.TryGetStringArray(root, "audioCodecs"));
        Assert.Equal("opus", MochaConversationPayload.TryGetString(root, "preferredAudioCodec"));
        Assert.Equal(16000, MochaConversationPayload.TryGetInt32(root, "audioSampleRate"));
        Assert.Equal(20, MochaConversationPayload.TryGetInt32(root, "audioFrameDurationMs"));
        // JSON null and missing properties read as absent, never as a throw.
        Assert.Empty(MochaConversationPayload.TryGetStringArray(root, "videoCodecs"));
        Assert.Null(MochaConversationPayload.TryGetString(root, "preferredVideoCodec"));
        Assert.Equal(0, MochaConversationPayload.TryGetInt32(root, "videoFrameWidth"));
        Assert.False(MochaConversationPayload.TryGetBool(root, "accepted"));
        Assert.Null(MochaConversationPayload.TryGetString(root, "audioSampleRate"));
    }

    [Fact]
    public void RecordPayloadsUseTheWireNames()
    {
        var audio = Parse(new MediaPayload<string, string>("media-audio", "AAEC"));
        Assert.Equal("media-audio", MochaConversationPayload.TryGetString(audio, "kind"));
        Assert.Equal("AAEC", MochaConversationPayload.TryGetString(audio, "data"));

        var cancel = Parse(new MediaCancelPayload2<string, string, string, string, string?>("media-cancel", "id", "video", "dropped", null));
        Assert.Equal("dropped", MochaConversationPayload.TryGetString(cancel, "reason"));
        Assert.Equal(JsonValueKind.Null, cancel.GetProperty("message").ValueKind);

        var message = Parse(new MochaConversationMessagePayload(
            "message",
            "hi :)",
            new MochaConversationMessageStyle("Arial", 10.5, true, false, true, "#112233")));
        Assert.Equal(10.5, message.GetProperty("style").GetProperty("fontSizePoints").GetDouble());
        Assert.Equal(
            new MochaConversationMessageStyle("Arial", 10.5, true, false, true, "#112233"),
            MochaConversationPayload.Deserialize<MochaConversationMessagePayload>(message)!.Style);
        Assert.Null(MochaConversationPayload.Deserialize<MochaConversationMessagePayload>(Parse(new { kind = "message", text = 5 })));
    }

    [Fact]
    public void MediaModesRoundTripAndUnknownModesAreRejected()
    {
        foreach (var mode in Enum.GetValues<MediaInviteMode>())
        {
            Assert.Equal(mode, MochaConversationPayload.ParseMediaInviteMode(MochaConversationPayload.ToWireMediaMode(mode)));
        }

        Assert.Equal(MediaInviteMode.VideoAndVoice, MochaConversationPayload.ParseMediaInviteMode(" Video "));
        Assert.Null(MochaConversationPayload.ParseMediaInviteMode("screen"));
        Assert.Null(MochaConversationPayload.ParseMediaInviteMode(null));
    }

    [Fact]
    public void ReceivedFilesStayInTheFolderAndNeverOverwrite()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var first = MochaConversationPayload.SaveReceivedFile(folder, "..\\..\\notes.txt", [1, 2]);
            var second = MochaConversationPayload.SaveReceivedFile(folder, "../notes.txt", [3]);

            Assert.Equal(Path.Combine(folder, "notes.txt"), first);
            Assert.Equal(Path.Combine(folder, "notes (2).txt"), second);
            Assert.Equal([1, 2], File.ReadAllBytes(first));
            Assert.Equal([3], File.ReadAllBytes(second));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
