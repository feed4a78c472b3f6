/*
 * Checks an update feed for a build newer than the running client, downloads and checks the
 * package, unpacks it into a fresh temp folder, and hands off to a generated PowerShell script.
 * That script waits for the current process to exit, copies the files over the install folder,
 * checks the installed file version and restarts the client. CheckForUpdateAsync fetches and
 * normalizes the manifest, and PrepareUpdateAndLaunchInstallerAsync does the download, staging and
 * handoff. Two JSON files under local app data, named from a SHA-256 of the install folder path,
 * carry state across restarts. The update-state file is written before the handoff, rewritten by
 * the script, and read once by ConsumePendingUpdateFailureMessage. The deferred file holds a
 * postponed manifest, written by SaveDeferredUpdateAsync and read once by
 * ConsumeDeferredUpdateAsync.
 */
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

/// <summary>
/// Holds only the HTTP client as instance state; every other member is static, so instances share
/// nothing except the state files on disk.
/// </summary>
internal sealed class MochaAutoUpdater
{
    /// <summary>
    /// Used for both the manifest request, read as text, and the package download, read as bytes.
    /// </summary>
    private readonly MochaHttpsJsonClient _httpClient;

    public MochaAutoUpdater(MochaHttpsJsonClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Returns the manifest only when it names a strictly newer version; returns null for HTTP 404,
    /// an UPDATE_NOT_FOUND error, or a version that is equal, older or unparseable; throws for any
    /// other status, an unreadable body, another error code, or a manifest without version or
    /// package URL.
    /// </summary>
    public async Task<UpdateManifestResponse?> CheckForUpdateAsync(string passportBaseUrl, CancellationToken cancellationToken = default)
    {
        var manifestUri = BuildManifestUri(passportBaseUrl);
        var response = await _httpClient.GetAsync(manifestUri, cancellationToken);
        // A 404 means no feed exists for this product and channel, which is reported as "no
        // update" rather than as a failure.
        if (response.StatusCode == 404)
        {
            return null;
        }

        if (response.StatusCode != 200)
        {
            // The message is built from whatever error code or text the body carries, so the
            // caller can show it as is.
            throw new InvalidOperationException(BuildUpdateCheckFailureMessage(response));
        }

        // The manifest URI is passed along so a manifest without a package URL can still have one
        // derived from its own location.
        var manifest = TryParseManifestResponse(response.Body, manifestUri)
            ?? throw new InvalidOperationException("Update check returned an invalid manifest response.");

        if (!manifest.Success)
        {
            // A 200 response can still carry UPDATE_NOT_FOUND in its body; it is matched ignoring
            // case and treated like the 404 case.
            if (string.Equals(manifest.Error, "UPDATE_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A missing error code is reported as UNKNOWN_ERROR, so the message never holds an
            // empty code.
            throw new InvalidOperationException($"Update feed returned '{manifest.Error ?? "UNKNOWN_ERROR"}'.");
        }

        // Both fields are required later: the version for the comparison and the temp folder name,
        // and the URL for the download.
        if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
        {
            throw new InvalidOperationException("Update feed returned an incomplete manifest.");
        }

        // For example, with a running build of 1.3.9, a manifest version of 1.4.0 is returned,
        // while 1.3.9 or a text that does not parse as a version gives null.
        return IsNewerVersion(manifest.Version) ? manifest : null;
    }

    /// <summary>
    /// Returns as soon as the script process has started, without waiting for it. The script then
    /// waits up to about 90 seconds for currentProcessId to exit before copying, so the caller is
    /// the one that has to end the process. The three display strings appear only in the script's
    /// progress window.
    /// </summary>
    public async Task PrepareUpdateAndLaunchInstallerAsync(
        UpdateManifestResponse manifest,
        string applicationDirectory,
        string executablePath,
        int currentProcessId,
        string currentVersionDisplay,
        string availableVersionDisplay,
        string updateCategory,
        IProgress<UpdatePreparationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Guards the absolute Uri built from this value below, because this method can be called
        // with a manifest that did not come through CheckForUpdateAsync.
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl))
        {
            throw new InvalidOperationException("Update manifest did not include a package URL.");
        }

        applicationDirectory = ResolveApplicationDirectory(applicationDirectory);
        // Any postponed offer is dropped before the attempt starts, so the same manifest is not
        // offered again after this install.
        ClearDeferredUpdate(applicationDirectory);
        // Resolving the executable before the download means a missing executable fails before any
        // network or disk work is done.
        executablePath = ResolveCurrentExecutablePath(applicationDirectory, executablePath);

        progress?.Report(new UpdatePreparationProgress("Downloading update package...", true, null));
        // UriKind.Absolute makes a relative package URL throw here instead of being resolved
        // against some other base.
        var packageUri = new Uri(manifest.PackageUrl, UriKind.Absolute);
        var response = await _httpClient.GetBytesAsync(packageUri, cancellationToken);
        if (response.StatusCode != 200)
        {
            throw new InvalidOperationException($"Update package download failed with HTTP {response.StatusCode}.");
        }

        progress?.Report(new UpdatePreparationProgress("Verifying downloaded package...", true, null));

        // The hash is checked only when the manifest supplies one; a blank value skips the check
        // entirely.
        if (!string.IsNullOrWhiteSpace(manifest.PackageSha256))
        {
            // Produces lowercase hex of the digest; the comparison below ignores case, so a
            // manifest that lists the hash in uppercase hex still matches.
            var computedHash = Convert.ToHexStringLower(SHA256.HashData(response.BodyBytes));
            if (!string.Equals(computedHash, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Downloaded update package failed the SHA-256 integrity check.");
            }
        }

        // The GUID suffix gives each attempt its own folder. Extraction into a folder left over
        // from an earlier attempt would otherwise hit existing files, and ExtractToDirectory
        // without overwrite throws on those.
        var tempRoot = Path.Combine(Path.GetTempPath(), "MochaMessenger", "updates", $"{manifest.Version}-{Guid.NewGuid():N}");
        // Falls back to update.zip when the manifest gives no file name; the name only decides
        // where the bytes are written inside tempRoot.
        var packageFileName = string.IsNullOrWhiteSpace(manifest.PackageFileName) ? "update.zip" : manifest.PackageFileName!;
        var packagePath = Path.Combine(tempRoot, packageFileName);
        var extractRoot = Path.Combine(tempRoot, "payload");
        var updateStatePath = GetUpdateStatePath(applicationDirectory);
        // Decided once from where the install folder sits, and used later to choose between a
        // direct start and a UAC-elevated start.
        var requiresElevation = RequiresElevationToUpdate(applicationDirectory);

        // Creating the payload folder also creates tempRoot, which the package file write below
        // needs to exist.
        Directory.CreateDirectory(extractRoot);

        // The first two reports mark progress as indeterminate; from here on fixed percentages are
        // reported: 35, 55, 75, then 100.
        progress?.Report(new UpdatePreparationProgress("Staging update files...", false, 35));
        await File.WriteAllBytesAsync(packagePath, response.BodyBytes, cancellationToken);

        progress?.Report(new UpdatePreparationProgress("Extracting update package...", false, 55));
        ZipFile.ExtractToDirectory(packagePath, extractRoot);

        progress?.Report(new UpdatePreparationProgress("Preparing installer handoff...", false, 75));
        // The running executable's file name is what identifies the folder in the archive that
        // holds the application files.
        var payloadRoot = ResolvePayloadRoot(extractRoot, Path.GetFileName(executablePath));
        var installerScriptPath = Path.Combine(tempRoot, "apply-update.ps1");
        // Recorded as pending before the script exists. If the script never starts or dies before
        // it rewrites this file, the next start still finds the record and reports that the update
        // did not complete.
        await WriteUpdateStateAsync(
            updateStatePath,
            new LocalUpdateState(
                manifest.Version ?? string.Empty,
                "pending",
                $"Preparing update {manifest.Version}.",
                DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            cancellationToken);
        // All values are baked into the script as literals, because the script runs after this
        // process has exited and cannot ask it anything.
        var script = BuildInstallerScript(
            payloadRoot,
            applicationDirectory,
            executablePath,
            currentProcessId,
            manifest.Version ?? string.Empty,
            updateStatePath,
            currentVersionDisplay,
            availableVersionDisplay,
            updateCategory);
        // Encoding.UTF8 writes a byte order mark, which lets Windows PowerShell read non-ASCII
        // characters in embedded paths as UTF-8.
        await File.WriteAllTextAsync(installerScriptPath, script, System.Text.Encoding.UTF8, cancellationToken);

        try
        {
            // The 100 percent report is sent before the start attempt, so a declined UAC prompt
            // follows a report that already shows completion.
            progress?.Report(new UpdatePreparationProgress("Restarting Mocha Messenger to apply the update...", false, 100));
            // With elevation, shell execution with the runas verb brings up the UAC prompt;
            // without it, the script runs directly with no console window. The Bypass policy flag
            // lets the generated script run without the machine's execution policy blocking it.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{installerScriptPath}\"",
                WorkingDirectory = tempRoot,
                UseShellExecute = requiresElevation,
                Verb = requiresElevation ? "runas" : string.Empty,
                CreateNoWindow = !requiresElevation,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (Win32Exception ex) when (requiresElevation)
        {
            // The installer never started, so no update is pending.
            File.Delete(updateStatePath);
            // Only elevated starts are caught here; other start failures propagate and leave the
            // pending state file where it is.
            throw new InvalidOperationException("Mocha Messenger needs administrator approval to update files inside Program Files. Accept the UAC prompt and try the update again.", ex);
        }
    }

    /// <summary>
    /// Meant to be called at startup. It deletes the state file whatever it contains and returns a
    /// message only when the recorded target version was not reached. Any read, parse or delete
    /// error gives null.
    /// </summary>
    public string? ConsumePendingUpdateFailureMessage(string applicationDirectory)
    {
        var updateStatePath = GetUpdateStatePath(applicationDirectory);
        // No file means no handoff was attempted for this install folder since the last time the
        // file was consumed.
        if (!File.Exists(updateStatePath))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<LocalUpdateState>(File.ReadAllText(updateStatePath), WebJsonOptions);
            // Deleting before the checks shows the message at most once; if the delete throws, the
            // catch returns null and the file stays for the next start.
            File.Delete(updateStatePath);

            // A file without a target version carries nothing worth reporting.
            if (state is null || string.IsNullOrWhiteSpace(state.TargetVersion))
            {
                return null;
            }

            // If the current process already reports a version that meets or exceeds the
            // recorded target, the update succeeded and the state file is stale — suppress it.
            if (Version.TryParse(state.TargetVersion, out var targetParsed) &&
                MochaBuildInfo.CurrentVersion >= targetParsed)
            {
                return null;
            }

            // A failed record carries the script's exception text, with the target folder and
            // executable appended as context.
            if (string.Equals(state.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                return $"The update to {state.TargetVersion} could not be applied.\r\n\r\n{state.Message}";
            }

            // Reached for a pending record, meaning the script stopped before finishing, and for
            // an applied record while the running build is still older than the target.
            return $"The update to {state.TargetVersion} did not complete, so Mocha Messenger started the existing build again.";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier deferred manifest, and silently ignores a manifest that has no
    /// version or no package URL.
    /// </summary>
    public async Task SaveDeferredUpdateAsync(
        UpdateManifestResponse manifest,
        string applicationDirectory,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
        {
            return;
        }

        var statePath = GetDeferredUpdatePath(applicationDirectory);
        var directory = Path.GetDirectoryName(statePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // The updates folder under local app data may not exist yet on the first save.
            Directory.CreateDirectory(directory);
        }

        // The timestamp is stored with the manifest but is not read anywhere in this class.
        var state = new DeferredUpdateState(manifest, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var json = JsonSerializer.Serialize(state, WebJsonOptions);
        await File.WriteAllTextAsync(statePath, json, System.Text.Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Hands back the saved manifest once. For example, if 2.0.0 was postponed and 2.0.0 has since
    /// been installed, the file is deleted and null is returned.
    /// </summary>
    public async Task<UpdateManifestResponse?> ConsumeDeferredUpdateAsync(
        string applicationDirectory,
        CancellationToken cancellationToken = default)
    {
        var statePath = GetDeferredUpdatePath(applicationDirectory);
        if (!File.Exists(statePath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(statePath, cancellationToken);
            // Deleted right after reading and before parsing, so a corrupt file is not tried again
            // on every start.
            File.Delete(statePath);

            var state = JsonSerializer.Deserialize<DeferredUpdateState>(json, WebJsonOptions);
            // The same completeness rule as in SaveDeferredUpdateAsync, applied again because the
            // file on disk may have been changed.
            if (state?.Manifest is null ||
                string.IsNullOrWhiteSpace(state.Manifest.Version) ||
                string.IsNullOrWhiteSpace(state.Manifest.PackageUrl))
            {
                return null;
            }

            return IsNewerVersion(state.Manifest.Version)
                ? state.Manifest
                : null;
        }
        catch
        {
            // Best-effort cleanup when reading or parsing fails; a second failure is ignored and
            // the method still returns null.
            try
            {
                File.Delete(statePath);
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Best effort: an I/O or access error while deleting is swallowed, so this never fails an
    /// update attempt.
    /// </summary>
    public void ClearDeferredUpdate(string applicationDirectory)
    {
        var statePath = GetDeferredUpdatePath(applicationDirectory);
        try
        {
            if (File.Exists(statePath))
            {
                File.Delete(statePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Strictly greater wins; an equal version is not newer, and text that System.Version cannot
    /// parse never counts as newer.
    /// </summary>
    private static bool IsNewerVersion(string manifestVersion)
    {
        if (!Version.TryParse(manifestVersion, out var manifestParsed))
        {
            return false;
        }

        return manifestParsed > MochaBuildInfo.CurrentVersion;
    }

    private static Uri BuildManifestUri(string passportBaseUrl)
    {
        // Surrounding whitespace and trailing slashes are trimmed so exactly one slash joins the
        // base and the API path; a blank base falls back to a fixed default host.
        var baseForm = string.IsNullOrWhiteSpace(passportBaseUrl)
            ? "https://updates.example"
            : passportBaseUrl.Trim().TrimEnd('/');

        // Product and channel are escaped as single path segments, so a channel name containing a
        // space is sent as %20.
        return new Uri(
            $"{baseForm}/api/updates/{Uri.EscapeDataString(MochaBuildInfo.UpdateProduct)}/{Uri.EscapeDataString(MochaBuildInfo.BuildChannel)}/manifest",
            UriKind.Absolute);
    }

    /// <summary>
    /// Tries three sources in turn: a known error code from the manifest shape, then the first
    /// string property named error, message or detail, then only the HTTP status.
    /// </summary>
    private static string BuildUpdateCheckFailureMessage(MochaHttpResponse response)
    {
        var parsedManifest = TryParseManifestResponse(response.Body, null);
        if (parsedManifest is not null && !string.IsNullOrWhiteSpace(parsedManifest.Error))
        {
            // Codes are upper-cased before matching, so a server sending lowercase codes still
            // gets the friendly text; any unknown code is shown with the status.
            return parsedManifest.Error.ToUpperInvariant() switch
            {
                "PACKAGE_NOT_FOUND" => "Mocha Passport found the update manifest, but the staged package file is missing on the server. Re-publish Passport after staging the update packages.",
                "INVALID_MANIFEST" => "Mocha Passport found the update feed, but its manifest is invalid. Rebuild the update feed and re-publish Passport to the VPS.",
                "UPDATE_NOT_FOUND" => "No update feed has been staged for this product/channel yet.",
                _ => $"Update check failed with HTTP {response.StatusCode} ({parsedManifest.Error}).",
            };
        }

        // The three property names are tried in this order, and the first one with a non-blank
        // string value wins.
        var parsedError = TryExtractJsonString(response.Body, "error")
            ?? TryExtractJsonString(response.Body, "message")
            ?? TryExtractJsonString(response.Body, "detail");
        if (!string.IsNullOrWhiteSpace(parsedError))
        {
            return $"Update check failed with HTTP {response.StatusCode}: {parsedError}";
        }

        return $"Update check failed with HTTP {response.StatusCode}.";
    }

    /// <summary>
    /// Accepts two JSON shapes. The response envelope is used if it has success set, an error, a
    /// package URL or a package file name. Otherwise the body is read as a published manifest,
    /// which needs product, channel, version and file name. Blank input and malformed JSON give
    /// null.
    /// </summary>
    private static UpdateManifestResponse? TryParseManifestResponse(string responseBody, Uri? manifestUri)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            var envelopeResponse = JsonSerializer.Deserialize<UpdateManifestResponse>(responseBody, WebJsonOptions);
            // These four fields are how an envelope is recognized; a body with none of them set is
            // tried against the second shape.
            if (envelopeResponse is not null &&
                (envelopeResponse.Success ||
                 !string.IsNullOrWhiteSpace(envelopeResponse.Error) ||
                 !string.IsNullOrWhiteSpace(envelopeResponse.PackageUrl) ||
                 !string.IsNullOrWhiteSpace(envelopeResponse.PackageFileName)))
            {
                return envelopeResponse;
            }

            var publishedManifest = JsonSerializer.Deserialize<PublishedUpdateManifest>(responseBody, WebJsonOptions);
            if (publishedManifest is null ||
                string.IsNullOrWhiteSpace(publishedManifest.Product) ||
                string.IsNullOrWhiteSpace(publishedManifest.Channel) ||
                string.IsNullOrWhiteSpace(publishedManifest.Version) ||
                string.IsNullOrWhiteSpace(publishedManifest.PackageFileName))
            {
                // When neither shape matches, the near-empty envelope comes back with Success
                // false, and CheckForUpdateAsync then reports it as UNKNOWN_ERROR.
                return envelopeResponse;
            }

            // An explicit package URL wins; otherwise one is derived from the manifest's own
            // location, which may give null when no manifest URI was passed in.
            var packageUrl = string.IsNullOrWhiteSpace(publishedManifest.PackageUrl)
                ? BuildLegacyPackageUrl(manifestUri, publishedManifest.PackageFileName)
                : publishedManifest.PackageUrl;
            // The published manifest is rebuilt as a successful envelope with Error null, so
            // callers handle one type only.
            return new UpdateManifestResponse(
                Success: true,
                Product: publishedManifest.Product,
                Channel: publishedManifest.Channel,
                Version: publishedManifest.Version,
                PackageUrl: packageUrl,
                PackageFileName: publishedManifest.PackageFileName,
                PackageSha256: publishedManifest.PackageSha256,
                PackageSizeBytes: publishedManifest.PackageSizeBytes,
                PublishedUnixSeconds: publishedManifest.PublishedUnixSeconds,
                Notes: publishedManifest.Notes,
                Mandatory: publishedManifest.Mandatory,
                LegalNotice: publishedManifest.LegalNotice,
                EulaText: publishedManifest.EulaText,
                PrivacyPolicyText: publishedManifest.PrivacyPolicyText,
                Error: null);
        }
        catch
        {
            // Any deserialization failure gives null, which CheckForUpdateAsync turns into an
            // invalid manifest error.
            return null;
        }
    }

    /// <summary>
    /// Looks only at top-level properties of a JSON object and matches the name ignoring case. A
    /// matching property that is not a string is skipped and the search goes on. The value is
    /// trimmed, and blank values, non-object roots and malformed JSON all give null.
    /// </summary>
    private static string? TryExtractJsonString(string responseBody, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            // The document holds pooled buffers, so the using declaration releases them on every
            // return path.
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = property.Value.GetString()?.Trim();
                        return string.IsNullOrWhiteSpace(value) ? null : value;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// For a manifest path of /api/updates/p/c/manifest and the file name "app 1.zip", this gives
    /// /api/updates/p/c/package/app%201.zip on the same scheme, host and port, with any query
    /// removed.
    /// </summary>
    private static string? BuildLegacyPackageUrl(Uri? manifestUri, string packageFileName)
    {
        if (manifestUri is null || string.IsNullOrWhiteSpace(packageFileName))
        {
            return null;
        }

        // The trailing slash is trimmed so a path ending in "/manifest/" still matches the suffix
        // check.
        var absolutePath = manifestUri.AbsolutePath.TrimEnd('/');
        if (absolutePath.EndsWith("/manifest", StringComparison.OrdinalIgnoreCase))
        {
            // Slicing off exactly the length of "/manifest" keeps the prefix as it was, including
            // the product and channel segments.
            var packageAbsolutePath = absolutePath[..^"/manifest".Length] + $"/package/{Uri.EscapeDataString(packageFileName)}";
            return new UriBuilder(manifestUri)
            {
                Path = packageAbsolutePath,
                Query = string.Empty,
            }.Uri.AbsoluteUri;
        }

        // Standard relative resolution replaces the last path segment, so a manifest at
        // /feed/latest.json with the file app.zip resolves to /feed/app.zip.
        return new Uri(manifestUri, Uri.EscapeDataString(packageFileName)).AbsoluteUri;
    }

    /// <summary>
    /// Accepts two archive layouts: the executable at the archive root, or inside exactly one
    /// top-level folder. Two or more top-level folders, or the executable found anywhere else,
    /// throws.
    /// </summary>
    private static string ResolvePayloadRoot(string extractRoot, string executableFileName)
    {
        // Only the file name is compared, so the archive must use the same executable name as the
        // running client.
        if (File.Exists(Path.Combine(extractRoot, executableFileName)))
        {
            return extractRoot;
        }

        var directories = Directory.GetDirectories(extractRoot);
        if (directories.Length == 1 && File.Exists(Path.Combine(directories[0], executableFileName)))
        {
            return directories[0];
        }

        throw new InvalidOperationException("The downloaded update package did not contain the application files in the expected layout.");
    }

    /// <summary>
    /// A blank argument falls back to the running app's base directory, and the result is always a
    /// full path to a folder that exists.
    /// </summary>
    private static string ResolveApplicationDirectory(string applicationDirectory)
    {
        if (string.IsNullOrWhiteSpace(applicationDirectory))
        {
            applicationDirectory = AppContext.BaseDirectory;
        }

        var fullPath = Path.GetFullPath(applicationDirectory);
        if (!Directory.Exists(fullPath))
        {
            throw new InvalidOperationException($"The application folder could not be found: {fullPath}");
        }

        return fullPath;
    }

    /// <summary>
    /// Candidates are tried in order and the first one that is an existing file wins; a candidate
    /// that is not a valid path is skipped instead of ending the search.
    /// </summary>
    private static string ResolveCurrentExecutablePath(string applicationDirectory, string executablePath)
    {
        foreach (var candidate in EnumerateExecutablePathCandidates(applicationDirectory, executablePath))
        {
            try
            {
                // Quotes and device prefixes are stripped first, so Path.GetFullPath and
                // File.Exists see a plain path.
                var normalizedCandidate = NormalizePathCandidate(candidate);
                var fullPath = Path.GetFullPath(normalizedCandidate);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or PathTooLongException or UnauthorizedAccessException)
            {
            }
        }

        throw new InvalidOperationException("Mocha Messenger could not determine the executable path for the running client.");
    }

    /// <summary>
    /// Yields lazily, so later candidates are only computed when earlier ones do not exist. The
    /// order is the caller's path, the process path, then names built inside the application
    /// folder.
    /// </summary>
    private static IEnumerable<string> EnumerateExecutablePathCandidates(string applicationDirectory, string executablePath)
    {
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            yield return executablePath;
        }

        if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
        {
            yield return Environment.ProcessPath;
        }

        // Location is empty for assemblies loaded from a single-file bundle, which is why a blank
        // value is skipped.
        var entryAssemblyPath = Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrWhiteSpace(entryAssemblyPath))
        {
            var entryAssemblyFileName = Path.GetFileNameWithoutExtension(entryAssemblyPath);
            if (!string.IsNullOrWhiteSpace(entryAssemblyFileName))
            {
                // For an entry assembly such as Client.dll, this looks for Client.exe in the
                // application folder.
                yield return Path.Combine(applicationDirectory, $"{entryAssemblyFileName}.exe");
            }
        }

        // Fixed names tried last; the installer script tries the same three names in the same
        // order.
        yield return Path.Combine(applicationDirectory, "Valvaren.Client.Windows.exe");
        yield return Path.Combine(applicationDirectory, "MochaMessenger.exe");
        yield return Path.Combine(applicationDirectory, "Mocha Messenger.exe");
    }

    /// <summary>
    /// For example, a quoted "\\?\C:\App\a.exe" becomes C:\App\a.exe.
    /// </summary>
    private static string NormalizePathCandidate(string candidate)
    {
        var value = candidate.Trim().Trim('"');

        // Strips the NT object-manager prefix, which can appear in paths reported by some process
        // APIs.
        if (value.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            value = value[4..];
        }
        else if (value.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Strips the Win32 extended-length prefix, using the same four-character cut as above.
            value = value[4..];
        }

        return value;
    }

    private static string BuildInstallerScript(string payloadRoot, string applicationDirectory, string executablePath, int currentProcessId, string expectedVersion, string updateStatePath, string currentVersionDisplay, string availableVersionDisplay, string updateCategory)
    {
        // Doubling single quotes is the only escaping a PowerShell single-quoted literal needs, so
        // C:\Team's App is embedded as 'C:\Team''s App'; the process id is embedded as a bare
        // number.
        var escapedSourceRoot = EscapeForSingleQuotedPowerShell(payloadRoot);
        var escapedTargetRoot = EscapeForSingleQuotedPowerShell(applicationDirectory);
        var escapedTargetExe = EscapeForSingleQuotedPowerShell(executablePath);
        var escapedExpectedVersion = EscapeForSingleQuotedPowerShell(expectedVersion);
        // The script writes to the same state file as the C# side, so
        // ConsumePendingUpdateFailureMessage can read what it recorded after the restart.
        var escapedUpdateStatePath = EscapeForSingleQuotedPowerShell(updateStatePath);
        var escapedCurrentVersionDisplay = EscapeForSingleQuotedPowerShell(currentVersionDisplay);
        var escapedAvailableVersionDisplay = EscapeForSingleQuotedPowerShell(availableVersionDisplay);
        var escapedUpdateCategory = EscapeForSingleQuotedPowerShell(updateCategory);

        // Lines are joined with the platform newline. Resolve-TargetExecutablePath repeats the C#
        // candidate order and finally takes the first *.exe in the target folder. The progress
        // window lives in script-scope variables so every function sees the same form.
        // Write-UpdateState writes TargetVersion, Status, Message and RecordedAtUnixSeconds, the
        // property names LocalUpdateState reads.
        return string.Join(Environment.NewLine,
        [
            "param()",
            "$ErrorActionPreference = 'Stop'",
            "Add-Type -AssemblyName System.Windows.Forms",
            "Add-Type -AssemblyName System.Drawing",
            $"$sourceRoot = '{escapedSourceRoot}'",
            $"$targetRoot = '{escapedTargetRoot}'",
            $"$targetExe = '{escapedTargetExe}'",
            $"$pidToWait = {currentProcessId}",
            $"$expectedVersionText = '{escapedExpectedVersion}'",
            $"$updateStatePath = '{escapedUpdateStatePath}'",
            $"$currentVersionDisplay = '{escapedCurrentVersionDisplay}'",
            $"$availableVersionDisplay = '{escapedAvailableVersionDisplay}'",
            $"$updateCategoryDisplay = '{escapedUpdateCategory}'",
            string.Empty,
            "function Resolve-TargetExecutablePath {",
            "    $candidatePaths = New-Object System.Collections.Generic.List[string]",
            "    if (-not [string]::IsNullOrWhiteSpace($targetExe)) {",
            "        $candidatePaths.Add($targetExe)",
            "    }",
            "    $candidatePaths.Add((Join-Path $targetRoot 'Valvaren.Client.Windows.exe'))",
            "    $candidatePaths.Add((Join-Path $targetRoot 'MochaMessenger.exe'))",
            "    $candidatePaths.Add((Join-Path $targetRoot 'Mocha Messenger.exe'))",
            string.Empty,
            "    foreach ($candidatePath in $candidatePaths) {",
            "        try {",
            "            $candidatePath = $candidatePath.Trim().Trim([char]34)",
            "            if ($candidatePath.StartsWith('\\??\\')) {",
            "                $candidatePath = $candidatePath.Substring(4)",
            "            }",
            "            elseif ($candidatePath.StartsWith('\\\\?\\')) {",
            "                $candidatePath = $candidatePath.Substring(4)",
            "            }",
            "            if (-not [string]::IsNullOrWhiteSpace($candidatePath) -and (Test-Path -LiteralPath $candidatePath -PathType Leaf)) {",
            "                return [System.IO.Path]::GetFullPath($candidatePath)",
            "            }",
            "        }",
            "        catch {",
            "        }",
            "    }",
            string.Empty,
            "    $firstExecutable = Get-ChildItem -LiteralPath $targetRoot -Filter '*.exe' -File -ErrorAction SilentlyContinue | Select-Object -First 1",
            "    if ($null -ne $firstExecutable) {",
            "        return $firstExecutable.FullName",
            "    }",
            string.Empty,
            "    throw 'The updated executable was not found after copying files.'",
            "}",
            string.Empty,
            "$progressForm = $null",
            "$titlePanel = $null",
            "$contentPanel = $null",
            "$infoIconBox = $null",
            "$availabilityLabel = $null",
            "$currentVersionLabel = $null",
            "$availableVersionLabel = $null",
            "$updateTypeLabel = $null",
            "$progressLabel = $null",
            "$progressBar = $null",
            string.Empty,
            "function Initialize-ProgressUi {",
            "    $script:progressForm = New-Object System.Windows.Forms.Form",
            "    $script:progressForm.Text = 'Mocha Messenger Update'",
            "    $script:progressForm.StartPosition = 'CenterScreen'",
            "    $script:progressForm.FormBorderStyle = 'FixedDialog'",
            "    $script:progressForm.MaximizeBox = $false",
            "    $script:progressForm.MinimizeBox = $false",
            "    $script:progressForm.ControlBox = $false",
            "    $script:progressForm.TopMost = $true",
            "    $script:progressForm.ClientSize = New-Object System.Drawing.Size(472, 240)",
            "    $script:progressForm.BackColor = [System.Drawing.Color]::FromArgb(247, 243, 227)",
            "    $script:progressForm.Font = New-Object System.Drawing.Font('Tahoma', 8.25)",
            string.Empty,
            "    $script:titlePanel = New-Object System.Windows.Forms.Panel",
            "    $script:titlePanel.Location = New-Object System.Drawing.Point(0, 0)",
            "    $script:titlePanel.Size = New-Object System.Drawing.Size(472, 34)",
            "    $script:titlePanel.BackColor = [System.Drawing.Color]::FromArgb(34, 83, 177)",
            string.Empty,
            "    $titleLabel = New-Object System.Windows.Forms.Label",
            "    $titleLabel.Location = New-Object System.Drawing.Point(10, 7)",
            "    $titleLabel.Size = New-Object System.Drawing.Size(360, 20)",
            "    $titleLabel.Text = 'Mocha Messenger Update'",
            "    $titleLabel.ForeColor = [System.Drawing.Color]::White",
            "    $titleLabel.Font = New-Object System.Drawing.Font('Tahoma', 10, [System.Drawing.FontStyle]::Bold)",
            "    $script:titlePanel.Controls.Add($titleLabel)",
            string.Empty,
            "    $script:contentPanel = New-Object System.Windows.Forms.Panel",
            "    $script:contentPanel.Location = New-Object System.Drawing.Point(10, 44)",
            "    $script:contentPanel.Size = New-Object System.Drawing.Size(452, 186)",
            "    $script:contentPanel.BackColor = [System.Drawing.Color]::FromArgb(247, 243, 227)",
            string.Empty,
            "    $script:infoIconBox = New-Object System.Windows.Forms.PictureBox",
            "    $script:infoIconBox.Location = New-Object System.Drawing.Point(0, 2)",
            "    $script:infoIconBox.Size = New-Object System.Drawing.Size(36, 36)",
            "    $script:infoIconBox.SizeMode = 'CenterImage'",
            "    $script:infoIconBox.Image = [System.Drawing.SystemIcons]::Information.ToBitmap()",
            string.Empty,
            "    $script:availabilityLabel = New-Object System.Windows.Forms.Label",
            "    $script:availabilityLabel.Location = New-Object System.Drawing.Point(42, 0)",
            "    $script:availabilityLabel.Size = New-Object System.Drawing.Size(390, 20)",
            "    $script:availabilityLabel.Text = 'Mocha Messenger is installing this update for the current build.'",
            "    $script:availabilityLabel.Font = New-Object System.Drawing.Font('Tahoma', 8.25)",
            string.Empty,
            "    $script:currentVersionLabel = New-Object System.Windows.Forms.Label",
            "    $script:currentVersionLabel.Location = New-Object System.Drawing.Point(42, 30)",
            "    $script:currentVersionLabel.Size = New-Object System.Drawing.Size(390, 16)",
            "    $script:currentVersionLabel.Text = ('Current version: ' + $currentVersionDisplay)",
            string.Empty,
            "    $script:availableVersionLabel = New-Object System.Windows.Forms.Label",
            "    $script:availableVersionLabel.Location = New-Object System.Drawing.Point(42, 48)",
            "    $script:availableVersionLabel.Size = New-Object System.Drawing.Size(390, 16)",
            "    $script:availableVersionLabel.Text = ('Available version: ' + $availableVersionDisplay)",
            string.Empty,
            "    $script:updateTypeLabel = New-Object System.Windows.Forms.Label",
            "    $script:updateTypeLabel.Location = New-Object System.Drawing.Point(42, 66)",
            "    $script:updateTypeLabel.Size = New-Object System.Drawing.Size(390, 16)",
            "    $script:updateTypeLabel.Text = ('Update type: ' + $updateCategoryDisplay)",
            string.Empty,
            "    $script:progressLabel = New-Object System.Windows.Forms.Label",
            "    $script:progressLabel.Location = New-Object System.Drawing.Point(42, 104)",
            "    $script:progressLabel.Size = New-Object System.Drawing.Size(390, 34)",
            "    $script:progressLabel.Text = 'Preparing update...'",
            "    $script:progressLabel.Font = New-Object System.Drawing.Font('Tahoma', 8.25)",
            string.Empty,
            "    $script:progressBar = New-Object System.Windows.Forms.ProgressBar",
            "    $script:progressBar.Location = New-Object System.Drawing.Point(42, 144)",
            "    $script:progressBar.Size = New-Object System.Drawing.Size(390, 18)",
            "    $script:progressBar.Style = 'Continuous'",
            "    $script:progressBar.Minimum = 0",
            "    $script:progressBar.Maximum = 100",
            string.Empty,
            "    $script:contentPanel.Controls.Add($script:infoIconBox)",
            "    $script:contentPanel.Controls.Add($script:availabilityLabel)",
            "    $script:contentPanel.Controls.Add($script:currentVersionLabel)",
            "    $script:contentPanel.Controls.Add($script:availableVersionLabel)",
            "    $script:contentPanel.Controls.Add($script:updateTypeLabel)",
            "    $script:contentPanel.Controls.Add($script:progressLabel)",
            "    $script:contentPanel.Controls.Add($script:progressBar)",
            "    $script:progressForm.Controls.Add($script:titlePanel)",
            "    $script:progressForm.Controls.Add($script:contentPanel)",
            "    $script:progressForm.Show()",
            "    [System.Windows.Forms.Application]::DoEvents()",
            "}",
            string.Empty,
            "function Update-ProgressUi([string] $message, [int] $value) {",
            "    if ($null -eq $script:progressForm) {",
            "        return",
            "    }",
            string.Empty,
            "    $script:progressLabel.Text = $message",
            "    $boundedValue = [Math]::Max(0, [Math]::Min(100, $value))",
            "    $script:progressBar.Value = $boundedValue",
            "    [System.Windows.Forms.Application]::DoEvents()",
            "}",
            string.Empty,
            "function Close-ProgressUi {",
            "    if ($null -ne $script:progressForm) {",
            "        $script:progressForm.Close()",
            "        $script:progressForm.Dispose()",
            "        $script:progressForm = $null",
            "    }",
            "}",
            string.Empty,
            "function Write-UpdateState([string] $status, [string] $message) {",
            "    $stateDirectory = Split-Path -Parent $updateStatePath",
            "    if (-not [string]::IsNullOrWhiteSpace($stateDirectory)) {",
            "        New-Item -ItemType Directory -Force -Path $stateDirectory | Out-Null",
            "    }",
            string.Empty,
            "    $payload = @{",
            "        TargetVersion = $expectedVersionText",
            "        Status = $status",
            "        Message = $message",
            "        RecordedAtUnixSeconds = [DateTimeOffset]::UtcNow.ToUnixTimeSeconds()",
            "    } | ConvertTo-Json -Compress",
            string.Empty,
            "    Set-Content -LiteralPath $updateStatePath -Value $payload -Encoding UTF8",
            "}",
            string.Empty,
            "try {",
            "    Initialize-ProgressUi",
            "    Write-UpdateState 'pending' (\"Applying update \" + $expectedVersionText + \".\")",
            "    Update-ProgressUi 'Waiting for Mocha Messenger to close...' 10",
            string.Empty,
            "    for ($attempt = 0; $attempt -lt 90; $attempt++) {",
            "        $runningProcess = Get-Process -Id $pidToWait -ErrorAction SilentlyContinue",
            "        if ($null -eq $runningProcess) {",
            "            break",
            "        }",
            string.Empty,
            "        Start-Sleep -Seconds 1",
            "    }",
            string.Empty,
            "    Start-Sleep -Milliseconds 750",
            "    Update-ProgressUi 'Copying updated files...' 45",
            "    New-Item -ItemType Directory -Force -Path $targetRoot | Out-Null",
            string.Empty,
            "    $lastCopyFailure = $null",
            "    for ($attempt = 1; $attempt -le 5; $attempt++) {",
            "        try {",
            "            Get-ChildItem -LiteralPath $sourceRoot -Force | ForEach-Object {",
            "                Copy-Item -LiteralPath $_.FullName -Destination $targetRoot -Recurse -Force",
            "            }",
            string.Empty,
            "            $lastCopyFailure = $null",
            "            break",
            "        }",
            "        catch {",
            "            $lastCopyFailure = $_.Exception.Message",
            "            Start-Sleep -Seconds 1",
            "        }",
            "    }",
            string.Empty,
            "    if ($null -ne $lastCopyFailure) {",
            "        throw (\"Could not copy the update into the application folder. \" + $lastCopyFailure)",
            "    }",
            string.Empty,
            "    $targetExe = Resolve-TargetExecutablePath",
            string.Empty,
            "    Update-ProgressUi 'Verifying installed version...' 78",
            "    $installedVersionText = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($targetExe).FileVersion",
            "    if ([string]::IsNullOrWhiteSpace($installedVersionText)) {",
            "        throw 'The updated executable did not report a version number.'",
            "    }",
            string.Empty,
            "    $installedVersion = [Version] $installedVersionText",
            "    $expectedVersion = [Version] $expectedVersionText",
            "    if ($installedVersion -lt $expectedVersion) {",
            "        throw (\"The update files were copied, but the installed version is still \" + $installedVersionText + \" instead of \" + $expectedVersionText + \".\")",
            "    }",
            string.Empty,
            "    Write-UpdateState 'applied' (\"Updated to \" + $installedVersionText + \".\")",
            "    Update-ProgressUi 'Update installed. Restarting Mocha Messenger...' 100",
            "    Close-ProgressUi",
            "    Start-Process -FilePath $targetExe -WorkingDirectory $targetRoot | Out-Null",
            "    exit 0",
            "}",
            "catch {",
            "    $failureMessage = $_.Exception.Message",
            "    if (-not [string]::IsNullOrWhiteSpace($targetRoot)) {",
            "        $failureMessage = $failureMessage + ' [targetRoot=' + $targetRoot + ']'",
            "    }",
            "    if (-not [string]::IsNullOrWhiteSpace($targetExe)) {",
            "        $failureMessage = $failureMessage + ' [targetExe=' + $targetExe + ']'",
            "    }",
            "    Write-UpdateState 'failed' $failureMessage",
            "    Update-ProgressUi ('The update could not be applied. Restarting the current version...' + [Environment]::NewLine + $_.Exception.Message) 100",
            "    Start-Sleep -Milliseconds 1500",
            "    Close-ProgressUi",
            string.Empty,
            "    try {",
            "        $targetExe = Resolve-TargetExecutablePath",
            "        Start-Process -FilePath $targetExe -WorkingDirectory $targetRoot | Out-Null",
            "    }",
            "    catch {",
            "    }",
            string.Empty,
            "    exit 1",
            "}"
        ]);
    }

    /// <summary>
    /// Checks whether the install folder is inside Program Files, Program Files (x86) or the
    /// Windows folder, where writing needs administrator rights.
    /// </summary>
    private static bool RequiresElevationToUpdate(string applicationDirectory)
    {
        var normalizedApplicationDirectory = Path.GetFullPath(applicationDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        var protectedRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        };

        // Special folders that are not available on a machine come back empty and are skipped.
        foreach (var protectedRoot in protectedRoots)
        {
            if (string.IsNullOrWhiteSpace(protectedRoot))
            {
                continue;
            }

            var normalizedProtectedRoot = Path.GetFullPath(protectedRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A separator is appended to both sides, so C:\Program Files (x86)\App does not match
            // the C:\Program Files root through a bare prefix but still matches its own x86 root,
            // and a folder equal to a root also counts.
            if ((normalizedApplicationDirectory + Path.DirectorySeparatorChar).StartsWith(normalizedProtectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Creates the updates folder first, because this file may be the first thing written there.
    /// </summary>
    private static async Task WriteUpdateStateAsync(string updateStatePath, LocalUpdateState state, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(updateStatePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(state, WebJsonOptions);
        await File.WriteAllTextAsync(updateStatePath, json, System.Text.Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// The path is trimmed of trailing separators and upper-cased before hashing, so C:\App\ and
    /// c:\app map to the same file; the name is the 64-character lowercase hex digest.
    /// </summary>
    private static string GetUpdateStatePath(string applicationDirectory)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var normalizedPath = Path.GetFullPath(applicationDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var hashBytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedPath.ToUpperInvariant()));
        var hashName = Convert.ToHexStringLower(hashBytes);
        return Path.Combine(localAppData, "MochaMessenger", "updates", $"{hashName}.json");
    }

    /// <summary>
    /// Uses the same hash as the update-state file with a different suffix, so both files for one
    /// install folder sit side by side.
    /// </summary>
    private static string GetDeferredUpdatePath(string applicationDirectory)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var normalizedPath = Path.GetFullPath(applicationDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var hashBytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedPath.ToUpperInvariant()));
        var hashName = Convert.ToHexStringLower(hashBytes);
        return Path.Combine(localAppData, "MochaMessenger", "updates", $"{hashName}.deferred.json");
    }

    private static string EscapeForSingleQuotedPowerShell(string value)
    {
        // Assumes a non-null value; every caller passes either a resolved path or a string that
        // has already been checked or defaulted.
        return value.Replace("'", "''", StringComparison.Ordinal);
    }

    /// <summary>
    /// Web defaults write camelCase names, and reading ignores case, so the PascalCase keys written
    /// by the script's ConvertTo-Json still load into LocalUpdateState.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Status is pending, applied or failed; pending is written both here and by the script, the
    /// other two only by the script.
    /// </summary>
    private sealed record LocalUpdateState(
        string TargetVersion,
        string Status,
        string Message,
        long RecordedAtUnixSeconds);

    /// <summary>
    /// Wraps the whole manifest so a postponed update can be installed later without asking the
    /// feed again.
    /// </summary>
    private sealed record DeferredUpdateState(
        UpdateManifestResponse Manifest,
        long DeferredUnixSeconds);
}
