using System;
using System.Text.Json.Serialization;

namespace Valvaren.Protocol;

/// <summary>
/// Client-installable update manifest for Messenger applications.
/// </summary>
/// <param name="Success">True when the update lookup and response parsing succeeded.</param>
/// <param name="Product">Product identifier echoed by the server.</param>
/// <param name="Channel">Release channel echoed by the server.</param>
/// <param name="Version">Available release version, when Success is true.</param>
/// <param name="PackageUrl">URL to the update package.</param>
/// <param name="PackageFileName">Package file name, excluding any URL path.</param>
/// <param name="PackageSha256">Optional package SHA-256.</param>
/// <param name="PackageSizeBytes">Optional package size in bytes.</param>
/// <param name="PublishedUnixSeconds">Optional server-side publish timestamp.</param>
/// <param name="Notes">Plain-text release notes for the client dialog.</param>
/// <param name="Mandatory">Whether the server marks this release as mandatory.</param>
/// <param name="LegalNotice">Legal notice that applies to this release.</param>
/// <param name="EulaText">EULA text displayed before this release is installed.</param>
/// <param name="PrivacyPolicyText">Privacy policy text displayed before this release is installed.</param>
/// <param name="Error">Non-empty when update information cannot be retrieved.</param>
public sealed record UpdateManifestResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("product")] string? Product,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("package_url")] string? PackageUrl,
    [property: JsonPropertyName("package_file_name")] string? PackageFileName,
    [property: JsonPropertyName("package_sha256")] string? PackageSha256,
    [property: JsonPropertyName("package_size_bytes")] long? PackageSizeBytes,
    [property: JsonPropertyName("published_unix_seconds")] long? PublishedUnixSeconds,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("legal_notice")] string? LegalNotice,
    [property: JsonPropertyName("eula_text")] string? EulaText,
    [property: JsonPropertyName("privacy_policy_text")] string? PrivacyPolicyText,
    [property: JsonPropertyName("error")] string? Error);
