// Part of the Syncfusion stand-in (XlsIO): a sheet as a grid of display texts.
using System.Text;

namespace Syncfusion.XlsIO;

internal sealed class Worksheet(string name, List<string[]> rows) : IWorksheet
{
    public string Name => name;
    public IReadOnlyList<string[]> Rows => rows;

    /// <summary>The text at a cell, counted from 1; empty outside the grid.</summary>
    public string Text(int row, int column) =>
        row >= 1 && row <= rows.Count && column >= 1 && column <= rows[row - 1].Length ? rows[row - 1][column - 1] : "";

    /// <summary>The smallest block holding every cell with text; it ends before it starts on an empty sheet.</summary>
    public IRange UsedRange
    {
        get
        {
            var filled = rows.SelectMany((cells, r) => cells.Select((text, c) => (r: r + 1, c: c + 1, text)))
                .Where(cell => cell.text.Length > 0).ToList();
            return filled.Count == 0 ? new CellRange(this, 1, 1, 0, 0)
                : new CellRange(this, filled.Min(x => x.r), filled.Min(x => x.c), filled.Max(x => x.r), filled.Max(x => x.c));
        }
    }

    public IRange Range => new CellRange(this, 1, 1, rows.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Length));

    /// <summary>The used block as delimited text; a field holding the separator, a quote or a line break is quoted.</summary>
    public void SaveAs(Stream stream, string separator)
    {
        var used = UsedRange;
        var text = new StringBuilder();
        for (int row = used.Row; row <= used.LastRow; row++)
            text.Append(string.Join(separator, Enumerable.Range(used.Column, used.LastColumn - used.Column + 1).Select(column =>
            {
                var field = Text(row, column);
                return field.Contains(separator) || field.IndexOfAny(['"', '\r', '\n']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
            }))).Append("\r\n");
        stream.Write(new UTF8Encoding(false).GetBytes(text.ToString()));
    }
}
