using System.IO;
using System.Text.Json;

namespace Valvaren.Client.Windows;

internal enum MediaInviteMode
{
    Voice,
    VideoAndVoice
}

internal sealed record PendingMediaInvite(string InviteId, MediaInviteMode Mode, string RemoteUserId, string RemoteLabel);

internal sealed record MediaPayload<TKind, TData>(TKind Kind, TData Data);

internal sealed record MediaCancelPayload<TKind, TInviteId, TMode, TReason, TMessage>(
    TKind Kind,
    TInviteId InviteId,
    TMode Mode,
    TReason Reason,
    TMessage Message);

// The plain values of MochaMessageStyle; the style itself also carries its WPF views.
internal sealed record MochaConversationMessageStyle(
    string FontFamilyName,
    double FontSizePoints,
    bool Bold,
    bool Italic,
    bool Underline,
    string ColorHex);

internal sealed record MochaConversationMessagePayload(string Kind, string Text, MochaConversationMessageStyle? Style);

internal sealed record MochaConversationFilePayload(string Kind, string FileName, string Data);

/// <summary>
/// The JSON of conversation payloads: camelCase names on the wire, so records and the anonymous
/// payloads of ChatWindow come out alike.
/// </summary>
internal static class MochaConversationPayload
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public static string Serialize(object payload)
        => JsonSerializer.Serialize(payload, payload.GetType(), SerializerOptions);

    /// <summary>
    /// Null when the element does not have the record's shape.
    /// </summary>
    public static T? Deserialize<T>(JsonElement root) where T : class
    {
        try
        {
            return root.Deserialize<T>(SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing property, JSON null or any other kind of value all read as null.
    /// </summary>
    public static string? TryGetString(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static IEnumerable<string?> TryGetStringArray(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : null)
                .ToList()
            : [];

    /// <summary>
    /// 0 when the property is missing, null or not a 32-bit integer.
    /// </summary>
    public static int TryGetInt32(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt32(out var number)
            ? number
            : 0;

    public static bool TryGetBool(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == JsonValueKind.True;

    public static MediaInviteMode? ParseMediaInviteMode(string? wireMode)
        => wireMode?.Trim().ToLowerInvariant() switch
        {
            "voice" => MediaInviteMode.Voice,
            "video" => MediaInviteMode.VideoAndVoice,
            _ => null
        };

    public static string ToWireMediaMode(MediaInviteMode mode)
        => mode == MediaInviteMode.VideoAndVoice ? "video" : "voice";

    /// <summary>
    /// Writes a received file into the folder under the sender's file name, stripped of any
    /// directory part, and numbers it "name (2).ext" and so on instead of overwriting.
    /// </summary>
    public static string SaveReceivedFile(string folder, string fileName, byte[] data)
    {
        Directory.CreateDirectory(folder);
        var safeName = Path.GetFileName(fileName.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "received file";
        }

        var path = Path.Combine(folder, safeName);
        for (var copy = 2; File.Exists(path); copy++)
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(safeName)} ({copy}){Path.GetExtension(safeName)}");
        }

        File.WriteAllBytes(path, data);
        return path;
    }
}
