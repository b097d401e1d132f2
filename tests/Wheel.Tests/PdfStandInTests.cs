/*
 * Builds small PDFs with PdfPig's document builder, optionally drawing a picture in with PdfSharp.
 * It then runs the PdfPasswords, PdfCompress and DocumentConverter jobs on them and reads the
 * results back with PdfPig and SkiaSharp. Locked files come either from PdfPasswords.AddPassword
 * or from LockApart, which sets a different user and owner password, so RemovePassword is checked
 * against both kinds. The password and compress jobs write a new file into the test's folder and
 * report refusals as an InvalidOperationException with a fixed message. DocumentConverter instead
 * returns outputs, failures and notes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using Wheel.Conversion;
using Wheel.Tools;

namespace Wheel.Tests;

/// <summary>The PDF jobs that run on the Syncfusion stand-in: passwords, compression, text and page pictures.</summary>
public class PdfStandInTests
{
    readonly string _folder = TestProfile.NewFolder();

    /// <summary>An A4 page for each line of text given (none for an empty one), and a photo-like
    /// 600 x 400 picture on the first page if asked.</summary>
    string MakePdf(string name, bool picture, params string[] lines)
    {
        // The text pages come from PdfPig's builder. The picture is added afterwards by reopening
        // the saved file with PdfSharp.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var line in lines)
        {
            var page = builder.AddPage(PageSize.A4);
            // An empty line still adds a page but puts no text on it. This gives the picture-only
            // PDF used by the Markdown test.
            if (line.Length > 0) page.AddText(line, 12, new PdfPoint(50, 700), font);
        }
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, builder.Build());
        if (!picture) return path;

        // Red rises with x / 3 and green with y / 2, while blue is random, so the picture has
        // detail a JPEG re-encode can shrink. Seeding Random with 1 draws the same pixels on every
        // run.
        using var bitmap = new SKBitmap(600, 400);
        var random = new Random(1);
        for (int y = 0; y < 400; y++)
            for (int x = 0; x < 600; x++)
                bitmap.SetPixel(x, y, new SKColor((byte)(x / 3), (byte)(y / 2), (byte)random.Next(256)));
        // The bitmap is encoded as PNG, which is lossless, and handed to PdfSharp as a stream.
        using var png = new MemoryStream(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        // The 600x400 pixels are drawn into a 300x200-point box at (50, 100), so the embedded
        // image keeps its full pixel size.
        using (var graphics = XGraphics.FromPdfPage(document.Pages[0]))
            graphics.DrawImage(XImage.FromStream(png), 50, 100, 300, 200);
        document.Save(path);
        return path;
    }

    /// <summary>A copy locked the way other programs do it: a user password that opens the file and
    /// a different owner password.</summary>
    string LockApart(string input, string user, string owner)
    {
        using var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // Sets different user and owner passwords and uses PdfSharp's V5 encryption, AES with a
        // 256-bit key.
        document.SecurityHandler.UserPassword = user;
        document.SecurityHandler.OwnerPassword = owner;
        document.SecurityHandler.SetEncryptionToV5();
        // The name is fixed, so a second call in the same folder would overwrite the first copy.
        var path = Path.Combine(_folder, "apart.pdf");
        document.Save(path);
        return path;
    }

    [Fact]
    public void AddPasswordWritesAnAes256CopyThatOpensOnlyWithIt()
    {
        var input = MakePdf("report.pdf", false, "Quarterly figures");

        // The locked copy is written to the given folder, and its name has " locked" added.
        var locked = PdfPasswords.AddPassword(input, "s3cret", _folder);

        Assert.Equal("report locked.pdf", Path.GetFileName(locked));
        // PasswordOpens answers false for a wrong password and true for the right one, so a
        // password can be checked before a job runs.
        Assert.True(PdfPasswords.NeedsPassword(locked));
        Assert.False(PdfPasswords.PasswordOpens(locked, "wrong"));
        Assert.True(PdfPasswords.PasswordOpens(locked, "s3cret"));
        // AESV3 is the crypt filter of AES with a 256-bit key.
        Assert.Contains("/AESV3", File.ReadAllText(locked));
        // PdfPig opens the locked file with the password, which confirms the text survived
        // encryption.
        using var document = PdfDocument.Open(locked, new ParsingOptions { Password = "s3cret" });
        Assert.Contains("Quarterly figures", document.GetPage(1).Text);

        // A file that is already locked is refused rather than locked a second time.
        var again = Assert.Throws<InvalidOperationException>(() => PdfPasswords.AddPassword(locked, "other", _folder));
        Assert.Equal("it already has a password. Remove it first, then add a new one", again.Message);
    }

    [Fact]
    public void RemovePasswordWritesAnOpenCopyOnlyForTheRightPassword()
    {
        var input = MakePdf("notes.pdf", false, "Meeting notes");
        var locked = PdfPasswords.AddPassword(input, "pw", _folder);

        var wrong = Assert.Throws<InvalidOperationException>(() => PdfPasswords.RemovePassword(locked, "nope", _folder));
        Assert.Equal("the password isn't right", wrong.Message);
        // A file with no password is refused too, with its own message.
        var open = Assert.Throws<InvalidOperationException>(() => PdfPasswords.RemovePassword(input, "pw", _folder));
        Assert.Equal("it doesn't have an open password", open.Message);

        var unlocked = PdfPasswords.RemovePassword(locked, "pw", _folder);

        // The suffix is added to the input's name, so unlocking "notes locked.pdf" gives "notes
        // locked unlocked.pdf".
        Assert.Equal("notes locked unlocked.pdf", Path.GetFileName(unlocked));
        Assert.False(PdfPasswords.NeedsPassword(unlocked));
        using var document = PdfDocument.Open(unlocked);
        Assert.Contains("Meeting notes", document.GetPage(1).Text);
        // The unlocked copy carries a TrialNotice entry in its document information dictionary,
        // read here as a raw string token.
        var notice = (StringToken)document.Information.DocumentInformationDictionary.Data["TrialNotice"];
        Assert.Contains("trial notice", notice.Data);
    }

    [Fact]
    public void TheUserPasswordUnlocksAFileWhoseOwnerPasswordDiffers()
    {
        // Two pages, with user password "user" and owner password "owner".
        var locked = LockApart(MakePdf("shared.pdf", false, "Shared plan", "Page two"), "user", "owner");

        Assert.True(PdfPasswords.PasswordOpens(locked, "user"));
        // The user password alone is enough to remove the lock, and the page count shows no page
        // was lost.
        var unlocked = PdfPasswords.RemovePassword(locked, "user", _folder);

        using var document = PdfDocument.Open(unlocked);
        Assert.Equal(2, document.NumberOfPages);
        Assert.Contains("Shared plan", document.GetPage(1).Text);
    }

    [Fact]
    public void CompressReencodesThePicturesKeepsTheTextAndRefusesALockedFile()
    {
        // Text plus the detailed 600x400 picture on page one.
        var input = MakePdf("scan.pdf", true, "Invoice 42");

        var output = PdfCompress.Compress(input, _folder);

        // The output must be at least 2% smaller than the input.
        Assert.True(new FileInfo(output).Length < new FileInfo(input).Length * 0.98);
        using (var document = PdfDocument.Open(output))
        {
            var page = document.GetPage(1);
            Assert.Contains("Invoice 42", page.Text);
            // There is still exactly one image. SkiaSharp decodes its raw bytes directly, and it
            // keeps its full 600x400 size.
            var picture = Assert.Single(page.GetImages());
            using var jpeg = SKBitmap.Decode(picture.RawBytes.ToArray());
            Assert.Equal((600, 400), (jpeg.Width, jpeg.Height));
            // The picture's red runs with x / 3 and its green with y / 2.
            var pixel = jpeg.GetPixel(450, 100);
            // At x = 450 red is 450 / 3 = 150, and at y = 100 green is 100 / 2 = 50. The ranges of
            // ±10 allow for lossy encoding.
            Assert.InRange(pixel.Red, 140, 160);
            Assert.InRange(pixel.Green, 40, 60);
        }

        // A password-protected input is refused by Compress.
        var locked = PdfPasswords.AddPassword(input, "pw", _folder);
        var refused = Assert.Throws<InvalidOperationException>(() => PdfCompress.Compress(locked, _folder));
        Assert.Equal("it's password-protected (unlock it first)", refused.Message);
    }

    [Fact]
    public void PdfTextGoesToMarkdownAndTextPageByPage()
    {
        var input = MakePdf("letter.pdf", false, "Dear reader", "Second page");
        var scanned = MakePdf("scanned.pdf", true, "");

        // The Markdown run gets both files in one batch. The text run gets one.
        var markdown = DocumentConverter.Convert([input, scanned], DocumentFormats.Md, _folder);
        var text = DocumentConverter.Convert([input], DocumentFormats.Txt, _folder);

        Assert.Empty(markdown.Failures);
        // Markdown separates pages with a blank line, a --- rule and another blank line, and ends
        // with a newline. Line endings are normalised so the check doesn't depend on the platform.
        Assert.Equal("Dear reader\n\n---\n\nSecond page\n", File.ReadAllText(markdown.Outputs[0]).ReplaceLineEndings("\n"));
        // The picture-only page yields no text. That is reported as a note, while Failures stays
        // empty.
        Assert.Contains("no text found (the PDF may be scanned pictures)", markdown.Notes!);
        // Text output separates pages with a blank line, and Trim drops any whitespace at either
        // end.
        Assert.Equal("Dear reader\n\nSecond page", File.ReadAllText(text.Outputs[0]).ReplaceLineEndings("\n").Trim());
    }

    [Fact]
    public void PdfPagesBecomeOnePictureEach()
    {
        var input = MakePdf("slides.pdf", false, "One", "Two");

        foreach (var target in new[] { DocumentFormats.PagesPng, DocumentFormats.PagesJpg })
        {
            // For page pictures, Outputs[0] is a folder holding one file per page.
            var result = DocumentConverter.Convert([input], target, _folder);

            // Sorting the paths by name puts Page 1 before Page 2.
            var pictures = Directory.GetFiles(result.Outputs[0]).Order().ToArray();
            Assert.Equal([$"Page 1.{target.Extension}", $"Page 2.{target.Extension}"], pictures.Select(Path.GetFileName));
            using var first = SKBitmap.Decode(pictures[0]);
            // The builder's A4 is 595 x 842 points; the page is drawn on white.
            Assert.Equal(842 / 595.0, (double)first.Height / first.Width, 2);
            // Pixel (5, 5) lies in the margin where nothing is drawn, so it must be pure white.
            Assert.Equal(SKColors.White, first.GetPixel(5, 5));
        }
    }
}
