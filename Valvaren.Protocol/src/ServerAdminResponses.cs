/*
 * Result records for admin user queries, user updates and plain actions, each pairing a success
 * flag with optional error and message text.
 */
namespace Valvaren.Protocol;

public sealed record AdminUserQueryResponse(
    bool Success,
    IReadOnlyList<AdminUserSummary> Users,
    string? Error = null,
    string? Message = null);

public sealed record AdminUserUpdateResponse(
    bool Success,
    AdminUserSummary? User = null,
    string? Error = null,
    string? Message = null);

public sealed record AdminActionResponse(
    bool Success,
    string? Error = null,
    string? Message = null);
