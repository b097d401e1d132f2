/*
 * Turns spreadsheets, slide decks and per-page PDF text into Markdown strings. Each public entry
 * point walks its source in order, appends to a StringBuilder, and finishes by trimming trailing
 * whitespace and adding a single newline. Inline escapes Markdown emphasis and code characters for
 * all three paths, and Cell adds table escaping on top of it. The BulletStart regex is used twice:
 * to split PDF text into paragraphs and to turn bulleted paragraphs into list items.
 */
using System.Text;
using System.Text.RegularExpressions;
using Syncfusion.Presentation;
using Syncfusion.XlsIO;

namespace Wheel.Conversion;

/// <summary>Renders documents as Markdown.</summary>
public static partial class Markdown
{
    public static string FromWorkbook(IWorkbook workbook)
    {
        StringBuilder output = new();
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            IRange range = sheet.UsedRange;
            // Skips a sheet with no used range or an inverted one, where Enumerable.Range would
            // get a negative count and throw.
            if (range is null || range.LastRow < range.Row || range.LastColumn < range.Column) continue;
            int firstRow = range.Row;
            int lastRow = range.LastRow;
            int firstColumn = range.Column;
            int lastColumn = range.LastColumn;
            // Counts every worksheet, including ones skipped later, so a workbook with one filled
            // sheet and one empty sheet still gets a heading.
            if (workbook.Worksheets.Count > 1) output.AppendLine($"## {sheet.Name}").AppendLine();

            List<string[]> rows = [];
            for (int row = firstRow; row <= lastRow; row++)
                rows.Add(Enumerable.Range(firstColumn, lastColumn - firstColumn + 1)
                    .Select(column => Cell(sheet.Range[row, column].DisplayText)).ToArray());
            // Drops rows whose cells are all empty, so rows[0] is the first row with text, and it
            // becomes the table header.
            rows = rows.Where(row => row.Any(cell => cell.Length > 0)).ToList();
            if (rows.Count == 0) continue;

            output.AppendLine("| " + string.Join(" | ", rows[0]) + " |");
            // Adds one " --- |" per column, so three columns give "| --- | --- | --- |".
            output.AppendLine("|" + string.Concat(rows[0].Select(_ => " --- |")));
            foreach (string[] row in rows.Skip(1)) output.AppendLine("| " + string.Join(" | ", row) + " |");
            output.AppendLine();
        }
        // Removes the blank line after the last table; a workbook with no text yields just a
        // newline.
        return output.ToString().TrimEnd() + Environment.NewLine;
    }

    public static string FromPresentation(IPresentation presentation)
    {
        StringBuilder output = new();
        for (int index = 0; index < presentation.Slides.Count; index++)
        {
            ISlide slide = presentation.Slides[index];
            List<string> textBoxes = slide.Shapes.OfType<IShape>()
                .Where(shape => shape.TextBody is not null && !string.IsNullOrWhiteSpace(shape.TextBody.Text))
                .OrderBy(shape => Math.Round(shape.Top / 20d)).ThenBy(shape => shape.Left)
                .Select(shape => shape.TextBody.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000b', '\n').Trim())
                .ToList();
            // Falls back to a 1-based "Slide N" title when no shape on the slide has text.
            string title = textBoxes.Count > 0 ? textBoxes[0].Split('\n')[0].Trim() : $"Slide {index + 1}";
            output.AppendLine($"## {Inline(title)}").AppendLine();
            if (textBoxes.Count > 0)
            {
                // The first box minus its title line is treated like any other box.
                string rest = string.Join('\n', textBoxes[0].Split('\n').Skip(1));
                foreach (string box in new[] { rest }.Concat(textBoxes.Skip(1)))
                {
                    List<string> lines = box.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
                    if (lines.Count == 0) continue;
                    // A box with several non-empty lines becomes a bullet list, and a box with one
                    // line becomes a paragraph.
                    if (lines.Count > 1)
                        foreach (string line in lines) output.AppendLine($"- {Inline(line)}");
                    else
                        output.AppendLine(Inline(lines[0]));
                    output.AppendLine();
                }
            }
            string? notes = slide.NotesSlide?.NotesTextBody?.Text?.Trim();
            if (!string.IsNullOrEmpty(notes))
                output.AppendLine($"> **Notes:** {Inline(notes.Replace('\n', ' ').Replace('\r', ' '))}").AppendLine();
        }
        return output.ToString().TrimEnd() + Environment.NewLine;
    }

    public static string FromPdfPages(IReadOnlyList<string> pages)
    {
        StringBuilder output = new();
        for (int page = 0; page < pages.Count; page++)
        {
            List<string> paragraphs = Paragraphs(pages[page]);
            if (paragraphs.Count == 0) continue;
            // Puts a rule only between pages that produced paragraphs, never before the first one.
            if (output.Length > 0) output.AppendLine("---").AppendLine();
            foreach (string paragraph in paragraphs)
            {
                Match match = BulletStart().Match(paragraph);
                // Replaces whatever bullet glyph was matched with a Markdown "- " marker.
                output.AppendLine(match.Success ? "- " + Inline(paragraph[match.Length..]) : Inline(paragraph));
                output.AppendLine();
            }
        }
        return output.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Rebuilds paragraphs from wrapped lines. A paragraph ends at a blank line, before a bullet
    /// line, or after a short line ending in '.' or ':'.
    /// </summary>
    private static List<string> Paragraphs(string text)
    {
        List<string> result = [];
        StringBuilder current = new();
        void Flush()
        {
            if (current.Length > 0) result.Add(current.ToString());
            current.Clear();
        }

        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            // A bullet line flushes the text gathered so far, so each bullet starts its own
            // paragraph.
            if (line.Length == 0 || BulletStart().IsMatch(line))
            {
                Flush();
                if (line.Length == 0) continue;
            }
            if (current.Length > 0)
            {
                // Joins a word split across lines: "conver-" followed by "sion" becomes
                // "conversion". Any other join inserts a space.
                if (current[^1] == '-' && char.IsLower(line[0])) current.Length--;
                else current.Append(' ');
            }
            current.Append(line);
            // Treats short lines such as "Summary:" as complete, so they do not merge into the
            // next line.
            if (line.Length < 40 && (line.EndsWith('.') || line.EndsWith(':'))) Flush();
        }
        Flush();
        return result;
    }

    /// <summary>
    /// Null cell text becomes empty. Pipes are escaped so they do not split columns, and newlines
    /// become &lt;br&gt; because a table row must fit on one line.
    /// </summary>
    private static string Cell(string text) =>
        Inline(text ?? string.Empty).Replace("|", "\\|").Replace("\n", "<br>").Trim();
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for *, _ and ` are not doubled.
    /// </summary>
    private static string Inline(string text) =>
        text.Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_").Replace("`", "\\`");

    /// <summary>
    /// Requires whitespace after the glyph, so "- item" matches but "-5" does not.
    /// </summary>
    [GeneratedRegex(@"^\s*[•·▪◦‣●○\-–]\s+")]
    private static partial Regex BulletStart();
}
