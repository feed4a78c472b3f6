/*
 * Reduces any status text to one of three canonical keys and derives from that key a display label
 * and an icon file path under the application's base directory. GetLabel and GetIconPath both go
 * through Normalize, so null, blank or unrecognised input always ends up as "allsystemsgo".
 * Options pairs the same three keys with their labels.
 */
using System.IO;

namespace Valvaren.Client.Windows;

internal static class MochaServiceStatusPresentation
{
    public static readonly IReadOnlyList<MochaServiceStatusOption> Options =
    [
        new MochaServiceStatusOption("allsystemsgo", "All systems go"),
        new MochaServiceStatusOption("maintenance", "Maintenance"),
        new MochaServiceStatusOption("minordifficulties", "Minor Difficulties")
    ];

    public static string Normalize(string? status)
    {
        // Only trimming and lowercasing are applied, so " Maintenance " matches but "minor
        // difficulties" with a space falls through to "allsystemsgo".
        return status?.Trim().ToLowerInvariant() switch
        {
            "maintenance" => "maintenance",
            "minordifficulties" => "minordifficulties",
            _ => "allsystemsgo"
        };
    }

    public static string GetLabel(string? status)
    {
        return Normalize(status) switch
        {
            "maintenance" => "Maintenance",
            "minordifficulties" => "Minor Difficulties",
            _ => "All systems go"
        };
    }

    public static string GetIconPath(string? status)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var fileName = Normalize(status) switch
        {
            "maintenance" => "icon_maintenance.gif",
            "minordifficulties" => "icon_minordifficulties.gif",
            _ => "icon_allsystemsgo.gif"
        };

        // The result is an absolute path whose existence is not checked here.
        return Path.Combine(baseDirectory, "Assets", "ServiceStatus", fileName);
    }
}

internal sealed record MochaServiceStatusOption(string Key, string Label);
