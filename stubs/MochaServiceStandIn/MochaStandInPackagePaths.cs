// The stand-in's Passport paths for emoticon packs and update packages, read from the folders given
// on its command line: --emoticons holds the .mep packs, --updates holds <product>/<channel>/<version>.zip
// and, optionally, <version>.json beside it with the manifest's notes, mandatory, legal_notice, eula_text
// and privacy_policy_text. Without a folder there are none.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Valvaren.Protocol;

namespace Valvaren.StandIn;

internal static class MochaStandInPackagePaths
{
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);

    public static void Map(WebApplication passport, string? emoticonsDirectory, string? updatesDirectory)
    {
        passport.MapGet("/api/emoticons/messenger/packs", (HttpRequest request) =>
            Results.Ok(new OfficialEmoticonPackCatalogResponse(true, ReadPacks(request, emoticonsDirectory), string.Empty, string.Empty)));
        passport.MapGet("/api/emoticons/messenger/packs/{fileName}", (string fileName) => Download(emoticonsDirectory, fileName));
        passport.MapGet("/api/updates/{product}/{channel}/manifest", (HttpRequest request, string product, string channel) =>
        {
            var package = Under(updatesDirectory, product, channel) is { } folder && Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.zip")
                    .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path), out var version) ? version : null))
                    .Where(candidate => candidate.Version is not null)
                    .OrderByDescending(candidate => candidate.Version)
                    .FirstOrDefault()
                : default;
            if (package.Path is null)
            {
                return Results.NotFound(new UpdateManifestResponse(
                    false, product, channel, null, null, null, null, null, null, null, false, null, null, null, "UPDATE_NOT_FOUND"));
            }

            var fileName = Path.GetFileName(package.Path);
            var detailsPath = Path.ChangeExtension(package.Path, ".json");
            var details = File.Exists(detailsPath) ? JsonSerializer.Deserialize<UpdateManifestResponse>(File.ReadAllText(detailsPath)) : null;
            using var stream = File.OpenRead(package.Path);
            return Results.Ok(new UpdateManifestResponse(
                true,
                product,
                channel,
                package.Version!.ToString(),
                DownloadUrl(request, $"/api/updates/{Uri.EscapeDataString(product)}/{Uri.EscapeDataString(channel)}/package/{Uri.EscapeDataString(fileName)}"),
                fileName,
                Convert.ToHexStringLower(SHA256.HashData(stream)),
                stream.Length,
                new DateTimeOffset(File.GetLastWriteTimeUtc(package.Path)).ToUnixTimeSeconds(),
                details?.Notes,
                details?.Mandatory ?? false,
                details?.LegalNotice,
                details?.EulaText,
                details?.PrivacyPolicyText,
                null));
        });
        passport.MapGet("/api/updates/{product}/{channel}/package/{fileName}", (string product, string channel, string fileName)
            => Download(Under(updatesDirectory, product, channel), fileName));
    }

    /// <summary>
    /// The packs whose manifest.json names them (the client's MochaEmoticonPackFile, plus an
    /// optional description); a file that is no pack is left out.
    /// </summary>
    private static List<OfficialEmoticonPackSummary> ReadPacks(HttpRequest request, string? directory)
    {
        var packs = new List<OfficialEmoticonPackSummary>();
        if (directory is null || !Directory.Exists(directory))
        {
            return packs;
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*.mep").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                using var manifestStream = archive.GetEntry("manifest.json")?.Open() ?? throw new InvalidDataException();
                var manifest = JsonSerializer.Deserialize<MochaStandInPackManifest>(manifestStream, ManifestJsonOptions);
                if (string.IsNullOrWhiteSpace(manifest?.Name))
                {
                    continue;
                }

                var fileName = Path.GetFileName(path);
                packs.Add(new OfficialEmoticonPackSummary(
                    string.IsNullOrWhiteSpace(manifest.Id) ? Path.GetFileNameWithoutExtension(path) : manifest.Id,
                    manifest.Name,
                    manifest.Author ?? string.Empty,
                    manifest.Version ?? string.Empty,
                    fileName,
                    DownloadUrl(request, $"/api/emoticons/messenger/packs/{Uri.EscapeDataString(fileName)}"),
                    new FileInfo(path).Length,
                    manifest.Description!));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
            {
            }
        }

        return packs;
    }

    private static IResult Download(string? directory, string fileName)
        => Under(directory, fileName) is { } path && File.Exists(path)
            ? Results.File(path, "application/octet-stream")
            : Results.NotFound();

    /// <summary>
    /// The path below the folder, or null without a folder or when a name is not a plain file name.
    /// </summary>
    private static string? Under(string? directory, params string[] names)
        => directory is not null && names.All(name => name == Path.GetFileName(name) && name is not ("." or ".."))
            ? Path.Combine([directory, .. names])
            : null;

    private static string DownloadUrl(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}{path}";
}

internal sealed record MochaStandInPackManifest(string? Id, string? Name, string? Author, string? Version, string? Description);
