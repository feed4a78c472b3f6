using System.Collections.Generic;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

/// <summary>
/// Record equality compares ImageBytes, Aliases and Keywords by reference, so two definitions whose
/// arrays or lists hold identical contents are still unequal.
/// </summary>
internal sealed record MochaEmoticonDefinition(
    string Name,
    string Token,
    string Emoji,
    string? ImagePath = null,
    bool IsExternalImage = false,
    byte[]? ImageBytes = null,
    string? ImageCacheKey = null,
    IReadOnlyList<string>? Aliases = null,
    IReadOnlyList<string>? Keywords = null,
    string? SourcePackId = null,
    string? SourcePackName = null);

internal sealed record MochaEmoticonCatalogState(
    IReadOnlyList<MochaEmoticonDefinition> PickerDefinitions,
    IReadOnlyDictionary<string, MochaEmoticonDefinition> ByToken,
    IReadOnlyList<string> TokensByLengthDescending,
    IReadOnlyList<string> LoadedPackNames);

internal sealed record LoadedEmoticonPack(
    string PackName,
    IReadOnlyList<MochaEmoticonDefinition> Definitions);

internal sealed record EmoticonImagePayload(
    string AbsolutePath,
    byte[] ImageBytes,
    string CacheKey);

internal sealed record MochaEmoticonPackManifest(
    string PackId,
    string Name,
    string Author,
    string Version,
    string PackagePath,
    IReadOnlyList<ImageSource> PreviewImages);

/// <summary>
/// This is a class, not a record, so equality is by reference. The installed, bundled and active
/// flags can change after construction, while the identity fields stay init-only.
/// </summary>
internal sealed class MochaEmoticonPackCatalogEntry
{
    public required string PackId { get; init; }
    public required string Name { get; init; }
    public required string Author { get; init; }
    public required string Version { get; init; }
    public required string SourcePath { get; init; }
    public required string SourceKey { get; init; }
    public required IReadOnlyList<ImageSource> PreviewImages { get; init; }
    public bool IsInstalled { get; set; }
    public bool IsBundled { get; set; }
    public bool IsActive { get; set; }
    public string? BundledSourcePath { get; set; }
}
