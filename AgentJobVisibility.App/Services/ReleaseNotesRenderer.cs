/*
 * Turns release-notes text into a vertical stack of WPF text blocks, reading it line by line.
 * Blank lines, headings and bullets each close the current paragraph. Plain lines are buffered and
 * joined with spaces into one wrapped block. All text passes through `Plain`, which drops bold and
 * code markers but keeps their contents.
 */
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Renders release notes text. It is deliberately not a Markdown layout engine:
/// it handles headings, bullets and paragraphs only.
/// </summary>
public static class ReleaseNotesRenderer
{
    /// <summary>
    /// One to six hashes plus whitespace at column 0: "#Title" has no space and stays paragraph
    /// text.
    /// </summary>
    private static readonly Regex Heading = new(@"^#{1,6}\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Unlike headings, bullets may be indented. "**bold**" is not a bullet because the first star
    /// is followed by a star, not whitespace.
    /// </summary>
    private static readonly Regex Bullet = new(@"^\s*[-*]\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures bold text, group 2 code text. Lazy matching turns "**a** and **b**" into "a
    /// and b". A lone "**" is left as is.
    /// </summary>
    private static readonly Regex Emphasis = new(@"\*\*(.+?)\*\*|`(.+?)`", RegexOptions.Compiled);

    public static UIElement Render(string markdown)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var paragraph = new List<string>();

        /// <summary>Emits a Markdown paragraph as wrapped text and resets the buffer.</summary>
        void FlushParagraph()
        {
            if (paragraph.Count == 0)
                return;

            panel.Children.Add(new TextBlock
            {
                Text = Plain(string.Join(" ", paragraph)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            paragraph.Clear();
        }

        // CRLF is normalised first, so splitting on '\n' leaves no stray '\r'.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            if (Heading.Match(line) is { Success: true } heading)
            {
                FlushParagraph();
                panel.Children.Add(new TextBlock
                {
                    Text = Plain(heading.Groups[1].Value),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 10, 0, 6)
                });
                continue;
            }

            if (Bullet.Match(line) is { Success: true } item)
            {
                FlushParagraph();
                var row = new Grid { Margin = new Thickness(8, 1, 0, 3) };
                // An auto column for the mark and a star column for the text keep wrapped lines
                // indented past the bullet.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var mark = new TextBlock { Text = "•", Margin = new Thickness(0, 0, 8, 0) };
                var text = new TextBlock { Text = Plain(item.Groups[1].Value), TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(text, 1);
                row.Children.Add(mark);
                row.Children.Add(text);
                panel.Children.Add(row);
                continue;
            }

            // Leading indentation is trimmed so joined lines read as one sentence.
            paragraph.Add(line.Trim());
        }

        // Emits a final paragraph that has no trailing blank line.
        FlushParagraph();
        return panel;
    }

    /// <summary>Removes Markdown emphasis delimiters without altering the wording.</summary>
    private static string Plain(string text) =>
        Emphasis.Replace(text, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
}
