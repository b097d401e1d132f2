/*
 * Checks PdfTools.Merge on blank PDFs made with PdfSharp. Each page's width in points is its only
 * mark, so the merged file's widths show the order the pages landed in.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Wheel.Tools;

namespace Wheel.Tests;

public class PdfToolsTests
{
    readonly string _folder = TestProfile.NewFolder();

    /// <summary>A PDF whose pages are told apart by their widths.</summary>
    string MakePdf(string name, params int[] widths)
    {
        using var document = new PdfDocument();
        // Widths are set in whole points and read back as p.Width.Point cast to int, so they
        // compare exactly.
        foreach (var width in widths) document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
        var path = Path.Combine(_folder, name);
        document.Save(path);
        return path;
    }

    [Fact]
    public void MergeJoinsThePagesInTheGivenOrder()
    {
        var first = MakePdf("first.pdf", 200, 210);
        var second = MakePdf("second.pdf", 300);
        var output = TestProfile.NewFolder();

        // Passing the second file first shows that page order follows the list and the output name
        // comes from its first entry.
        var merged = PdfTools.Merge([second, first], output);

        Assert.Equal(Path.Combine(output, "second merged.pdf"), merged);
        using var result = PdfReader.Open(merged, PdfDocumentOpenMode.Import);
        Assert.Equal([300, 200, 210], result.Pages.Cast<PdfPage>().Select(p => (int)p.Width.Point));
    }

    [Fact]
    public void MergeNamesTheFileThatCantBeOpened()
    {
        var good = MakePdf("good.pdf", 200);
        var bad = Path.Combine(_folder, "bad.pdf");
        File.WriteAllText(bad, "not a PDF");

        // A bad input stops the whole merge with an error that names that file, and no merged file
        // is written.
        var error = Assert.Throws<InvalidOperationException>(() => PdfTools.Merge([good, bad], _folder));
        Assert.StartsWith("bad.pdf can't be opened", error.Message);
        Assert.False(File.Exists(Path.Combine(_folder, "good merged.pdf")));
    }
}
