/*
 * Derives WPF text values and System.Drawing font and colour from the record's plain values. The
 * font family, brush and Drawing objects are built anew on each read or call.
 */
using System.Windows;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

public sealed partial record MochaMessageStyle
{
    public FontFamily WpfFontFamily => new(FontFamilyName);

    public FontWeight WpfFontWeight => Bold ? FontWeights.Bold : FontWeights.Normal;

    public FontStyle WpfFontStyle => Italic ? FontStyles.Italic : FontStyles.Normal;

    public TextDecorationCollection? WpfTextDecorations => Underline ? TextDecorations.Underline : null;

    public Brush ForegroundBrush => MochaMessageFormatting.ParseBrush(ColorHex);

    public System.Drawing.Font ToDrawingFont()
    {
        // FontStyle.Regular is zero, so OR-ing the three picks keeps only the flags that are set.
        // For example, bold and underline give Bold | Underline.
        var style = (Bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular)
                    | (Italic ? System.Drawing.FontStyle.Italic : System.Drawing.FontStyle.Regular)
                    | (Underline ? System.Drawing.FontStyle.Underline : System.Drawing.FontStyle.Regular);
        // The size is passed in points, the unit System.Drawing.Font uses by default, rather than
        // the DIP value WPF uses.
        return new System.Drawing.Font(FontFamilyName, (float)FontSizePoints, style);
    }

    public System.Drawing.Color ToDrawingColor()
    {
        try
        {
            return System.Drawing.ColorTranslator.FromHtml(MochaMessageFormatting.NormalizeColorHex(ColorHex));
        }
        catch
        {
            // Non-hex text passes NormalizeColorHex; ParseBrush falls back to black the same way.
            return System.Drawing.Color.Black;
        }
    }
}
