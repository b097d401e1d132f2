// Part of the Syncfusion stand-in: the plain renderer, laying text out on PDF pages in PdfPig's standard fonts.
using System.Globalization;
using System.Text;
using Syncfusion.Licensing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf;

/// <summary>
/// Writes text in Helvetica onto pages, wrapped to a width. Every page carries the trial notice at its foot.
/// A character the standard fonts lack is written without its accent, or as '?'.
/// </summary>
internal sealed class PdfLayout
{
    public const double Margin = 56;
    readonly PdfDocumentBuilder _builder = new();
    readonly PdfDocumentBuilder.AddedFont _regular, _bold;
    readonly Dictionary<char, bool> _known = [];
    PdfPageBuilder? _page;
    double _width = 595, _height = 842, _y;

    public PdfLayout()
    {
        _regular = _builder.AddStandard14Font(Standard14Font.Helvetica);
        _bold = _builder.AddStandard14Font(Standard14Font.HelveticaBold);
    }

    /// <summary>Room between the side margins.</summary>
    public double Usable => _width - 2 * Margin;

    /// <summary>Starts a page, A4 unless a size in points is given.</summary>
    public void NewPage(double width = 595, double height = 842)
    {
        _page = _builder.AddPage(width, height);
        (_width, _height, _y) = (width, height, height - Margin);
        Write(SyncfusionLicenseProvider.TrialNotice, 7, false, 12, 12);
    }

    /// <summary>Writes a paragraph below the last one, starting a new page when this one is full.</summary>
    public void Flow(string text, double size, bool bold = false, double indent = 0)
    {
        if (_page is null) NewPage();
        foreach (var line in Wrap(text, size, bold, Usable - indent))
        {
            if (_y - size * 1.3 < Margin) NewPage(_width, _height);
            _y -= size * 1.3;
            Write(line, size, bold, Margin + indent, _y);
        }
        _y -= size * 0.6;
    }

    /// <summary>Writes cells side by side on the next line, each cut to its column's width.</summary>
    public void Row(IReadOnlyList<string> cells, IReadOnlyList<double> widths, double size)
    {
        if (_y - size * 1.4 < Margin) NewPage(_width, _height);
        _y -= size * 1.4;
        double x = Margin;
        for (int i = 0; i < cells.Count; i++)
        {
            var text = Clean(cells[i]);
            while (text.Length > 0 && Measure(text, size, false) > widths[i] - 4) text = text[..^1];
            Write(text, size, false, x, _y);
            x += widths[i];
        }
    }

    /// <summary>Writes text wrapped to a width, its top at (left, top) counted from the page's top left corner.</summary>
    public void At(string text, double size, bool bold, double left, double top, double width)
    {
        double y = _height - top;
        foreach (var line in Wrap(text, size, bold, width))
        {
            y -= size * 1.2;
            Write(line, size, bold, left, y);
        }
    }

    public double Measure(string text, double size, bool bold)
    {
        if (_page is null) NewPage();
        var letters = _page!.MeasureText(Clean(text), size, new PdfPoint(0, 0), bold ? _bold : _regular);
        return letters.Count == 0 ? 0 : letters[^1].EndBaseLine.X - letters[0].StartBaseLine.X;
    }

    public PdfDocument Finish()
    {
        if (_page is null) NewPage();
        return new PdfDocument(_builder.Build());
    }

    void Write(string text, double size, bool bold, double x, double y)
    {
        text = Clean(text);
        if (text.Length > 0) _page!.AddText(text, size, new PdfPoint(x, y), bold ? _bold : _regular);
    }

    /// <summary>Lines at word breaks; a word wider than the line is cut where it must be.</summary>
    IEnumerable<string> Wrap(string text, double size, bool bold, double width)
    {
        foreach (var hard in text.Replace("\r", "").Replace('\v', '\n').Split('\n'))
        {
            var line = "";
            foreach (var word in hard.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                if (Measure(longer, size, bold) <= width) { line = longer; continue; }
                if (line.Length > 0) yield return line;
                line = word;
                while (line.Length > 1 && Measure(line, size, bold) > width)
                {
                    int fit = line.Length - 1;
                    while (fit > 1 && Measure(line[..fit], size, bold) > width) fit--;
                    yield return line[..fit];
                    line = line[fit..];
                }
            }
            if (line.Length > 0) yield return line;
        }
    }

    string Clean(string text)
    {
        var clean = new StringBuilder();
        foreach (var c in text.Replace('\t', ' ').Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (!_known.TryGetValue(c, out var fits))
            {
                try { _page!.MeasureText(c.ToString(), 10, new PdfPoint(0, 0), _regular); fits = !char.IsControl(c); }
                catch (InvalidOperationException) { fits = false; }
                _known[c] = fits;
            }
            clean.Append(fits ? c : '?');
        }
        return clean.ToString().Normalize(NormalizationForm.FormC);
    }
}
