/*
 * Immutable records for the messenger's legal documents. A release pairs EULA and privacy-policy
 * text with their revisions and Unix-second times. A publication state holds the current release
 * and an optional scheduled one. The response records carry that state or per-user acceptance
 * results, with Success, Error and Message fields.
 */
using System.Text.Json.Serialization;

namespace Valvaren.Protocol
{
    public sealed record MessengerLegalRelease(
        string Notice,
        string EulaRevision,
        string EulaText,
        string PrivacyPolicyRevision,
        string PrivacyPolicyText,
        long EffectiveUnixSeconds,
        long UpdatedUnixSeconds);

    /// <summary>
    /// ScheduledRelease is null when no release is pending, and LastUpdatedUnixSeconds is 0 unless
    /// it is given.
    /// </summary>
    public sealed record MessengerLegalPublicationState(
        MessengerLegalRelease CurrentRelease,
        MessengerLegalRelease? ScheduledRelease,
        long LastUpdatedUnixSeconds = 0);

    public sealed record MessengerLegalPublicationStateResponse(
        bool Success,
        MessengerLegalPublicationState State,
        string Error = "",
        string Message = "");

    /// <summary>
    /// Unless set, accepted revisions default to empty strings and acceptance times to null.
    /// </summary>
    public sealed record MessengerLegalStatusResponse(
        bool Success,
        MessengerLegalDocumentsResponse Documents,
        string AcceptedEulaRevision = "",
        string AcceptedPrivacyPolicyRevision = "",
        long? AcceptedEulaUnixSeconds = null,
        long? AcceptedPrivacyPolicyUnixSeconds = null,
        string Error = "",
        string Message = "");

    /// <summary>
    /// Carries the same acceptance fields as the status response, but no documents.
    /// </summary>
    public sealed record MessengerLegalAcknowledgeResponse(
        bool Success,
        string AcceptedEulaRevision = "",
        string AcceptedPrivacyPolicyRevision = "",
        long? AcceptedEulaUnixSeconds = null,
        long? AcceptedPrivacyPolicyUnixSeconds = null,
        string Error = "",
        string Message = "");
}
