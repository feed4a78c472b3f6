/*
 * Reads build identity from the entry assembly's AssemblyMetadata attributes, falling back to its
 * assembly version, and derives the version, channel and update product that the client shows or
 * reports. The metadata map is built once, and every property recomputes from it on each access.
 */
using System.Reflection;

namespace Valvaren.Client.Windows;

internal static class MochaBuildInfo
{
    private static readonly Assembly EntryAssembly = Assembly.GetEntryAssembly() ?? typeof(MochaBuildInfo).Assembly;

    /// <summary>
    /// Keys compare ignoring case. With duplicate keys the last attribute wins, and a null value
    /// becomes empty, which GetMetadata then treats as missing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Metadata = EntryAssembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .GroupBy(attribute => attribute.Key, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(
            group => group.Key,
            group => group.Last().Value ?? string.Empty,
            StringComparer.OrdinalIgnoreCase);

    public static string VersionDisplay
        => GetMetadata("MochaVersionDisplay", GetFallbackVersionDisplay());

    public static Version CurrentVersion
        => ParseVersion(VersionDisplay);

    public static string BuildChannel
    {
        get
        {
            var channel = GetMetadata("MochaBuildChannel", "release").Trim().ToLowerInvariant();
            // Any other value falls back to release, so " dev " becomes dev but "beta" becomes
            // release.
            return channel is "dev" or "release" ? channel : "release";
        }
    }

    public static bool IsDevelopmentChannel
        => string.Equals(BuildChannel, "dev", StringComparison.OrdinalIgnoreCase);

    public static string UpdateProduct
        => GetMetadata("MochaUpdateProduct", "client-windows");

    public static string DisplayVersionWithChannel
        => IsDevelopmentChannel
            ? $"DEV {VersionDisplay}"
            : VersionDisplay;

    public static string ChannelDisplayName
        => IsDevelopmentChannel ? "DEV" : "RELEASE";

    private static string GetMetadata(string key, string fallback)
        => Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    private static string GetFallbackVersionDisplay()
    {
        var version = EntryAssembly.GetName().Version ?? new Version(1, 0, 0);
        // An unset Minor or Build (-1) becomes 0 and Build is padded to four digits, so version
        // 2.5 gives "2.5.0000".
        return $"{version.Major}.{Math.Max(version.Minor, 0)}.{Math.Max(version.Build, 0):0000}";
    }

    private static Version ParseVersion(string versionText)
        => Version.TryParse(versionText, out var parsed) ? parsed : new Version(1, 0, 0);
}
