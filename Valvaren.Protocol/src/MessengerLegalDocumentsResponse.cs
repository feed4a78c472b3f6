using System.Text.Json.Serialization;

namespace Valvaren.Protocol;

/// <summary>
/// Server-hosted EULA and Privacy Policy revisions for Messenger clients.
/// </summary>
/// <param name="Success">True when the request succeeded and legal documents are included.</param>
/// <param name="Notice">Legal notice that applies to the current published EULA revision.</param>
/// <param name="EulaRevision">Current published EULA revision identifier.</param>
/// <param name="EulaText">Current published EULA text.</param>
/// <param name="EulaPlainText">Optional plain-text EULA version, when the server stores one.</param>
/// <param name="PrivacyPolicyRevision">Current published privacy policy revision identifier.</param>
/// <param name="PrivacyPolicyText">Current published privacy policy text.</param>
/// <param name="PrivacyPolicyPlainText">Optional plain-text privacy policy version, when the server stores one.</param>
/// <param name="EffectiveUnixSeconds">Unix timestamp when the current legal revision became effective.</param>
/// <param name="PublishedUnixSeconds">Unix timestamp when the legal documents were published.</param>
/// <param name="ScheduledNotice">Optional future legal notice text.</param>
/// <param name="ScheduledEulaRevision">Optional future EULA revision identifier.</param>
/// <param name="ScheduledEulaText">Optional future EULA text.</param>
/// <param name="ScheduledEffectiveUnixSeconds">Optional Unix timestamp when the scheduled EULA becomes current.</param>
/// <param name="ScheduledPrivacyPolicyRevision">Optional future privacy policy revision identifier.</param>
/// <param name="ScheduledPrivacyPolicyText">Optional future privacy policy text.</param>
/// <param name="Error">Error text to show to the client user.</param>
public sealed record MessengerLegalDocumentsResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("notice")] string? Notice,
    [property: JsonPropertyName("eula_revision")] string? EulaRevision,
    [property: JsonPropertyName("eula_text")] string? EulaText,
    [property: JsonPropertyName("eula_plain_text")] string? EulaPlainText,
    [property: JsonPropertyName("privacy_policy_revision")] string? PrivacyPolicyRevision,
    [property: JsonPropertyName("privacy_policy_text")] string? PrivacyPolicyText,
    [property: JsonPropertyName("privacy_policy_plain_text")] string? PrivacyPolicyPlainText,
    [property: JsonPropertyName("effective_unix_seconds")] long? EffectiveUnixSeconds,
    [property: JsonPropertyName("published_unix_seconds")] long? PublishedUnixSeconds,
    [property: JsonPropertyName("scheduled_notice")] string? ScheduledNotice,
    [property: JsonPropertyName("scheduled_eula_revision")] string? ScheduledEulaRevision,
    [property: JsonPropertyName("scheduled_eula_text")] string? ScheduledEulaText,
    [property: JsonPropertyName("scheduled_effective_unix_seconds")] long? ScheduledEffectiveUnixSeconds,
    [property: JsonPropertyName("scheduled_privacy_policy_revision")] string? ScheduledPrivacyPolicyRevision,
    [property: JsonPropertyName("scheduled_privacy_policy_text")] string? ScheduledPrivacyPolicyText,
    [property: JsonPropertyName("error")] string? Error);
