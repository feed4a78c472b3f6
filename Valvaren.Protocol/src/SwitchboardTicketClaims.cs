namespace Valvaren.Protocol;

/// <summary>Claims de um ticket para conexão ao Switchboard.</summary>
public sealed record SwitchboardTicketClaims(
    string SessionId,
    string UserId,
    string Username,
    string DisplayName,
    string? PeerUserId = null);
