/*
 * Positional records carrying privacy replies, each pairing a Success flag and Error string with
 * blocked-user, contact, viewer or access data.
 */
using System.Collections.Generic;

namespace Valvaren.Protocol;

public sealed record PrivacyStateResponse(
    bool Success,
    IReadOnlyList<string> BlockedUserIds,
    string Error);

public sealed record PrivacyContactUpdateResponse(
    bool Success,
    string ContactUserId,
    bool IsBlocked,
    string Error);

/// <summary>
/// One viewer's identity, as listed in PrivacyViewersResponse.Viewers.
/// </summary>
public sealed record PrivacyViewerEntry(
    string UserId,
    string Username,
    string DisplayName);

public sealed record PrivacyViewersResponse(
    bool Success,
    IReadOnlyList<PrivacyViewerEntry> Viewers,
    string Error);

public sealed record PrivacyAccessCheckResponse(
    bool Success,
    bool IsBlocked,
    string Error);
