/*
 * Tests how MochaEmoticonCatalog installs, replaces, activates and reloads zip emoticon packs,
 * with its static hooks pointed at this test instance. The constructor sets AddInRootPath to a
 * fresh folder, makes LoadOptions hand out copies of _options and makes SaveOptions write back
 * only the active pack key while counting saves. It then reloads, so the catalog sees no installed
 * pack and no active key. BuildPack writes a manifest.json and an optional image into a zip. Its
 * name, extra manifest entries and image flag lead into the accepted and refused install paths.
 * Dispose removes the whole temp tree.
 */
using System.IO.Compression;
using System.Text;
using Valvaren.Client.Windows;

namespace Valvaren.Tests;

public sealed class EmoticonCatalogTests : IDisposable
{
    /// <summary>
    /// A new temp folder for each test instance holds the download sources and, under "installed",
    /// the catalog's add-in folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mocha-emoticons-").FullName;
    private readonly MochaClientOptions _options = new();
    /// <summary>
    /// Counts SaveOptions calls, so a test can check that activation saved exactly once.
    /// </summary>
    private int _saves;

    public EmoticonCatalogTests()
    {
        MochaEmoticonCatalog.AddInRootPath = Path.Combine(_root, "installed");
        // The catalog gets a clone, so _options changes only through SaveOptions or through the
        // test itself.
        MochaEmoticonCatalog.LoadOptions = () => _options.Clone();
        MochaEmoticonCatalog.SaveOptions = saved =>
        {
            _options.ActiveEmoticonPackSourceKey = saved.ActiveEmoticonPackSourceKey;
            _saves++;
        };
        // Runs after all three hooks are set, so the catalog's state reflects the new empty
        // folder.
        MochaEmoticonCatalog.ReloadExternalPacks();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string BuildPack(string path, string name, string manifestTail = "", bool withImage = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The manifest has two emoticons on the same image, the first with one alias. manifestTail
        // is inserted inside the emoticons array, so a caller adds an entry by starting it with a
        // comma.
        var manifest = $$"""{"id":"p","name":"{{name}}","author":"Ann","version":"1.0","emoticons":[{"name":"Smile","token":":)","image":"smile.png","aliases":[":-)"]},{"token":":-))","image":"smile.png"}{{manifestTail}}]}""";
        using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open(), Encoding.UTF8))
        {
            writer.Write(manifest);
        }

        // With withImage false the manifest still names smile.png, so the pack refers to an image
        // the zip lacks.
        if (withImage)
        {
            using var image = archive.CreateEntry("smile.png").Open();
            image.Write([1, 2, 3]);
        }

        return path;
    }

    [Fact]
    public void InstallsReinstallsAndActivatesAPack()
    {
        var source = BuildPack(Path.Combine(_root, "downloads", "Classic.mep"), "Classic");
        // Installing copies the source into the add-in folder under its own file name and returns
        // the manifest name. It does not activate the pack, so ByToken stays empty.
        Assert.Equal("Classic", MochaEmoticonCatalog.InstallPackFromSource(source));
        Assert.True(File.Exists(Path.Combine(MochaEmoticonCatalog.AddInRootPath, "Classic.mep")));
        Assert.Empty(MochaEmoticonCatalog.GetActiveState().ByToken);

        // A second source with the same file name replaces the first, so only "Classic 2" is
        // loaded.
        Assert.Equal("Classic 2", MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "v2", "Classic.mep"), "Classic 2")));
        Assert.Equal(["Classic 2"], MochaEmoticonCatalog.GetActiveState().LoadedPackNames);

        // Activating by the installed path returns the pack name, stores the key as "file:" plus
        // the file name and saves once.
        Assert.Equal("Classic 2", MochaEmoticonCatalog.SetActivePackFromSource(Path.Combine(MochaEmoticonCatalog.AddInRootPath, "Classic.mep")));
        Assert.Equal("file:Classic.mep", _options.ActiveEmoticonPackSourceKey);
        Assert.Equal(1, _saves);

        var state = MochaEmoticonCatalog.GetActiveState();
        // Aliases become tokens too, ordered by length: ":-))" (4), ":-)" (3), ":)" (2).
        Assert.Equal([":-))", ":-)", ":)"], state.TokensByLengthDescending);
        var smile = state.ByToken[":-)"];
        Assert.Equal("Smile", smile.Name);
        Assert.Equal([1, 2, 3], smile.ImageBytes);

        // Each reload takes the key from the options again.
        _options.ActiveEmoticonPackSourceKey = string.Empty;
        // A blank key in the options leaves nothing active after the reload.
        MochaEmoticonCatalog.ReloadExternalPacks();
        Assert.Empty(MochaEmoticonCatalog.GetActiveState().ByToken);
        // A path outside the add-in folder is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => MochaEmoticonCatalog.SetActivePackFromSource(Path.Combine(_root, "Other.mep")));

        // The Emoticons window downloads an official pack to "<guid>-<file name>".
        MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "temp", $"{Guid.NewGuid():N}-Official.mep"), "Official"));
        // The "<guid>-" prefix is dropped, so the pack lands as "Official.mep". Order() is needed
        // because GetFiles gives no fixed order.
        Assert.Equal(["Classic.mep", "Official.mep"], Directory.GetFiles(MochaEmoticonCatalog.AddInRootPath).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void RefusesBrokenPackagesWithoutTouchingTheInstalledPack()
    {
        // Every broken source below is also named Pack.mep, so any install that wrongly succeeded
        // would replace this good one.
        MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "a", "Pack.mep"), "Good"));

        var notZip = Path.Combine(_root, "b", "Pack.mep");
        Directory.CreateDirectory(Path.GetDirectoryName(notZip)!);
        File.WriteAllText(notZip, "not a zip");
        // A file that is not a zip is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MochaEmoticonCatalog.InstallPackFromSource(notZip));
        Assert.Throws<InvalidDataException>(() => MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "c", "Pack.mep"), "No image", withImage: false)));
        // An entry with an image but no token makes the whole pack invalid.
        Assert.Throws<InvalidDataException>(() => MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "d", "Pack.mep"), "No token", """,{"image":"smile.png"}""")));
        // A name of only whitespace is refused.
        Assert.Throws<InvalidDataException>(() => MochaEmoticonCatalog.InstallPackFromSource(BuildPack(Path.Combine(_root, "e", "Pack.mep"), " ")));

        // Reloading from disk proves that the installed Pack.mep is still the "Good" one.
        MochaEmoticonCatalog.ReloadExternalPacks();
        Assert.Equal(["Good"], MochaEmoticonCatalog.GetActiveState().LoadedPackNames);
    }

    [Fact]
    public void FindsPacksCopiedIntoTheFolderByHandAfterAReload()
    {
        Assert.Empty(MochaEmoticonCatalog.GetActiveState().LoadedPackNames);
        // Written straight into the add-in folder without going through InstallPackFromSource,
        // next to a junk file with the same extension.
        BuildPack(Path.Combine(MochaEmoticonCatalog.AddInRootPath, "Manual.mep"), "Manual");
        File.WriteAllText(Path.Combine(MochaEmoticonCatalog.AddInRootPath, "Broken.mep"), "junk");

        MochaEmoticonCatalog.ReloadExternalPacks();

        // The reload skips the unreadable Broken.mep instead of failing, and still loads the
        // readable pack.
        Assert.Equal(["Manual"], MochaEmoticonCatalog.GetActiveState().LoadedPackNames);
    }
}
