/*
 * Immutable records carrying server replies for admin conversation queries and announcement
 * dispatch, the announcement payload itself, and a service status board that groups per-service
 * entries with a list of updates.
 */
namespace Valvaren.Protocol;

public sealed record AdminConversationQueryResponse(
    bool Success,
    IReadOnlyList<AdminConversationSessionSummary> Sessions,
    string? Error = null,
    string? Message = null);

/// <summary>
/// Nothing in the record ties DeliveredOnlineCount to the length of OnlineUserIds.
/// </summary>
public sealed record AdminAnnouncementDispatchResponse(
    bool Success,
    IReadOnlyList<string> OnlineUserIds,
    int DeliveredOnlineCount,
    string? Error = null,
    string? Message = null);

public sealed record AdministrativeAnnouncementPayload(
    string SenderDisplayName,
    string Text,
    long CreatedUnixSeconds);

public sealed record ServiceStatusServiceEntry(
    string ServiceKey,
    string DisplayName,
    string Status,
    string? Message);

public sealed record ServiceStatusUpdateEntry(
    string UpdateId,
    string Title,
    string Message,
    string Status,
    string? ServiceKey,
    long CreatedUnixSeconds);

/// <summary>
/// Record equality compares the Services and Updates lists by reference, not by their contents.
/// </summary>
public sealed record ServiceStatusBoard(
    string OverallStatus,
    string Summary,
    long LastUpdatedUnixSeconds,
    IReadOnlyList<ServiceStatusServiceEntry> Services,
    IReadOnlyList<ServiceStatusUpdateEntry> Updates);
