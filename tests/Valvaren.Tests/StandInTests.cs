using System.IO.Compression;
using System.Text.Json;
using Valvaren.Client.Windows;
using Valvaren.Protocol;
using Valvaren.StandIn;

namespace Valvaren.Tests;

/// <summary>
/// The stand-in's Passport paths as the client's classes reach them, with its folders given relative
/// to the current folder as the README's start from the repository root gives them.
/// </summary>
public sealed class StandInTests : IAsyncLifetime
{
    /// <summary>
    /// Web defaults match camelCase property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mocha-standin-").FullName;
    /// <summary>
    /// The null means this client sends no session token; the signed-in test builds a second client
    /// for that.
    /// </summary>
    private readonly MochaHttpsJsonClient _client = new(MochaClientCertificates.LoadEmbeddedRootCertificate(), null);
    private readonly MochaServiceStandIn _standIn;

    public StandInTests()
    {
        // If the temp folder sits on another root than the current folder, GetRelativePath returns
        // the absolute path unchanged.
        var relativeRoot = Path.GetRelativePath(Environment.CurrentDirectory, _root);
        _standIn = new(new MochaServiceStandInOptions(
            EmoticonsDirectory: Path.Combine(relativeRoot, "emoticons"), UpdatesDirectory: Path.Combine(relativeRoot, "updates")));
    }

    private Uri Passport(string path) => new($"https://localhost:{_standIn.PassportPort}{path}");

    public Task InitializeAsync() => _standIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _standIn.StopAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Relative_folders_serve_their_downloads_and_the_update_details()
    {
        var packPath = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "emoticons")).FullName, "Classic.mep");
        using (var archive = ZipFile.Open(packPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
        {
            writer.Write("""{"name":"Classic"}""");
        }

        var catalog = JsonSerializer.Deserialize<OfficialEmoticonPackCatalogResponse>(
            (await _client.GetAsync(Passport("/api/emoticons/messenger/packs"), CancellationToken.None)).Body, WebJsonOptions);
        var pack = Assert.Single(catalog!.Packs);
        // The download must match the file on disk byte for byte.
        Assert.Equal(File.ReadAllBytes(packPath), (await _client.GetBytesAsync(new Uri(pack.PackageUrl), CancellationToken.None)).BodyBytes);

        var updates = Directory.CreateDirectory(Path.Combine(_root, "updates", MochaBuildInfo.UpdateProduct, MochaBuildInfo.BuildChannel)).FullName;
        // Raising the major version makes the package newer than the build: a current 3.x gives
        // "4.0.0".
        var version = new Version(MochaBuildInfo.CurrentVersion.Major + 1, 0, 0).ToString();
        File.WriteAllBytes(Path.Combine(updates, $"{version}.zip"), [1, 2, 3]);
        // The snake_case keys in the sidecar JSON come back as Notes, Mandatory and EulaText on
        // the manifest.
        File.WriteAllText(Path.Combine(updates, $"{version}.json"), """{"notes":"# Faster","mandatory":true,"eula_text":"Terms"}""");
        var manifest = await new MochaAutoUpdater(_client).CheckForUpdateAsync(Passport("/").AbsoluteUri);
        Assert.Equal(("# Faster", true, "Terms"), (manifest!.Notes, manifest.Mandatory, manifest.EulaText));
        // The manifest's PackageUrl must serve the zip next to it, whose bytes are 1, 2, 3.
        Assert.Equal([1, 2, 3], (await _client.GetBytesAsync(new Uri(manifest.PackageUrl!), CancellationToken.None)).BodyBytes);
    }

    [Fact]
    public async Task Acknowledging_only_the_upcoming_eula_keeps_the_accepted_privacy_revision()
    {
        await _client.PostJsonAsync(Passport("/api/messenger/register"), new { username = "ann@example.test", password = "secret1", displayName = "Ann" });
        var login = JsonSerializer.Deserialize<PassportMessengerLoginResponse>(
            (await _client.PostJsonAsync(Passport("/api/messenger/login"), new { username = "ann@example.test", password = "secret1" })).Body, WebJsonOptions);
        // The session token from the login response authenticates this client's legal calls.
        var signedIn = new MochaHttpsJsonClient(MochaClientCertificates.LoadEmbeddedRootCertificate(), login!.SessionToken);
        async Task<MessengerLegalAcknowledgeResponse?> AcknowledgeAsync(string eulaRevision, string? privacyPolicyRevision)
            => JsonSerializer.Deserialize<MessengerLegalAcknowledgeResponse>(
                (await signedIn.PostJsonAsync(Passport("/api/messenger/legal/acknowledge"), new { eulaRevision, privacyPolicyRevision })).Body, WebJsonOptions);

        await AcknowledgeAsync("eula-1", "privacy-1");
        // The null privacy revision here must leave "privacy-1" from the first call in place while
        // the EULA moves to "eula-2".
        var acknowledged = await AcknowledgeAsync("eula-2", null);
        Assert.Equal(("eula-2", "privacy-1"), (acknowledged!.AcceptedEulaRevision, acknowledged.AcceptedPrivacyPolicyRevision));
    }
}
