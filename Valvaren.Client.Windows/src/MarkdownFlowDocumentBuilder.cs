/*
 * Turns a Markdown string into a WPF FlowDocument in one pass over its lines. Build sorts each
 * trimmed line into blank, heading, bullet or text, and tracks the open List and Paragraph so that
 * bullets gather into one list and text lines into one paragraph. CreateParagraph and AddInlines
 * then split each block's text into plain Runs and Bold or Italic spans found by one regex.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace Valvaren.Client.Windows;

/// <summary>
/// Renders the plain Markdown of release notes and legal summaries: "#" headings, "-", "*" or "+"
/// bullet lists, paragraphs split by blank lines, and **bold** / *italic* emphasis. Anything else
/// shows as text.
/// </summary>
internal static class MarkdownFlowDocumentBuilder
{
    /// <summary>
    /// At each position the alternatives are tried left to right, so "**x**" is taken as bold
    /// before the single-star italic can match it. The lazy groups stop at the first closing
    /// marker, and unclosed markers stay as literal text.
    /// </summary>
    private static readonly Regex EmphasisPattern = new(@"\*\*(.+?)\*\*|__(.+?)__|\*(.+?)\*", RegexOptions.Compiled);

    public static FlowDocument Build(string markdown)
    {
        var document = new FlowDocument { PagePadding = new Thickness(6) };
        List? list = null;
        Paragraph? paragraph = null;
        // Null input gives an empty document, and CRLF is reduced to LF so that no "\r" is left on
        // a line.
        foreach (var rawLine in (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            // Counts the leading '#' characters, so "### Notes" gives 3.
            var headingLevel = line.TakeWhile(character => character == '#').Count();
            if (line.Length == 0)
            {
                // A blank line closes both the open list and the open paragraph, so the next text
                // starts a new block.
                list = null;
                paragraph = null;
            }
            else if (headingLevel is > 0 and <= 6 && line.Length > headingLevel && line[headingLevel] == ' ')
            {
                // A heading needs one to six '#' characters followed by a space, so "#tag" and
                // "#######" fall through to text.
                list = null;
                paragraph = null;
                var heading = CreateParagraph(line[headingLevel..].Trim());
                heading.FontWeight = FontWeights.Bold;
                // Level 1 gives 18, level 2 gives 16, and levels 3 to 6 all give 14.
                heading.FontSize = headingLevel switch { 1 => 18, 2 => 16, _ => 14 };
                heading.Margin = new Thickness(0, 6, 0, 4);
                document.Blocks.Add(heading);
            }
            else if (line.Length > 2 && line[0] is '-' or '*' or '+' && line[1] == ' ')
            {
                paragraph = null;
                // Consecutive bullets share one List; any other kind of line resets list, so a
                // later bullet starts a new one.
                if (list is null)
                {
                    list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 8) };
                    document.Blocks.Add(list);
                }

                var item = CreateParagraph(line[2..].Trim());
                item.Margin = new Thickness(0);
                list.ListItems.Add(new ListItem(item));
            }
            else if (paragraph is null)
            {
                // Consecutive text lines join into one paragraph, as Markdown reads them.
                list = null;
                paragraph = CreateParagraph(line);
                document.Blocks.Add(paragraph);
            }
            else
            {
                // Trimming removed the line ends, so a single space Run joins each continuation
                // line to the text before it.
                paragraph.Inlines.Add(new Run(" "));
                AddInlines(paragraph, line);
            }
        }

        return document;
    }

    private static Paragraph CreateParagraph(string text)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
        AddInlines(paragraph, text);
        return paragraph;
    }

    private static void AddInlines(Paragraph paragraph, string text)
    {
        var position = 0;
        foreach (Match match in EmphasisPattern.Matches(text))
        {
            if (match.Index > position)
            {
                // Plain text between two emphasis matches is added as an unformatted Run.
                paragraph.Inlines.Add(new Run(text[position..match.Index]));
            }

            paragraph.Inlines.Add(match.Groups[3].Success
                ? new Italic(new Run(match.Groups[3].Value))
                : new Bold(new Run(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)));
            position = match.Index + match.Length;
        }

        if (position < text.Length)
        {
            paragraph.Inlines.Add(new Run(text[position..]));
        }
    }
}
