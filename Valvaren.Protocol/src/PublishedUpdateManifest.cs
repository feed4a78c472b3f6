namespace Valvaren.Protocol;

/// <summary>Manifesto publicado de um canal/versão de atualização.</summary>
public sealed record PublishedUpdateManifest(
    string Product,
    string Channel,
    string Version,
    string PackageFileName,
    string PackageSha256,
    long PackageSizeBytes,
    long PublishedUnixSeconds,
    string? Notes = null,
    bool Mandatory = false,
    string? LegalNotice = null,
    string? EulaText = null,
    string? PrivacyPolicyText = null,
    string? PackageUrl = null);
