using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Valvaren.Client.Windows;
using Valvaren.Protocol;
using Valvaren.StandIn;

namespace Valvaren.Tests;

/// <summary>
/// Emoticon packs and update packages come from the stand-in's folders, read through the client's classes.
/// </summary>
public sealed class MochaStandInPackageTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("mocha-packages-").FullName;
    private readonly MochaHttpsJsonClient _client = new(MochaClientCertificates.LoadEmbeddedRootCertificate(), null);
    private readonly MochaServiceStandIn _standIn;

    public MochaStandInPackageTests()
        => _standIn = new(new MochaServiceStandInOptions(EmoticonsDirectory: Path.Combine(_root, "emoticons"), UpdatesDirectory: Path.Combine(_root, "updates")));

    private string Passport => $"https://localhost:{_standIn.PassportPort}";

    public Task InitializeAsync() => _standIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _standIn.StopAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task The_emoticon_catalog_lists_the_packs_of_the_folder_and_serves_them()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "emoticons")).FullName;
        var packPath = Path.Combine(folder, "Classic.mep");
        using (var archive = ZipFile.Open(packPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
        {
            writer.Write("""{"id":"classic","name":"Classic","author":"Ann","version":"1.2","description":"Smiles","emoticons":[{"token":":)","image":"s.png"}]}""");
        }

        File.WriteAllText(Path.Combine(folder, "Broken.mep"), "not a zip");

        var response = await _client.GetAsync(new Uri($"{Passport}/api/emoticons/messenger/packs"), CancellationToken.None);
        var catalog = JsonSerializer.Deserialize<OfficialEmoticonPackCatalogResponse>(response.Body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var pack = Assert.Single(catalog!.Packs);
        Assert.Equal(
            new OfficialEmoticonPackSummary("classic", "Classic", "Ann", "1.2", "Classic.mep", $"{Passport}/api/emoticons/messenger/packs/Classic.mep", new FileInfo(packPath).Length, "Smiles"),
            pack);
        Assert.Equal(File.ReadAllBytes(packPath), (await _client.GetBytesAsync(new Uri(pack.PackageUrl), CancellationToken.None)).BodyBytes);
    }

    [Fact]
    public async Task The_update_manifest_names_the_highest_package_of_the_channel()
    {
        var updater = new MochaAutoUpdater(_client);
        Assert.Null(await updater.CheckForUpdateAsync(Passport));

        var folder = Directory.CreateDirectory(Path.Combine(_root, "updates", MochaBuildInfo.UpdateProduct, MochaBuildInfo.BuildChannel)).FullName;
        var newer = new Version(MochaBuildInfo.CurrentVersion.Major + 1, 0, 1).ToString();
        File.WriteAllBytes(Path.Combine(folder, "0.5.zip"), [1]);
        File.WriteAllBytes(Path.Combine(folder, "notes.zip"), [2]);
        File.WriteAllBytes(Path.Combine(folder, $"{newer}.zip"), [3, 4, 5]);

        var manifest = await updater.CheckForUpdateAsync(Passport);
        Assert.Equal((newer, $"{newer}.zip", Convert.ToHexStringLower(SHA256.HashData([3, 4, 5])), 3L), (manifest!.Version, manifest.PackageFileName, manifest.PackageSha256, manifest.PackageSizeBytes));
        Assert.Equal([3, 4, 5], (await _client.GetBytesAsync(new Uri(manifest.PackageUrl!), CancellationToken.None)).BodyBytes);
    }
}
