/*
 * Immutable records hold protocol commands, contact-list entries with optional social handles,
 * session claims, and the payload of a login notification.
 */
namespace Valvaren.Protocol;

public sealed record Command(string Cmd, int? Trid, IReadOnlyList<string> Args, byte[]? Payload)
{
    /// <summary>
    /// Only Cmd, Trid and a copy of Args are formatted, so Payload never shows in the string.
    /// </summary>
    public override string ToString() => ProtocolIO.FormatCommand(Cmd, Trid, Args.ToArray());
}

public sealed record SocialHandleEntry(
    string ProviderKey,
    string ProviderDisplayName,
    string Handle,
    string ProfileUrl);

/// <summary>
/// SocialHandles stays null unless supplied.
/// </summary>
public sealed record ContactListEntry(
    string UserId,
    string Username,
    string DisplayName,
    string Alias,
    bool IsBlocked,
    string Status,
    string PersonalMessage,
    IReadOnlyList<SocialHandleEntry>? SocialHandles = null);

public sealed record PassportSessionClaims(
    string UserId,
    string Username,
    string DisplayName,
    bool IsAdministrator = false);

/// <summary>
/// IsAdministrator is false unless set.
/// </summary>
public sealed record NotificationLoginPayload(
    string DisplayName,
    string SessionToken,
    string RefreshToken,
    string PassportBaseUrl,
    bool IsAdministrator = false);
