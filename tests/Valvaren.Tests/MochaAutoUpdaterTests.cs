/*
 * Tests MochaAutoUpdater against MochaTestHttpsServer, using one updater whose HTTPS client trusts
 * the embedded root and sends no token. A check returns a manifest only for a newer release and
 * throws readable messages for failed answers. A package is downloaded and then checked for HTTP
 * status, SHA-256 and layout before an installer script is staged. A deferred update is kept per
 * application folder and handed out once. A failure state file written for a folder is reported
 * once and then deleted.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valvaren.Client.Windows;
using Valvaren.Protocol;

namespace Valvaren.Tests;

public sealed class MochaAutoUpdaterTests
{
    /// <summary>
    /// One major version above the running build, so it is always newer; for example, 3.2.1 gives
    /// "4.0.0".
    /// </summary>
    private static readonly string NewerVersion = new Version(MochaBuildInfo.CurrentVersion.Major + 1, 0, 0).ToString();

    /// <summary>
    /// Shared by every test. The null token means requests carry no bearer header.
    /// </summary>
    private static readonly MochaAutoUpdater Updater = new(new MochaHttpsJsonClient(MochaClientCertificates.LoadEmbeddedRootCertificate(), null));

    /// <summary>
    /// Builds a successful manifest in which only the version, package URL and hash vary. Record
    /// equality lets tests compare whole manifests.
    /// </summary>
    private static UpdateManifestResponse Manifest(string version, string packageUrl = "https://127.0.0.1/p.zip", string? sha256 = null)
        => new(true, "client-windows", "release", version, packageUrl, "p.zip", sha256, null, null, null, false, null, null, null, null);

    [Fact]
    public async Task CheckForUpdateReturnsOnlyANewerRelease()
    {
        await using var server = await MochaTestHttpsServer.StartAsync();
        // Only the server's base URL is given; the updater adds the feed path checked below.
        var passport = server.BaseUri.AbsoluteUri;
        async Task<UpdateManifestResponse?> CheckAsync(int status, string body)
        {
            server.RespondText(status, body);
            return await Updater.CheckForUpdateAsync(passport);
        }

        // Queues one response and checks, so each call sees only its own answer.
        Assert.Equal(Manifest(NewerVersion), await CheckAsync(200, JsonSerializer.Serialize(Manifest(NewerVersion))));
        Assert.Equal("/api/updates/client-windows/release/manifest", server.Requests[0].Path);
        // The same version, an older one, a 404 and UPDATE_NOT_FOUND all give null rather than an
        // error.
        Assert.Null(await CheckAsync(200, JsonSerializer.Serialize(Manifest(MochaBuildInfo.CurrentVersion.ToString()))));
        Assert.Null(await CheckAsync(200, JsonSerializer.Serialize(Manifest("0.1"))));
        Assert.Null(await CheckAsync(404, ""));
        Assert.Null(await CheckAsync(200, """{"success":false,"error":"UPDATE_NOT_FOUND"}"""));

        // A published manifest body (no envelope) points at the package beside the manifest.
        var published = await CheckAsync(200, JsonSerializer.Serialize(new PublishedUpdateManifest("client-windows", "release", NewerVersion, "Mocha 2.zip", "ab", 3, 4)));
        // With no envelope, the package URL is built from the base, the feed path and the escaped
        // file name ("Mocha 2.zip" becomes "Mocha%202.zip"). Success is set to true.
        Assert.Equal(new Uri(server.BaseUri, "/api/updates/client-windows/release/package/Mocha%202.zip").AbsoluteUri, published?.PackageUrl);
        Assert.True(published?.Success);
    }

    [Fact]
    public async Task FailedUpdateChecksThrowReadableMessages()
    {
        await using var server = await MochaTestHttpsServer.StartAsync();
        (int Status, string Body, string Message)[] cases =
        [
            (500, """{"error":"PACKAGE_NOT_FOUND"}""", "Mocha Passport found the update manifest, but the staged package file is missing on the server. Re-publish Passport after staging the update packages."),
            (502, """{"success":false,"error":"feed_down"}""", "Update check failed with HTTP 502 (feed_down)."),
            (503, """{"message":"Maintenance"}""", "Update check failed with HTTP 503: Maintenance"),
            (500, "", "Update check failed with HTTP 500."),
            (200, """{"success":false,"error":"DISABLED"}""", "Update feed returned 'DISABLED'."),
            (200, "not json", "Update check returned an invalid manifest response."),
            (200, """{"success":true,"version":"9.0"}""", "Update feed returned an incomplete manifest."),
        ];
        // A named error code gets its own message. Other errors show the status, then the code in
        // brackets or the message after a colon. A 200 with success false quotes the code.
        // Unparsable or incomplete bodies get their own messages.
        foreach (var (status, body, message) in cases)
        {
            server.RespondText(status, body);
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckForUpdateAsync(server.BaseUri.AbsoluteUri));
            Assert.Equal(message, exception.Message);
        }
    }

    [Fact]
    public async Task PackageIsCheckedBeforeItIsUnpackedAndTheInstallerScriptKeepsTheFolderName()
    {
        await using var server = await MochaTestHttpsServer.StartAsync();
        // The "é" in the folder name lets the script check below prove that the path is written
        // unchanged.
        var appDirectory = Directory.CreateTempSubdirectory("mocha-app-é").FullName;
        var executablePath = Path.Combine(appDirectory, "Mocha.exe");
        File.WriteAllText(executablePath, "");
        // An in-memory zip with one empty entry. leaveOpen keeps the stream usable after the
        // archive's disposal has finished writing the zip.
        static byte[] Zip(string entryName)
        {
            using var zipStream = new MemoryStream();
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                archive.CreateEntry(entryName);
            }

            return zipStream.ToArray();
        }

        var package = Zip("readme.txt");
        var clientPackage = Zip("Mocha.exe");
        // Only these two paths answer; any other path gets 404.
        server.Respond = request => request.Path switch { "/p.zip" => (200, package), "/client.zip" => (200, clientPackage), _ => (404, []) };
        async Task<string> PrepareFailureAsync(string path, string? sha256, string directory)
            => (await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.PrepareUpdateAndLaunchInstallerAsync(
                Manifest(NewerVersion, new Uri(server.BaseUri, path).AbsoluteUri, sha256), directory, executablePath, 1, "1.0", NewerVersion, "Recommended"))).Message;

        // A blank folder stands for the running client's folder.
        Assert.Equal("Update package download failed with HTTP 404.", await PrepareFailureAsync("/missing.zip", null, ""));
        // A wrong hash is refused after the download and before unpacking.
        Assert.Equal("Downloaded update package failed the SHA-256 integrity check.", await PrepareFailureAsync("/p.zip", "00", appDirectory));
        // The right hash (in any case) lets the package be unpacked, and this one lacks the client.
        Assert.Equal(
            "The downloaded update package did not contain the application files in the expected layout.",
            await PrepareFailureAsync("/p.zip", Convert.ToHexString(SHA256.HashData(package)), appDirectory));

        // A package with the client is staged with an installer script that names the folder as it
        // is; the installer itself does not start here, where there is no PowerShell.
        await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() => Updater.PrepareUpdateAndLaunchInstallerAsync(
            Manifest(NewerVersion, new Uri(server.BaseUri, "/client.zip").AbsoluteUri), appDirectory, executablePath, 1, "1.0", NewerVersion, "Recommended"));
        // Staged folders sit under the temp path and are named after the version plus a suffix.
        var stagedDirectories = Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "MochaMessenger", "updates"), NewerVersion + "-*");
        // Earlier runs may have left other staged folders, so the newest script by write time is
        // taken.
        var script = stagedDirectories.Select(staged => Path.Combine(staged, "apply-update.ps1")).Where(File.Exists).OrderBy(File.GetLastWriteTimeUtc).Last();
        // The script assigns the target folder in single quotes, exactly as given.
        Assert.Contains($"$targetRoot = '{appDirectory}'", File.ReadAllText(script));
        // Consuming also removes any pending failure state for this folder.
        Updater.ConsumePendingUpdateFailureMessage(appDirectory);

        Directory.Delete(appDirectory, true);
        // Deletes every matching staged folder, including any left by earlier runs.
        foreach (var staged in stagedDirectories)
        {
            Directory.Delete(staged, true);
        }
    }

    [Fact]
    public async Task DeferredUpdateIsConsumedOnceAndOnlyWhileNewer()
    {
        var appDirectory = Directory.CreateTempSubdirectory("mocha-app").FullName;

        // Saving then consuming returns the same manifest. A second consume gives null.
        await Updater.SaveDeferredUpdateAsync(Manifest(NewerVersion), appDirectory);
        Assert.Equal(Manifest(NewerVersion), await Updater.ConsumeDeferredUpdateAsync(appDirectory));
        Assert.Null(await Updater.ConsumeDeferredUpdateAsync(appDirectory));

        // A saved update that is not newer than the running build is not handed out.
        await Updater.SaveDeferredUpdateAsync(Manifest("0.1"), appDirectory);
        Assert.Null(await Updater.ConsumeDeferredUpdateAsync(appDirectory));

        await Updater.SaveDeferredUpdateAsync(Manifest(NewerVersion), appDirectory);
        // Clearing removes a saved update before it is consumed.
        Updater.ClearDeferredUpdate(appDirectory);
        Assert.Null(await Updater.ConsumeDeferredUpdateAsync(appDirectory));
        // A non-recursive Delete throws on a non-empty folder, so this also checks that nothing is
        // left inside it.
        Directory.Delete(appDirectory);
    }

    [Fact]
    public void PendingUpdateFailureIsReportedOnce()
    {
        var appDirectory = Directory.CreateTempSubdirectory("mocha-app").FullName;
        // The installer script writes this state file; its name hashes the application folder.
        var folderHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(appDirectory).TrimEnd('/').ToUpperInvariant())));
        // The state file lives under local application data, not in the temp staging folder.
        var statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MochaMessenger", "updates", folderHash + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        string? Report(string status, string targetVersion)
        {
            File.WriteAllText(statePath, $$"""{"TargetVersion":"{{targetVersion}}","Status":"{{status}}","Message":"Disk full.","RecordedAtUnixSeconds":1}""");
            return Updater.ConsumePendingUpdateFailureMessage(appDirectory);
        }

        // "failed" gives a fixed line, a blank line and the recorded message. Reading it removes
        // it, so the next call gives null.
        Assert.Equal($"The update to {NewerVersion} could not be applied.\r\n\r\nDisk full.", Report("failed", NewerVersion));
        Assert.Null(Updater.ConsumePendingUpdateFailureMessage(appDirectory));
        // "pending" gives a different text without the recorded message.
        Assert.Equal($"The update to {NewerVersion} did not complete, so Mocha Messenger started the existing build again.", Report("pending", NewerVersion));
        // A target equal to the running version reports nothing.
        Assert.Null(Report("failed", MochaBuildInfo.CurrentVersion.ToString()));
        // That state file is still deleted.
        Assert.False(File.Exists(statePath));
        Directory.Delete(appDirectory);
    }
}
