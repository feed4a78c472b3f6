/*
 * Positional records carrying an administrator-state reply and a per-user summary, including ban
 * status, expiry and reason.
 */
namespace Valvaren.Protocol;

public sealed record AdminStateResponse(
    bool Success,
    bool IsAdministrator,
    string Error,
    string Message);

public sealed record AdminUserSummary(
    string UserId,
    string Username,
    string DisplayName,
    bool IsAdministrator,
    bool IsBanned,
    long? BannedUntilUnixSeconds,
    string BanReason);
