using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Imaging;

namespace Wheel.Conversion;

/// <summary>
/// Hand-rolled PDF writer for the light conversion — each page is a single
/// image, embedded as Flate-compressed RGB and filling the whole page.
/// </summary>
public sealed class PdfWriter
{
    private readonly Stream _out;
    /// <summary>
    /// Object numbers are list indexes: 1 and 2 are reserved for catalog and pages tree so pages
    /// can reference "2 0 R" before that object is written.
    /// </summary>
    private readonly List<long> _offsets = new() { 0, 0, 0 }; // free entry, catalog, pages tree (the latter two filled at Finish)
    private readonly List<int> _pageObjects = new();

    public PdfWriter(Stream output)
    {
        _out = output;
        WriteAscii("%PDF-1.4\n");
        // High bytes in the second line mark the file as binary for tools that would otherwise
        // treat it as text.
        _out.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }); // binary comment line
    }

    /// <summary>
    /// Embeds the image as Flate-compressed RGB on a page of its own size.
    /// </summary>
    public void AddImagePage(BitmapSource image)
    {
        // Rgb24 matches /DeviceRGB with 8 bits per component, 3 bytes per pixel and no row
        // padding.
        var rgb = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Rgb24, null, 0);
        int width = rgb.PixelWidth, height = rgb.PixelHeight;

        // Width times height times 3 is computed in int, so very large images overflow before
        // allocation.
        byte[] pixels = new byte[width * height * 3];
        rgb.CopyPixels(pixels, width * 3, 0);

        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray, or the final compressed block is
            // missing.
            using (var zlib = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(pixels);
            compressed = ms.ToArray();
        }

        // Page size in PDF points, from the image's DPI, so print scaling
        // treats the page as a sheet rather than a screenshot; numbers are
        // formatted with a "." decimal sign whatever the culture.
        double dpi = image.DpiX > 1 ? image.DpiX : 96;
        // Example: 2480 pixels at 300 DPI give 2480 × 72 / 300 = 595.2 points, an A4 width.
        string pw = Num(width * 72.0 / dpi), ph = Num(height * 72.0 / dpi);

        int imageObj = BeginObject();
        WriteAscii(
            $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB " +
            $"/BitsPerComponent 8 /Filter /FlateDecode /Length {compressed.Length} >>\nstream\n");
        _out.Write(compressed);
        WriteAscii("\nendstream\nendobj\n");

        // The cm matrix scales the unit-square image to the full page, so the image fills the
        // MediaBox.
        byte[] content = Encoding.ASCII.GetBytes($"q {pw} 0 0 {ph} 0 0 cm /Im0 Do Q");
        int contentObj = BeginObject();
        WriteAscii($"<< /Length {content.Length} >>\nstream\n");
        _out.Write(content);
        WriteAscii("\nendstream\nendobj\n");

        int pageObj = BeginObject();
        WriteAscii(
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pw} {ph}] " +
            $"/Resources << /XObject << /Im0 {imageObj} 0 R >> >> /Contents {contentObj} 0 R >>\nendobj\n");
        _pageObjects.Add(pageObj);
    }

    /// <summary>
    /// Must be called once, after the last page; pages added later would be absent from the tree
    /// and the xref.
    /// </summary>
    public void Finish()
    {
        _offsets[2] = _out.Position; // slot 2 records the pages tree object
        var kids = new StringBuilder();
        foreach (int p in _pageObjects)
            kids.Append(System.Globalization.CultureInfo.InvariantCulture, $"{p} 0 R ");
        WriteAscii($"2 0 obj\n<< /Type /Pages /Kids [{kids.ToString().TrimEnd()}] /Count {_pageObjects.Count} >>\nendobj\n");

        _offsets[1] = _out.Position;
        WriteAscii("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        long xrefStart = _out.Position;
        var xref = new StringBuilder();
        // Entry 0 is the fixed free-list head; every later entry is a 10-digit byte offset, as the
        // xref table requires fixed 20-byte lines.
        xref.Append(System.Globalization.CultureInfo.InvariantCulture, $"xref\n0 {_offsets.Count}\n0000000000 65535 f \n");
        for (int i = 1; i < _offsets.Count; i++)
            xref.Append(System.Globalization.CultureInfo.InvariantCulture, $"{_offsets[i]:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword, which readers seek to first.
        xref.Append(System.Globalization.CultureInfo.InvariantCulture, $"trailer\n<< /Size {_offsets.Count} /Root 1 0 R >>\nstartxref\n{xrefStart}\n%%EOF\n");
        WriteAscii(xref.ToString());
    }

    private int BeginObject()
    {
        int id = _offsets.Count;
        // The offset is taken before the "obj" header is written, since xref entries point at the
        // header itself.
        _offsets.Add(_out.Position);
        WriteAscii($"{id} 0 obj\n");
        return id;
    }

    private void WriteAscii(string text) => _out.Write(Encoding.ASCII.GetBytes(text));

    // Never returns a number with a thousands separator or a decimal
    // comma — both are malformed inside a PDF content stream, which
    // tokenises on whitespace and wants a "." decimal sign.
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
