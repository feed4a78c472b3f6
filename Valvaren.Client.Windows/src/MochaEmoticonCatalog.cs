using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valvaren.Client.Windows;

/// <summary>
/// Emoticon packs: ".mep" files in the add-in folder are the installed packs, and the one whose key
/// is stored in the options' ActiveEmoticonPackSourceKey gives the conversation its emoticons.
/// Installing, activating and the active state touch no WPF type; only the catalog entries for the
/// Emoticons window carry WPF preview images.
/// </summary>
internal static class MochaEmoticonCatalog
{
    private const string ManifestEntryName = "manifest.json";
    private const int PreviewImageCount = 5;
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly object Gate = new();
    private static List<MochaEmoticonPackSource>? _installedPacks;
    private static string? _activeSourceKey;
    private static MochaEmoticonCatalogState? _activeState;

    internal static string AddInRootPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Mocha",
        "Mocha Messenger",
        "Emoticon Packs");

    /// <summary>
    /// Packs shipped with the program; they are listed and can be installed from here.
    /// </summary>
    private static readonly string BundledPackRootPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Emoticons");

    /// <summary>
    /// Where the active pack key is read from and saved to: the main window's options, or options
    /// in memory in the tests.
    /// </summary>
    internal static Func<MochaClientOptions> LoadOptions { get; set; } = MochaClientOptionsStore.Load;

    internal static Action<MochaClientOptions> SaveOptions { get; set; } = MochaClientOptionsStore.Save;

    public static string EnsureAddInRootPath()
    {
        Directory.CreateDirectory(AddInRootPath);
        return AddInRootPath;
    }

    /// <summary>
    /// Reads every pack in the add-in folder again, and the active key from the options. A broken
    /// file is left out, so it cannot hide the other packs.
    /// </summary>
    public static void ReloadExternalPacks()
    {
        var packs = new List<MochaEmoticonPackSource>();
        foreach (var packagePath in Directory.EnumerateFiles(EnsureAddInRootPath(), "*.mep").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var pack = ReadPack(packagePath);
                if (!packs.Any(existing => string.Equals(existing.SourceKey, pack.SourceKey, StringComparison.OrdinalIgnoreCase)))
                {
                    packs.Add(pack);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
            }
        }

        var activeSourceKey = LoadOptions().ActiveEmoticonPackSourceKey;
        lock (Gate)
        {
            _installedPacks = packs;
            _activeSourceKey = activeSourceKey;
            _activeState = null;
        }
    }

    /// <summary>
    /// Checks the package first, so a broken one never replaces an installed pack, then copies it
    /// into the add-in folder under its own file name; installing the same file name again
    /// replaces the older copy. Returns the pack's name.
    /// </summary>
    public static string InstallPackFromSource(string packagePath)
    {
        var pack = ReadPack(packagePath);
        var fileName = Path.GetFileName(packagePath);
        // An official download arrives as "<guid>-<file name>" (EmoticonPacksWindow); it is installed
        // under the file name, so it gets the "file:<file name>" key of its official entry.
        if (fileName.Length > 33 && fileName[32] == '-' && Guid.TryParseExact(fileName[..32], "N", out _))
        {
            fileName = fileName[33..];
        }

        var installedPath = Path.Combine(EnsureAddInRootPath(), fileName);
        if (!string.Equals(Path.GetFullPath(packagePath), Path.GetFullPath(installedPath), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(packagePath, installedPath, overwrite: true);
        }

        ReloadExternalPacks();
        return pack.Pack.PackName;
    }

    /// <summary>
    /// Makes the installed pack with the same file name the active one and stores its key in the
    /// options. Throws when no such pack is installed.
    /// </summary>
    public static string? SetActivePackFromSource(string sourcePath)
    {
        var sourceKey = CreateSourceKey(sourcePath);
        var pack = GetInstalledPacks().FirstOrDefault(candidate => string.Equals(candidate.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException("That emoticon pack is not installed.");
        var options = LoadOptions();
        options.ActiveEmoticonPackSourceKey = pack.SourceKey;
        SaveOptions(options);
        lock (Gate)
        {
            _activeSourceKey = pack.SourceKey;
            _activeState = null;
        }

        return pack.Pack.PackName;
    }

    /// <summary>
    /// The active pack's emoticons for the conversation transcript, each token and alias matched
    /// ignoring case (the first definition wins), longest tokens first so ":-))" is found before
    /// ":-)". Empty when no pack is active. LoadedPackNames lists every installed pack.
    /// </summary>
    public static MochaEmoticonCatalogState GetActiveState()
    {
        var packs = GetInstalledPacks();
        lock (Gate)
        {
            if (_activeState is not null)
            {
                return _activeState;
            }

            var activePack = packs.FirstOrDefault(pack => string.Equals(pack.SourceKey, _activeSourceKey, StringComparison.OrdinalIgnoreCase));
            var definitions = activePack?.Pack.Definitions ?? [];
            var byToken = new Dictionary<string, MochaEmoticonDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in definitions)
            {
                foreach (var token in (definition.Aliases ?? []).Prepend(definition.Token))
                {
                    byToken.TryAdd(token, definition);
                }
            }

            _activeState = new MochaEmoticonCatalogState(
                definitions,
                byToken,
                byToken.Keys.OrderByDescending(token => token.Length).ToList(),
                packs.Select(pack => pack.Pack.PackName).ToList());
            return _activeState;
        }
    }

    /// <summary>
    /// Installed packs keyed "file:&lt;file name&gt;", then bundled packs not installed yet.
    /// </summary>
    public static IEnumerable<MochaEmoticonPackCatalogEntry> GetPackCatalogEntries()
    {
        var entries = new List<MochaEmoticonPackCatalogEntry>();
        string? activeSourceKey;
        lock (Gate)
        {
            activeSourceKey = _activeSourceKey;
        }

        foreach (var pack in GetInstalledPacks())
        {
            entries.Add(CreateCatalogEntry(pack, isInstalled: true, string.Equals(pack.SourceKey, activeSourceKey, StringComparison.OrdinalIgnoreCase)));
        }

        if (Directory.Exists(BundledPackRootPath))
        {
            foreach (var bundledPath in Directory.EnumerateFiles(BundledPackRootPath, "*.mep").Order(StringComparer.OrdinalIgnoreCase))
            {
                var sourceKey = CreateSourceKey(bundledPath);
                var installedEntry = entries.FirstOrDefault(entry => string.Equals(entry.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase));
                if (installedEntry is not null)
                {
                    installedEntry.IsBundled = true;
                    installedEntry.BundledSourcePath ??= bundledPath;
                    continue;
                }

                try
                {
                    var bundledEntry = CreateCatalogEntry(ReadPack(bundledPath), isInstalled: false, isActive: false);
                    bundledEntry.IsBundled = true;
                    bundledEntry.BundledSourcePath = bundledPath;
                    entries.Add(bundledEntry);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
                {
                }
            }
        }

        return entries;
    }

    private static List<MochaEmoticonPackSource> GetInstalledPacks()
    {
        lock (Gate)
        {
            if (_installedPacks is not null)
            {
                return _installedPacks;
            }
        }

        ReloadExternalPacks();
        lock (Gate)
        {
            return _installedPacks!;
        }
    }

    private static string CreateSourceKey(string packagePath) => $"file:{Path.GetFileName(packagePath)}";

    private static MochaEmoticonPackCatalogEntry CreateCatalogEntry(MochaEmoticonPackSource pack, bool isInstalled, bool isActive)
    {
        var manifest = new MochaEmoticonPackManifest(pack.PackId, pack.Pack.PackName, pack.Author, pack.Version, pack.SourcePath, CreatePreviewImages(pack.Pack));
        return new MochaEmoticonPackCatalogEntry
        {
            PackId = manifest.PackId,
            Name = manifest.Name,
            Author = manifest.Author,
            Version = manifest.Version,
            SourcePath = manifest.PackagePath,
            SourceKey = pack.SourceKey,
            PreviewImages = manifest.PreviewImages,
            IsInstalled = isInstalled,
            IsActive = isActive
        };
    }

    private static IReadOnlyList<ImageSource> CreatePreviewImages(LoadedEmoticonPack pack)
    {
        var images = new List<ImageSource>();
        foreach (var definition in pack.Definitions)
        {
            if (images.Count == PreviewImageCount)
            {
                break;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(definition.ImageBytes!);
                image.EndInit();
                image.Freeze();
                images.Add(image);
            }
            catch (Exception)
            {
                // An image WPF cannot decode is only left out of the preview.
            }
        }

        return images;
    }

    /// <summary>
    /// Throws InvalidDataException (or JsonException for a manifest that is not JSON) when the
    /// package is not a valid pack; see <see cref="MochaEmoticonPackFile"/> for the format.
    /// </summary>
    private static MochaEmoticonPackSource ReadPack(string packagePath)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        var manifestEntry = archive.GetEntry(ManifestEntryName)
                            ?? throw new InvalidDataException($"The emoticon pack has no {ManifestEntryName}.");
        MochaEmoticonPackFile? manifest;
        using (var manifestStream = manifestEntry.Open())
        {
            manifest = JsonSerializer.Deserialize<MochaEmoticonPackFile>(manifestStream, ManifestJsonOptions);
        }

        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Name) || manifest.Emoticons is not { Count: > 0 })
        {
            throw new InvalidDataException("The emoticon pack needs a name and at least one emoticon.");
        }

        var definitions = new List<MochaEmoticonDefinition>();
        foreach (var emoticon in manifest.Emoticons)
        {
            if (emoticon is null || string.IsNullOrWhiteSpace(emoticon.Token) || string.IsNullOrWhiteSpace(emoticon.Image))
            {
                throw new InvalidDataException("Every emoticon in the pack needs a token and an image.");
            }

            var imageEntry = archive.GetEntry(emoticon.Image)
                             ?? throw new InvalidDataException($"The emoticon pack has no image {emoticon.Image}.");
            using var imageStream = imageEntry.Open();
            using var imageBytes = new MemoryStream();
            imageStream.CopyTo(imageBytes);
            definitions.Add(new MochaEmoticonDefinition(
                string.IsNullOrWhiteSpace(emoticon.Name) ? emoticon.Token.Trim() : emoticon.Name.Trim(),
                emoticon.Token.Trim(),
                emoticon.Emoji ?? string.Empty,
                ImageBytes: imageBytes.ToArray(),
                Aliases: (emoticon.Aliases ?? []).Where(alias => !string.IsNullOrWhiteSpace(alias)).Select(alias => alias.Trim()).ToList()));
        }

        return new MochaEmoticonPackSource(
            CreateSourceKey(packagePath),
            Path.GetFullPath(packagePath),
            string.IsNullOrWhiteSpace(manifest.Id) ? Path.GetFileNameWithoutExtension(packagePath) : manifest.Id.Trim(),
            manifest.Author?.Trim() ?? string.Empty,
            manifest.Version?.Trim() ?? string.Empty,
            new LoadedEmoticonPack(manifest.Name.Trim(), definitions));
    }

    private sealed record MochaEmoticonPackSource(
        string SourceKey,
        string SourcePath,
        string PackId,
        string Author,
        string Version,
        LoadedEmoticonPack Pack);
}

/// <summary>
/// The ".mep" format: a zip archive with "manifest.json" at its root, for example
/// {"id":"classic","name":"Classic","author":"Mocha","version":"1.0","emoticons":[{"name":"Smile",
/// "token":":)","image":"smile.png","emoji":"🙂","aliases":[":-)"]}]},
/// and each emoticon's image as an entry of the archive under the name its "image" gives.
/// </summary>
internal sealed record MochaEmoticonPackFile(
    string? Id,
    string? Name,
    string? Author,
    string? Version,
    IReadOnlyList<MochaEmoticonPackFileEmoticon?>? Emoticons);

internal sealed record MochaEmoticonPackFileEmoticon(
    string? Name,
    string? Token,
    string? Image,
    string? Emoji,
    IReadOnlyList<string>? Aliases);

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
