/*
 * Immutable records for admin views of live activity: signed-in user summaries wrapped in a query
 * response, and conversation sessions that list their participants.
 */
namespace Valvaren.Protocol;

public sealed record AdminLiveUserSummary(
    string UserId,
    string Username,
    string DisplayName,
    string Status,
    string PersonalMessage,
    long SignedInUnixSeconds);

/// <summary>
/// Error and Message default to null, so a reply can be built from only the success flag and the
/// user list.
/// </summary>
public sealed record AdminLiveUserQueryResponse(
    bool Success,
    IReadOnlyList<AdminLiveUserSummary> Users,
    string? Error = null,
    string? Message = null);

public sealed record AdminConversationParticipantSummary(string UserId, string DisplayName);

public sealed record AdminConversationSessionSummary(
    string SessionId,
    bool IsGroup,
    long CreatedUnixSeconds,
    IReadOnlyList<AdminConversationParticipantSummary> Participants);
