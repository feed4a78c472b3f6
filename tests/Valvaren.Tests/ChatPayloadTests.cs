/*
 * Checks MochaConversationPayload's readers and writers. The TryGet helpers give empty, null, 0 or
 * false instead of throwing on null, missing or mistyped JSON, and records serialize under their
 * wire names and read back. Media modes map to and from their wire strings, and SaveReceivedFile
 * saves a received file in the chosen folder, dropping any path parts and never overwriting.
 */
using System.Text.Json;
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public class ChatPayloadTests
{
    /// <summary>
    /// Serializes and then reparses, so the assertions see the JSON exactly as it is sent.
    /// </summary>
    private static JsonElement Parse(object payload)
        => JsonDocument.Parse(MochaConversationPayload.Serialize(payload)).RootElement;

    [Fact]
    public void NullMissingAndMistypedValuesReadAsAbsent()
    {
        // A voice invite carries JSON null for its video fields; nothing may throw on them.
        var root = JsonDocument.Parse(
            """{"videoCodecs":null,"preferredVideoCodec":null,"videoFrameWidth":null,"audioCodecs":["opus",5],"audioSampleRate":16000,"accepted":"true"}""").RootElement;

        Assert.Empty(MochaConversationPayload.TryGetStringArray(root, "videoCodecs"));
        Assert.Null(MochaConversationPayload.TryGetString(root, "preferredVideoCodec"));
        Assert.Equal(0, MochaConversationPayload.TryGetInt32(root, "videoFrameWidth"));
        // A non-string element keeps its place as null, so ["opus",5] gives ["opus", null].
        Assert.Equal(["opus", null], MochaConversationPayload.TryGetStringArray(root, "audioCodecs"));
        // Wrong kinds also read as absent: a number asked for as a string gives null, the string
        // "true" is not a bool, and an array has no properties to look up.
        Assert.Null(MochaConversationPayload.TryGetString(root, "audioSampleRate"));
        Assert.False(MochaConversationPayload.TryGetBool(root, "accepted"));
        Assert.Null(MochaConversationPayload.TryGetString(root.GetProperty("audioCodecs"), "kind"));
    }

    [Fact]
    public void RecordPayloadsUseTheWireNames()
    {
        var audio = Parse(new MediaPayload<string, string>("media-audio", "AAEC"));
        Assert.Equal("media-audio", MochaConversationPayload.TryGetString(audio, "kind"));
        Assert.Equal("AAEC", MochaConversationPayload.TryGetString(audio, "data"));

        // A null message is written as JSON null, not left out.
        var cancel = Parse(new MediaCancelPayload<string, string, string, string, string?>("media-cancel", "id", "video", "dropped", null));
        Assert.Equal("dropped", MochaConversationPayload.TryGetString(cancel, "reason"));
        Assert.Equal(JsonValueKind.Null, cancel.GetProperty("message").ValueKind);

        var message = Parse(new MochaConversationMessagePayload(
            "message",
            "hi :)",
            new MochaConversationMessageStyle("Arial", 10.5, true, false, true, "#112233")));
        // The main window reads these two for its message toast.
        Assert.Equal("message", MochaConversationPayload.TryGetString(message, "kind"));
        Assert.Equal("hi :)", MochaConversationPayload.TryGetString(message, "text"));
        Assert.Equal(10.5, message.GetProperty("style").GetProperty("fontSizePoints").GetDouble());
        // The nested style round trips to an equal record.
        Assert.Equal(
            new MochaConversationMessageStyle("Arial", 10.5, true, false, true, "#112233"),
            MochaConversationPayload.Deserialize<MochaConversationMessagePayload>(message)!.Style);
        // A text of the wrong type makes Deserialize return null instead of throwing.
        Assert.Null(MochaConversationPayload.Deserialize<MochaConversationMessagePayload>(Parse(new { kind = "message", text = 5 })));
    }

    [Fact]
    public void MediaModesRoundTripAndUnknownModesAreRejected()
    {
        foreach (var mode in Enum.GetValues<MediaInviteMode>())
        {
            Assert.Equal(mode, MochaConversationPayload.ParseMediaInviteMode(MochaConversationPayload.ToWireMediaMode(mode)));
        }

        // Parsing trims and ignores case, and "video" maps to VideoAndVoice.
        Assert.Equal(MediaInviteMode.VideoAndVoice, MochaConversationPayload.ParseMediaInviteMode(" Video "));
        Assert.Null(MochaConversationPayload.ParseMediaInviteMode("screen"));
        Assert.Null(MochaConversationPayload.ParseMediaInviteMode(null));
    }

    [Fact]
    public void ReceivedFileIsSavedInTheFolderAndNeverOverwrites()
    {
        // The folder under temp is new, so SaveReceivedFile has to create it.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            // The sender's name climbs out with ..\, and only its last part is kept, whichever
            // slash is used.
            var sent = MochaConversationPayload.Deserialize<MochaConversationFilePayload>(
                Parse(new MochaConversationFilePayload("file", "..\\..\\notes.txt", Convert.ToBase64String(new byte[] { 1, 2 }))))!;
            var first = MochaConversationPayload.SaveReceivedFile(folder, sent.FileName, Convert.FromBase64String(sent.Data));
            // The same name again gets " (2)" before the extension instead of overwriting the
            // first file.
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
