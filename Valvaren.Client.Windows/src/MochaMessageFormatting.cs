/*
 * Builds the message-text style from client options, applies it to a WPF TextBox, and converts it
 * to and from a comma-separated description and a System.Drawing font and color. FromOptions takes
 * each setting from its explicit option when set, else from the older description string parsed by
 * TryParseDescription, else from MochaMessageStyle.Default. ToDescription writes the same "family,
 * size pt, flags" layout that TryParseDescription reads back, but without the color. Every color
 * that enters a style passes through NormalizeColorHex, and ParseBrush normalizes its input the
 * same way before converting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

internal static class MochaMessageFormatting
{
    public static MochaMessageStyle FromOptions(MochaClientOptions options)
    {
        // Null when the description is blank, so every use below falls through to the default with
        // ?. and ??.
        var legacy = TryParseDescription(options.MessageFontDescription);
        var fontFamily = string.IsNullOrWhiteSpace(options.MessageFontFamily)
            ? legacy?.FontFamilyName ?? MochaMessageStyle.Default.FontFamilyName
            : options.MessageFontFamily.Trim();
        // A size of zero or less counts as unset; a legacy size is used only then.
        var fontSizePoints = options.MessageFontSizePoints > 0
            ? options.MessageFontSizePoints
            : legacy?.FontSizePoints ?? MochaMessageStyle.Default.FontSizePoints;

        // The size is clamped to 6–72, so a stored 100 becomes 72 and a legacy 4 becomes 6. The
        // style flags are ORed, so the legacy description can turn a flag on but never off.
        return new MochaMessageStyle(
            fontFamily,
            Math.Clamp(fontSizePoints, 6, 72),
            options.MessageFontBold || (legacy?.Bold ?? false),
            options.MessageFontItalic || (legacy?.Italic ?? false),
            options.MessageFontUnderline || (legacy?.Underline ?? false),
            NormalizeColorHex(options.MessageTextColor));
    }

    public static void ApplyToTextBox(TextBox textBox, MochaMessageStyle style)
    {
        textBox.FontFamily = style.WpfFontFamily;
        textBox.FontSize = style.FontSizeDip;
        textBox.FontWeight = style.WpfFontWeight;
        textBox.FontStyle = style.WpfFontStyle;
        textBox.TextDecorations = style.WpfTextDecorations;
        textBox.Foreground = style.ForegroundBrush;
    }

    /// <summary>
    /// The size uses the "0.#" format, so 11 becomes "11 pt" and 10.5 becomes "10.5 pt", giving for
    /// example "Segoe UI, 10.5 pt, Bold, Underline".
    /// </summary>
    public static string ToDescription(MochaMessageStyle style)
    {
        var parts = new List<string>
        {
            $"{style.WpfFontFamily.Source}, {style.FontSizePoints:0.#} pt"
        };

        if (style.Bold)
        {
            parts.Add("Bold");
        }

        if (style.Italic)
        {
            parts.Add("Italic");
        }

        if (style.Underline)
        {
            parts.Add("Underline");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The size is rounded to one decimal. The color is rebuilt from R, G and B only, so any alpha
    /// value is dropped.
    /// </summary>
    public static MochaMessageStyle FromDialogResult(System.Drawing.Font font, System.Drawing.Color color)
    {
        return new MochaMessageStyle(
            font.FontFamily.Name,
            Math.Round(font.SizeInPoints, 1),
            font.Bold,
            font.Italic,
            font.Underline,
            NormalizeColorHex($"#{color.R:X2}{color.G:X2}{color.B:X2}"));
    }

    /// <summary>
    /// The returned brush is frozen when possible. If conversion throws for any reason, the method
    /// returns black instead of letting the exception escape.
    /// </summary>
    public static Brush ParseBrush(string colorHex)
    {
        try
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(NormalizeColorHex(colorHex))!;
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }
        catch
        {
            return Brushes.Black;
        }
    }

    /// <summary>
    /// Blank input gives the default color, and a missing '#' is added. A three-digit shorthand is
    /// doubled per channel, so "abc" becomes "#aabbcc" and then "#AABBCC". Any other length than
    /// seven characters falls back to the default. Only the length is checked here; ParseBrush's
    /// catch deals with characters that are not hex.
    /// </summary>
    public static string NormalizeColorHex(string? colorHex)
    {
        var value = string.IsNullOrWhiteSpace(colorHex)
            ? MochaMessageStyle.Default.ColorHex
            : colorHex.Trim();

        if (!value.StartsWith("#", StringComparison.Ordinal))
        {
            value = "#" + value;
        }

        if (value.Length == 4)
        {
            value = $"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}";
        }

        if (value.Length != 7)
        {
            return MochaMessageStyle.Default.ColorHex;
        }

        return value.ToUpperInvariant();
    }

    /// <summary>
    /// The first comma-separated part is always taken as the family name. Later parts are matched
    /// case-insensitively, and unknown parts are ignored. The color is always the default, because
    /// descriptions do not carry one.
    /// </summary>
    private static MochaMessageStyle? TryParseDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        var parts = description.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        var fontFamilyName = parts[0];
        var fontSizePoints = MochaMessageStyle.Default.FontSizePoints;
        var bold = false;
        var italic = false;
        var underline = false;

        foreach (var part in parts.Skip(1))
        {
            if (part.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                // Removes the "pt" suffix, so "11 pt" gives "11". If the number cannot be parsed
                // with the invariant culture, the default size stays in place.
                var numericPart = part[..^2].Trim();
                if (double.TryParse(numericPart, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedSize))
                {
                    fontSizePoints = parsedSize;
                }
            }
            else if (part.Equals("Bold", StringComparison.OrdinalIgnoreCase))
            {
                bold = true;
            }
            else if (part.Equals("Italic", StringComparison.OrdinalIgnoreCase))
            {
                italic = true;
            }
            else if (part.Equals("Underline", StringComparison.OrdinalIgnoreCase))
            {
                underline = true;
            }
        }

        return new MochaMessageStyle(
            fontFamilyName,
            fontSizePoints,
            bold,
            italic,
            underline,
            MochaMessageStyle.Default.ColorHex);
    }
}
