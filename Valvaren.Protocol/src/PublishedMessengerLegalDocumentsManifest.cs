namespace Valvaren.Protocol;

/// <summary>Manifesto dos documentos legais publicados para o messenger.</summary>
public sealed record PublishedMessengerLegalDocumentsManifest(
    string? Notice = null,
    string? EulaRevision = null,
    string? PrivacyPolicyRevision = null,
    long PublishedUnixSeconds = 0);
