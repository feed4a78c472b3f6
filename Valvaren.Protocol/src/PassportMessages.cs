/*
 * Immutable records carry messenger login results and activity-poll results; both responses reuse
 * PendingContactRequest for contact requests still awaiting an answer.
 */
using System.Collections.Generic;

namespace Valvaren.Protocol;

/// <summary>
/// IsAdministrator defaults to false, so a response built without it reports a non-admin user.
/// </summary>
public sealed record PassportMessengerLoginResponse(
    bool Success,
    string UserId,
    string Username,
    string DisplayName,
    string SessionToken,
    string RefreshToken,
    IReadOnlyList<ContactListEntry> Contacts,
    IReadOnlyList<string> BlockedUserIds,
    IReadOnlyList<PendingContactRequest> PendingRequests,
    string Error,
    bool IsAdministrator = false);

/// <summary>
/// BannedUntilUtc is held as plain text rather than a DateTime, so its format is whatever the
/// producer writes.
/// </summary>
public sealed record PassportLoginFailurePayload(
    string Error,
    string Message,
    string Reason,
    string BannedUntilUtc);

public sealed record PendingContactRequest(
    string RequestId,
    string RequesterUserId,
    string RequesterUsername,
    string RequesterDisplayName,
    string Alias);

public sealed record ActivityAlert(
    string AlertId,
    string Type,
    string SenderUserId,
    string SenderUsername,
    string SenderDisplayName,
    string Text,
    long CreatedUnixSeconds);

public sealed record ActivityPollResponse(
    bool Success,
    IReadOnlyList<PendingContactRequest> PendingRequests,
    IReadOnlyList<ActivityAlert> Alerts,
    string Error);
