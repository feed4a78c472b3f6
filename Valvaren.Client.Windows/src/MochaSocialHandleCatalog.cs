/*
 * Builds published social-handle entries from the client options, and cleans up entry lists from
 * other sources, giving each entry an http or https profile URL. BuildPublishedHandles walks the
 * fixed Providers list and reads each handle through GetHandle. Normalize drops invalid or
 * duplicate entries from any list. Both rely on BuildProfileUrl, and an entry that ends up with no
 * URL is dropped. Provider keys are compared only after NormalizeProviderKey removes spaces and
 * lowercases them.
 */
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

internal static class MochaSocialHandleCatalog
{
    public static readonly IReadOnlyList<MochaSocialProviderDefinition> Providers =
    [
        new("youtube", "YouTube", "YouTube handle"),
        new("discord", "Discord", "Discord username or ID"),
        new("instagram", "Instagram", "Instagram username"),
        new("tiktok", "TikTok", "TikTok username"),
        new("playstation", "PlayStation", "PlayStation Online ID"),
        new("xboxlive", "Xbox Live", "Xbox gamertag")
    ];

    /// <summary>
    /// Output keeps the order of Providers. A handle that reduces to nothing, such as "@" or "/",
    /// yields no URL and is skipped.
    /// </summary>
    public static IReadOnlyList<SocialHandleEntry> BuildPublishedHandles(MochaClientOptions options)
    {
        var handles = new List<SocialHandleEntry>();

        foreach (var provider in Providers)
        {
            var handle = GetHandle(options, provider.ProviderKey);

            if (string.IsNullOrWhiteSpace(handle))
            {
                continue;
            }

            var profileUrl = BuildProfileUrl(provider.ProviderKey, handle);

            if (string.IsNullOrWhiteSpace(profileUrl))
            {
                continue;
            }

            // The stored handle is only trimmed and keeps any leading "@"; the stripped form is
            // used only inside the URL.
            handles.Add(new SocialHandleEntry(provider.ProviderKey, provider.DisplayName, handle.Trim(), profileUrl));
        }

        return handles;
    }

    public static IReadOnlyList<SocialHandleEntry> Normalize(IEnumerable<SocialHandleEntry>? handles)
    {
        var normalized = new List<SocialHandleEntry>();

        // A null sequence gives an empty list rather than an exception.
        foreach (var handle in handles ?? [])
        {
            if (handle is null
                || string.IsNullOrWhiteSpace(handle.ProviderKey)
                || string.IsNullOrWhiteSpace(handle.Handle))
            {
                continue;
            }

            var providerKey = NormalizeProviderKey(handle.ProviderKey);

            // The first entry for each normalised key wins, so "Xbox Live" followed by "xboxlive"
            // keeps only the first.
            if (string.IsNullOrWhiteSpace(providerKey) || normalized.Any(existing =>
                    string.Equals(existing.ProviderKey, providerKey, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var providerDisplayName = string.IsNullOrWhiteSpace(handle.ProviderDisplayName)
                ? GetProviderDisplayName(providerKey)
                : handle.ProviderDisplayName.Trim();
            var normalizedHandle = handle.Handle.Trim();
            // Passing the incoming ProfileUrl lets a valid absolute http(s) URL win over one
            // rebuilt from the handle.
            var profileUrl = BuildProfileUrl(providerKey, normalizedHandle, handle.ProfileUrl);

            if (string.IsNullOrWhiteSpace(profileUrl))
            {
                continue;
            }

            normalized.Add(new SocialHandleEntry(
                providerKey,
                providerDisplayName,
                normalizedHandle,
                profileUrl));
        }

        return normalized;
    }

    public static string GetProviderDisplayName(string providerKey)
    {
        // An unknown key falls back to itself, trimmed but with its spaces and case kept.
        return Providers.FirstOrDefault(provider => string.Equals(
                provider.ProviderKey,
                NormalizeProviderKey(providerKey),
                StringComparison.OrdinalIgnoreCase))?.DisplayName
            ?? providerKey.Trim();
    }

    public static string GetHandle(MochaClientOptions options, string providerKey)
    {
        // An unknown key gives an empty string, which BuildPublishedHandles treats as no handle.
        return NormalizeProviderKey(providerKey) switch
        {
            "youtube" => options.YouTubeHandle,
            "discord" => options.DiscordHandle,
            "instagram" => options.InstagramHandle,
            "tiktok" => options.TikTokHandle,
            "playstation" => options.PlayStationHandle,
            "xboxlive" => options.XboxLiveHandle,
            _ => string.Empty
        };
    }

    private static string BuildProfileUrl(string providerKey, string handle, string? existingUrl = null)
    {
        // Precedence: the explicit URL, then a handle that is itself a URL, then the provider
        // template.
        if (TryNormalizeAbsoluteUrl(existingUrl, out var normalizedExistingUrl))
        {
            return normalizedExistingUrl;
        }

        if (TryNormalizeAbsoluteUrl(handle, out var normalizedHandleUrl))
        {
            return normalizedHandleUrl;
        }

        var normalizedHandle = NormalizeHandleForUrl(handle);

        if (string.IsNullOrWhiteSpace(normalizedHandle))
        {
            return string.Empty;
        }

        return NormalizeProviderKey(providerKey) switch
        {
            "youtube" => $"https://www.youtube.com/@{Uri.EscapeDataString(normalizedHandle)}",
            "discord" => $"https://discord.com/users/{Uri.EscapeDataString(normalizedHandle)}",
            "instagram" => $"https://www.instagram.com/{Uri.EscapeDataString(normalizedHandle)}/",
            "tiktok" => $"https://www.tiktok.com/@{Uri.EscapeDataString(normalizedHandle)}",
            "playstation" => $"https://my.playstation.com/profile/{Uri.EscapeDataString(normalizedHandle)}",
            "xboxlive" => $"https://www.xbox.com/en-US/play/user/{Uri.EscapeDataString(normalizedHandle)}",
            _ => string.Empty
        };
    }

    private static bool TryNormalizeAbsoluteUrl(string? candidate, out string normalizedUrl)
    {
        normalizedUrl = string.Empty;

        // Plain names fail absolute parsing. Absolute URIs with other schemes, such as mailto or
        // file, are rejected below.
        if (string.IsNullOrWhiteSpace(candidate) || !Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // AbsoluteUri returns the parsed, escaped form rather than the caller's text.
        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    private static string NormalizeHandleForUrl(string handle)
    {
        var normalized = handle.Trim();

        // Every leading "@" is removed, so "@@name" becomes "name".
        while (normalized.StartsWith("@", StringComparison.Ordinal))
        {
            normalized = normalized[1..];
        }

        // Whitespace left after the "@" characters is trimmed, then slashes are trimmed from both
        // ends.
        return normalized.Trim().Trim('/');
    }

    private static string NormalizeProviderKey(string? providerKey)
    {
        // Example: " Xbox Live " becomes "xboxlive".
        return string.IsNullOrWhiteSpace(providerKey)
            ? string.Empty
            : providerKey.Trim().Replace(" ", string.Empty).ToLowerInvariant();
    }
}

internal sealed record MochaSocialProviderDefinition(string ProviderKey, string DisplayName, string InputLabel);
