using System.IO.Compression;
using System.Text.Json;
using Valvaren.Client.Windows;
using Valvaren.Protocol;
using Valvaren.StandIn;

namespace Valvaren.Tests;

/// <summary>
/// Emoticon packs come from the stand-in's folder, read through the client's classes.
/// </summary>
public sealed class MochaStandInPackageTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("mocha-packages-").FullName;
    private readonly MochaHttpsJsonClient _client = new(MochaClientCertificates.LoadEmbeddedRootCertificate(), null);
    private readonly MochaServiceStandIn _standIn;

    public MochaStandInPackageTests()
        => _standIn = new(new MochaServiceStandInOptions(EmoticonsDirectory: Path.Combine(_root, "emoticons")));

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
}
