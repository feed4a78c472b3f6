/*
 * Shows the emoticon packs from the local catalog and can merge in the official packs that a
 * passport server lists, matching them by package file name. RefreshPackList rebuilds _allEntries
 * from MochaEmoticonCatalog and then reapplies the last server list held in _officialPacks. That
 * way a refresh after an install keeps the official entries. ApplyFilter copies the matching
 * entries into the collection the list box is bound to, and those are the same instances. The
 * primary button either activates an installed pack or downloads or copies a pack and installs it.
 * Once, after the window first renders, the user may be asked about the .mep file association.
 */
using Valvaren.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

public partial class EmoticonPacksWindow : Window
{
    /// <summary>
    /// Fallback origin used when the base URL passed in is missing, blank or not an absolute URI.
    /// </summary>
    private const string DefaultPassportBaseUrl = "https://signin.example";
    /// <summary>
    /// Web defaults match JSON property names case-insensitively and use camelCase naming.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Bound once to the list box, then changed only through Clear and Add so the control is
    /// notified of each change.
    /// </summary>
    private readonly ObservableCollection<EmoticonPackListEntry> _visibleEntries = [];
    /// <summary>
    /// Null when no passport client was supplied. This disables the download button, and
    /// InstallPackAsync then refuses official downloads.
    /// </summary>
    private readonly MochaHttpsJsonClient? _passportHttpClient;
    private readonly string _passportBaseUrl;
    /// <summary>
    /// Replaced by RefreshPackList and by the sort in MergeOfficialPacks. Entries are appended in
    /// MergeOfficialPacks, and IsActive is changed in place when a pack is activated.
    /// </summary>
    private List<EmoticonPackListEntry> _allEntries = [];
    /// <summary>
    /// Stays empty until the download button succeeds. It is kept across refreshes so official
    /// entries survive later installs.
    /// </summary>
    private List<OfficialEmoticonPackSummary> _officialPacks = [];
    /// <summary>
    /// Ensures the association prompt is scheduled at most once per window, even if ContentRendered
    /// fires again.
    /// </summary>
    private bool _checkedFileAssociation;
    /// <summary>
    /// Blocks a second catalog request while the async click handler is still awaiting the first.
    /// </summary>
    private bool _loadingOfficialPacks;

    internal EmoticonPacksWindow(
        string? passportBaseUrl = null,
        MochaHttpsJsonClient? passportHttpClient = null)
    {
        InitializeComponent();
        // Only the scheme, host and port are kept, so CreatePassportUri can append absolute paths.
        _passportBaseUrl = NormalizePassportBaseUrl(passportBaseUrl);
        _passportHttpClient = passportHttpClient;
        PackListBox.ItemsSource = _visibleEntries;
        GetMoreEmoticonsButton.IsEnabled = _passportHttpClient is not null;
        if (_passportHttpClient is null)
        {
            GetMoreEmoticonsButton.ToolTip = "Sign in to Mocha Passport to browse official emoticon packs.";
        }

        // Fills the list before the window is shown.
        RefreshPackList();
        ContentRendered += EmoticonPacksWindow_ContentRendered;
    }

    private void RefreshPackList()
    {
        // Called before reading the entries on every refresh, including the refreshes that follow
        // installs.
        MochaEmoticonCatalog.ReloadExternalPacks();
        // Copies each catalog entry into the window's mutable entry type. IsOfficial starts false,
        // and MergeOfficialPacks sets it.
        _allEntries = MochaEmoticonCatalog.GetPackCatalogEntries()
            .Select(entry => new EmoticonPackListEntry
            {
                PackId = entry.PackId,
                Name = entry.Name,
                Author = entry.Author,
                Version = entry.Version,
                SourcePath = entry.SourcePath,
                SourceKey = entry.SourceKey,
                BundledSourcePath = entry.BundledSourcePath,
                IsInstalled = entry.IsInstalled,
                IsBundled = entry.IsBundled,
                IsActive = entry.IsActive,
                PreviewImages = entry.PreviewImages,
                IsOfficial = false
            })
            .ToList();
        // The merge runs before filtering so that official entries and their descriptions are
        // searchable.
        MergeOfficialPacks();

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Null text counts as empty, and whitespace-only text shows every entry.
        var filter = (SearchTextBox.Text ?? string.Empty).Trim();
        // Matches are case-insensitive substrings, so "cat" matches a pack named "Cats" or an
        // author "Cathy". Description is set only by MergeOfficialPacks, so only official entries
        // can match on it.
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allEntries
            : _allEntries.Where(entry =>
                entry.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                entry.Author.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                entry.Version.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(entry.Description) &&
                 entry.Description.Contains(filter, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();

        // Rebuilding the collection also makes entries whose IsActive changed in place be added
        // again.
        _visibleEntries.Clear();
        foreach (var entry in filtered)
        {
            _visibleEntries.Add(entry);
        }

        EmptyStateTextBlock.Visibility = _visibleEntries.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Reports the total count, not the filtered count, so one pack gives "1 pack available."
        // whatever the search text.
        StatusTextBlock.Text = $"{_allEntries.Count} pack{(_allEntries.Count == 1 ? string.Empty : "s")} available.";
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// As an async void handler, it catches every failure inside so none escapes to the dispatcher.
    /// </summary>
    private async void GetMoreEmoticonsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_loadingOfficialPacks)
        {
            return;
        }

        if (_passportHttpClient is null)
        {
            MessageBox.Show(
                this,
                "Mocha Messenger is not currently connected to Mocha Passport, so it cannot browse official emoticon packs right now.",
                "Download Emoticons",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            _loadingOfficialPacks = true;
            GetMoreEmoticonsButton.IsEnabled = false;
            StatusTextBlock.Text = "Contacting Mocha Passport for official emoticon packs...";

            // ConfigureAwait(true) resumes on the UI thread, which the following control updates
            // require.
            var response = await _passportHttpClient.GetAsync(
                CreatePassportUri("/api/emoticons/messenger/packs"),
                CancellationToken.None).ConfigureAwait(true);

            // Any status other than exactly 200 is treated as a failure, including other 2xx
            // codes.
            if (response.StatusCode != 200)
            {
                throw new InvalidOperationException($"Mocha Passport returned HTTP {response.StatusCode} while loading official emoticon packs.");
            }

            // Malformed JSON throws here and is reported through the same catch block.
            var payload = JsonSerializer.Deserialize<OfficialEmoticonPackCatalogResponse>(response.Body, WebJsonOptions);
            if (payload is null || !payload.Success || payload.Packs is null)
            {
                // Uses the server's Message first, then Error, then a generic text.
                throw new InvalidOperationException(payload?.Message ?? payload?.Error ?? "Mocha Passport returned an invalid emoticon-pack catalog.");
            }

            // Drops packs with no download URL or file name, since they could neither be
            // downloaded nor matched to a local entry.
            _officialPacks = payload.Packs
                .Where(pack => pack is not null &&
                               !string.IsNullOrWhiteSpace(pack.PackageUrl) &&
                               !string.IsNullOrWhiteSpace(pack.PackageFileName))
                .ToList();
            // Rebuilds the list so the new official packs are merged and sorted.
            RefreshPackList();
            StatusTextBlock.Text = _officialPacks.Count == 0
                ? "No official emoticon packs are currently published by Mocha."
                : $"Loaded {_officialPacks.Count} official pack{(_officialPacks.Count == 1 ? string.Empty : "s")} from Mocha.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                DescribePassportConnectionFailure(ex),
                "Download Emoticons",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusTextBlock.Text = "Mocha Messenger could not load official emoticon packs right now.";
        }
        finally
        {
            _loadingOfficialPacks = false;
            // The client cannot become null after construction, so at this point the button is
            // re-enabled.
            GetMoreEmoticonsButton.IsEnabled = _passportHttpClient is not null;
        }
    }

    private void EmoticonPacksWindow_ContentRendered(object? sender, EventArgs e)
    {
        if (_checkedFileAssociation)
        {
            return;
        }

        // The flag is set before scheduling so that a repeated render does not queue a second
        // prompt.
        _checkedFileAssociation = true;
        // ApplicationIdle defers the prompt until the window has drawn and pending input has been
        // processed.
        Dispatcher.BeginInvoke(new Action(PromptForFileAssociationIfNeeded), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void BrowsePackButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Install Emoticon Pack",
            Filter = "Mocha Emoticon Pack (*.mep)|*.mep",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and both null and false mean the user cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The returned pack name is used only in the status message.
            var installedPackName = MochaEmoticonCatalog.InstallPackFromSource(dialog.FileName);
            RefreshPackList();
            StatusTextBlock.Text = $"{installedPackName} is now installed.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Mocha Messenger could not install that emoticon pack.\r\n\r\n{ex.Message}",
                "Download Emoticons",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenPackFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var addInFolder = MochaEmoticonCatalog.EnsureAddInRootPath();
            // With UseShellExecute the shell opens the folder path in place of trying to run it as
            // a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = addInFolder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Mocha Messenger could not open the emoticon pack folder.\r\n\r\n{ex.Message}",
                "Download Emoticons",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void PrimaryActionButton_Click(object sender, RoutedEventArgs e)
    {
        // The entry arrives through the button's Tag, and any other sender or Tag is ignored.
        if (sender is not Button { Tag: EmoticonPackListEntry entry })
        {
            return;
        }

        // Activating the pack that is already active does nothing.
        if (entry.IsActive)
        {
            return;
        }

        if (entry.IsInstalled)
        {
            try
            {
                // Falls back to the entry's own name when the catalog returns null.
                var activatedPackName = MochaEmoticonCatalog.SetActivePackFromSource(entry.SourcePath) ?? entry.Name;
                // Marks exactly the entries whose SourceKey matches, compared case-insensitively,
                // as active, so no catalog reload is needed.
                foreach (var existingEntry in _allEntries)
                {
                    existingEntry.IsActive = string.Equals(
                        existingEntry.SourceKey,
                        entry.SourceKey,
                        System.StringComparison.OrdinalIgnoreCase);
                }

                ApplyFilter();
                StatusTextBlock.Text = $"{activatedPackName} is now the active emoticon pack.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    $"Mocha Messenger could not activate {entry.Name}.\r\n\r\n{ex.Message}",
                    "Download Emoticons",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Returns here so that an installed pack is never installed again.
            return;
        }

        try
        {
            // Installing does not activate the pack, so the status tells the user to switch with a
            // second click.
            var installedPackName = await InstallPackAsync(entry).ConfigureAwait(true);
            RefreshPackList();
            StatusTextBlock.Text = $"{installedPackName} is now installed. Click Use This Pack to switch to it.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Mocha Messenger could not install {entry.Name}.\r\n\r\n{ex.Message}",
                "Download Emoticons",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Installs either from an official download URL or from a local source path, and returns the
    /// installed pack's name.
    /// </summary>
    private async Task<string> InstallPackAsync(EmoticonPackListEntry entry)
    {
        // The official URL takes precedence, even for a local entry that MergeOfficialPacks linked
        // to an official pack.
        if (!string.IsNullOrWhiteSpace(entry.OfficialPackageUrl))
        {
            if (_passportHttpClient is null)
            {
                throw new InvalidOperationException("Mocha Passport is not available for official emoticon-pack downloads.");
            }

            var packageUri = ResolveOfficialPackageUri(entry.OfficialPackageUrl);
            var packageResponse = await _passportHttpClient.GetBytesAsync(
                packageUri,
                CancellationToken.None).ConfigureAwait(true);
            if (packageResponse.StatusCode != 200)
            {
                throw new InvalidOperationException($"Mocha Passport returned HTTP {packageResponse.StatusCode} for {entry.Name}.");
            }

            var tempRoot = Path.GetTempPath();
            // The GUID in N format (32 hex digits) keeps repeated downloads from colliding while
            // keeping the file name. With no file name the download is saved as "pack.mep".
            var tempPackagePath = Path.Combine(tempRoot, $"{Guid.NewGuid():N}-{(string.IsNullOrWhiteSpace(entry.PackageFileName) ? "pack.mep" : entry.PackageFileName)}");
            try
            {
                await File.WriteAllBytesAsync(tempPackagePath, packageResponse.BodyBytes).ConfigureAwait(true);
                return MochaEmoticonCatalog.InstallPackFromSource(tempPackagePath);
            }
            finally
            {
                // Errors while deleting the temp file are swallowed so they never replace the
                // install's result or exception.
                try
                {
                    if (File.Exists(tempPackagePath))
                    {
                        File.Delete(tempPackagePath);
                    }
                }
                catch
                {
                }
            }
        }

        // A bundled source is preferred over SourcePath. An official entry with no local file
        // always has a download URL, so it is handled above.
        var packageSourcePath = entry.BundledSourcePath ?? entry.SourcePath;
        if (string.IsNullOrWhiteSpace(packageSourcePath) || !File.Exists(packageSourcePath))
        {
            throw new FileNotFoundException("Mocha Messenger could not find the selected emoticon pack source.", packageSourcePath);
        }

        return MochaEmoticonCatalog.InstallPackFromSource(packageSourcePath);
    }

    private void PromptForFileAssociationIfNeeded()
    {
        var options = MochaEmoticonCatalog.LoadOptions();
        // Skips the prompt when the user was already asked or the association is already in place.
        if (options.HasPromptedForMepAssociation ||
            MochaEmoticonPackAssociation.IsAssociated())
        {
            return;
        }

        var answer = MessageBox.Show(
            this,
            "Would you like Mocha Messenger to open Mocha Emoticon Pack (*.mep) files?",
            "Mocha Messenger",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer == MessageBoxResult.Yes)
        {
            // A successful registration records that the user was asked.
            if (MochaEmoticonPackAssociation.TryAssociateCurrentUser(out var error))
            {
                options.HasPromptedForMepAssociation = true;
                MochaEmoticonCatalog.SaveOptions(options);
                StatusTextBlock.Text = "Mocha Messenger now opens .mep emoticon packs.";
            }
            else
            {
                // A failed registration leaves the flag unset, so the prompt appears again the
                // next time this window is rendered.
                MessageBox.Show(
                    this,
                    $"Mocha Messenger could not register the .mep file association.\r\n\r\n{error}",
                    "Mocha Messenger",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        else
        {
            // Declining is recorded, so the user is not asked again.
            options.HasPromptedForMepAssociation = true;
            MochaEmoticonCatalog.SaveOptions(options);
        }
    }

    /// <summary>
    /// Adds or links official packs by file name and then re-sorts the list.
    /// </summary>
    private void MergeOfficialPacks()
    {
        // With no official packs, the catalog's own order is kept and no sort runs.
        if (_officialPacks.Count == 0)
        {
            return;
        }

        // Keyed case-insensitively so that official file names match catalog keys regardless of
        // case.
        var existingBySourceKey = _allEntries.ToDictionary(entry => entry.SourceKey, System.StringComparer.OrdinalIgnoreCase);
        foreach (var officialPack in _officialPacks)
        {
            // Reduces the server's file name to its last path segment, so "packs/a.mep" becomes
            // "a.mep".
            var fileName = Path.GetFileName(officialPack.PackageFileName);
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(officialPack.PackageUrl))
            {
                continue;
            }

            // An official pack is linked to an existing entry only when that entry's SourceKey is
            // exactly "file:" followed by the file name.
            var sourceKey = $"file:{fileName}";
            if (existingBySourceKey.TryGetValue(sourceKey, out var existingEntry))
            {
                // An installed local pack with the same file name becomes official and keeps its
                // installed and active state.
                existingEntry.IsOfficial = true;
                existingEntry.OfficialPackageUrl = officialPack.PackageUrl;
                existingEntry.PackageFileName = fileName;
                existingEntry.Description = officialPack.Description;
                continue;
            }

            // A server-only entry has no file on disk, so SourcePath holds just the file name and
            // no previews are shown.
            var officialEntry = new EmoticonPackListEntry
            {
                PackId = officialPack.PackId,
                Name = officialPack.Name,
                Author = officialPack.Author,
                Version = officialPack.Version,
                SourcePath = fileName,
                SourceKey = sourceKey,
                IsInstalled = false,
                IsBundled = false,
                IsActive = false,
                IsOfficial = true,
                OfficialPackageUrl = officialPack.PackageUrl,
                PackageFileName = fileName,
                Description = officialPack.Description,
                PreviewImages = System.Array.Empty<ImageSource>()
            };

            // Recording the new entry means a later server pack with the same file name updates
            // this entry rather than adding a duplicate.
            existingBySourceKey[sourceKey] = officialEntry;
            _allEntries.Add(officialEntry);
        }

        // Sort order is active first, then installed, then official, then name. An uninstalled
        // official pack therefore sorts after every installed pack.
        _allEntries = _allEntries
            .OrderBy(entry => entry.IsActive ? 0 : 1)
            .ThenBy(entry => entry.IsInstalled ? 0 : 1)
            .ThenBy(entry => entry.IsOfficial ? 0 : 1)
            .ThenBy(entry => entry.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Joins the stored origin with a path, adding a leading slash when it is missing, so "api/x"
    /// becomes "/api/x".
    /// </summary>
    private Uri CreatePassportUri(string relativePath)
    {
        var normalizedPath = relativePath.StartsWith("/", System.StringComparison.Ordinal)
            ? relativePath
            : "/" + relativePath;
        return new Uri(_passportBaseUrl.TrimEnd('/') + normalizedPath);
    }

    private string DescribePassportConnectionFailure(Exception ex)
    {
        // Names the endpoint in the message only when the base URL parses as an absolute URI.
        return Uri.TryCreate(_passportBaseUrl, UriKind.Absolute, out var endpoint)
            ? MochaNetworkExceptionFormatter.DescribeConnectionFailure(ex, "Mocha Passport", endpoint)
            : MochaNetworkExceptionFormatter.DescribeConnectionFailure(ex, "Mocha Passport");
    }

    /// <summary>
    /// Reduces any absolute URL to scheme, host and port, dropping path, query and fragment. Blank
    /// or unparseable input gives the default.
    /// </summary>
    private static string NormalizePassportBaseUrl(string? candidateBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(candidateBaseUrl))
        {
            return DefaultPassportBaseUrl;
        }

        if (!Uri.TryCreate(candidateBaseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return DefaultPassportBaseUrl;
        }

        var origin = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return string.IsNullOrWhiteSpace(origin) ? DefaultPassportBaseUrl : origin;
    }

    /// <summary>
    /// Absolute https URLs pass through unchanged. Relative paths are resolved against the passport
    /// origin.
    /// </summary>
    private Uri ResolveOfficialPackageUri(string packageUrl)
    {
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out var absoluteUri))
        {
            if (string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, System.StringComparison.OrdinalIgnoreCase))
            {
                return absoluteUri;
            }

            // Other schemes are accepted only on the passport host, where they are rewritten to
            // https. Port -1 selects the default port, so a non-default port such as 8080 is
            // dropped.
            if (Uri.TryCreate(_passportBaseUrl, UriKind.Absolute, out var passportUri) &&
                string.Equals(absoluteUri.Host, passportUri.Host, System.StringComparison.OrdinalIgnoreCase))
            {
                return new UriBuilder(absoluteUri)
                {
                    Scheme = Uri.UriSchemeHttps,
                    Port = -1
                }.Uri;
            }

            // Absolute URLs that are not https and point to another host are rejected before any
            // download.
            throw new InvalidOperationException("Mocha Passport returned an insecure emoticon-pack download address.");
        }

        // A relative value such as "files/a.mep" becomes "/files/a.mep" under the passport origin.
        var normalizedPath = packageUrl.StartsWith("/", System.StringComparison.Ordinal)
            ? packageUrl
            : "/" + packageUrl;
        return CreatePassportUri(normalizedPath);
    }
}

/// <summary>
/// List item for one pack. Catalog data is init-only, while active state and official details can
/// be changed in place by the window.
/// </summary>
internal sealed class EmoticonPackListEntry
{
    public required string PackId { get; init; }
    public required string Name { get; init; }
    public required string Author { get; init; }
    public required string Version { get; init; }
    public required string SourcePath { get; init; }
    public required string SourceKey { get; init; }
    public string? BundledSourcePath { get; init; }
    public bool IsInstalled { get; init; }
    public bool IsBundled { get; init; }
    public bool IsActive { get; set; }
    public bool IsOfficial { get; set; }
    public string? OfficialPackageUrl { get; set; }
    public string? PackageFileName { get; set; }
    public string? Description { get; set; }
    public required IReadOnlyList<ImageSource> PreviewImages { get; init; }

    /// <summary>
    /// The description is shown only when present, after author and version.
    /// </summary>
    public string Subtitle => !string.IsNullOrWhiteSpace(Description)
        ? $"{Author}  Version {Version}  •  {Description}"
        : $"{Author}  Version {Version}";

    /// <summary>
    /// An active pack shows "Currently active" whatever its other flags. Otherwise the text depends
    /// on installed and official state, so an installed official pack reads "Installed from Mocha".
    /// </summary>
    public string StatusText =>
        IsActive
            ? "Currently active"
            : !IsInstalled
                ? IsOfficial ? "Available from Mocha" : "Not installed"
                : IsOfficial ? "Installed from Mocha" : "Installed";

    /// <summary>
    /// The button text follows the same precedence as StatusText: active first, then not installed.
    /// </summary>
    public string ActionText =>
        IsActive
            ? "Active"
            : !IsInstalled
                ? "Install"
                : "Use This Pack";

    /// <summary>
    /// Only the active pack has no primary action, because every other entry can be installed or
    /// activated.
    /// </summary>
    public bool CanPrimaryAction => !IsActive;
}
