/*
 * Converts a batch of document files to one target format. Each input is routed by its detected
 * kind to a converter for its family, which opens the file with the matching Syncfusion library
 * and hands a write callback to Save. Save creates a unique output file and deletes it again if
 * the callback throws, so each input either yields a finished file or a failure line.
 * Presentations and PDFs sent to a picture format instead fill a fresh folder with one image per
 * slide or page. Convert gathers written paths, per-file failures and notes into the result and
 * reports progress after every file.
 */
using System.IO;
using System.Text;
using Syncfusion.XlsIO;
using P = Syncfusion.Presentation;
using L = Syncfusion.PdfToImageConverter;

namespace Wheel.Conversion;

/// <summary>
/// Turns documents into documents, on demand, nothing kept in between. The engine is
/// Syncfusion's document libraries.
///
/// Word-style files, spreadsheets (CSV and TSV included), presentations and PDFs, and
/// the same family converts into itself: that's how a Word file is brought up to DOCX.
/// </summary>
public static class DocumentConverter
{
    /// <summary>
    /// Converts each file in turn, to the one format, each with its own fresh engine.
    /// A file that fails is reported by name and the rest carry on.
    /// </summary>
    /// <param name="outputFolder">Where everything converted goes; null puts each result beside its input file.</param>
    public static ConversionResult Convert(IReadOnlyList<string> inputs, DocumentTarget target, string outputFolder,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Runs once per batch, before any Syncfusion object is created in the loop below.
        SyncfusionSetup.EnsureReady();
        var written = new List<string>();
        var failed = new List<string>();
        var notes = new List<string>();
        for (int i = 0; i < inputs.Count; i++)
        {
            // Checked before each file, so cancelling stops the batch between files; a file
            // already under way stops only where its converter checks the token.
            cancel.ThrowIfCancellationRequested();
            // Cancellation is rethrown rather than recorded as a failed file, so the whole batch
            // stops; every other exception becomes one entry in failed and the loop moves on.
            try
            {
                var (path, note) = ConvertOne(inputs[i], target, outputFolder, cancel);
                written.Add(path);
                if (note is not null) notes.Add(note);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Entries read as file name, colon, short reason, e.g. "report.docx: the file is
                // open in another app".
                failed.Add(Path.GetFileName(inputs[i]) + ": " + Describe(ex));
            }
            // Progress is the fraction of files handled, failed ones included: with 4 inputs it
            // reports 0.25, 0.5, 0.75 and 1.0, and with no inputs it reports nothing.
            progress?.Report(((i + 1.0) / inputs.Count));
        }
        // The notice is added once per batch, and only when at least one file was written.
        if (!SyncfusionSetup.HasLicenseKey && written.Count > 0) notes.Add("trial notice added (no licence key yet)");
        return new(written, failed, notes);
    }

    /// <summary>Converts one file with a fresh engine and returns where it was saved.</summary>
    static (string path, string? note) ConvertOne(string input, DocumentTarget target, string folder,
        CancellationToken cancel)
    {
        // Inputs whose kind can't be found fail with this message, which Describe passes on
        // unchanged.
        var kind = DocumentFormats.KindOf(input) ?? throw new NotSupportedException("not a document Wheel can read");
        // Every kind not matched above goes to FromWord, whose result never carries a note.
        return kind switch
        {
            DocumentKind.Spreadsheet => FromSpreadsheet(input, target, folder),
            DocumentKind.Presentation => FromPresentation(input, target, folder, cancel),
            DocumentKind.Pdf => FromPdf(input, target, folder, cancel),
            _ => (FromWord(input, kind, target, folder), null),
        };
    }

    static string FromWord(string input, DocumentKind kind, DocumentTarget target, string folder)
    {
        // Text and Markdown use their explicit reader; other Word-family files are read as HTML
        // when the extension is .html or .htm, and otherwise DocIO detects the format.
        var format = kind switch
        {
            DocumentKind.Text => Syncfusion.DocIO.FormatType.Txt,
            DocumentKind.Markdown => Syncfusion.DocIO.FormatType.Markdown,
            _ => Path.GetExtension(input).ToLowerInvariant() is ".html" or ".htm"
                ? Syncfusion.DocIO.FormatType.Html : Syncfusion.DocIO.FormatType.Automatic,
        };
        // The stream and document stay open until Save returns, because the callback writes from
        // the loaded document.
        using var stream = File.OpenRead(input);
        using var document = new Syncfusion.DocIO.DLS.WordDocument(stream, format);
        return Save(input, target.Extension, folder, dest =>
        {
            switch (target.Extension)
            {
                // PDF goes through the DocIO renderer, which produces a separate PDF object saved
                // to the destination; the other cases save the document itself in the requested
                // format.
                case "pdf":
                    using (var renderer = new Syncfusion.DocIORenderer.DocIORenderer())
                    using (var pdf = renderer.ConvertToPDF(document))
                        pdf.Save(dest);
                    break;
                case "docx": document.Save(dest, Syncfusion.DocIO.FormatType.Docx); break;
                case "rtf": document.Save(dest, Syncfusion.DocIO.FormatType.Rtf); break;
                case "odt": document.Save(dest, Syncfusion.DocIO.FormatType.Odt); break;
                case "txt": document.Save(dest, Syncfusion.DocIO.FormatType.Txt); break;
                case "md": document.Save(dest, Syncfusion.DocIO.FormatType.Markdown); break;
                case "html": document.Save(dest, Syncfusion.DocIO.FormatType.Html); break;
                // Throwing inside the callback makes Save delete the file it had already created
                // for this extension.
                default: throw new NotSupportedException("can't save as " + target.Label);
            }
        });
    }

    static (string, string?) FromSpreadsheet(string input, DocumentTarget target, string folder)
    {
        // The engine is disposed only when this method ends, after Save has written, so the
        // workbook stays usable inside the callback.
        using var engine = new ExcelEngine();
        var app = engine.Excel;
        app.DefaultVersion = ExcelVersion.Xlsx;
        using var stream = File.OpenRead(input);
        // CSV and TSV are opened with their separator; any other extension is left to XlsIO to
        // detect.
        var workbook = Path.GetExtension(input).ToLowerInvariant() switch
        {
            ".csv" => app.Workbooks.Open(stream, ","),
            ".tsv" => app.Workbooks.Open(stream, "\t"),
            _ => app.Workbooks.Open(stream),
        };
        // Markdown is built from the whole workbook and skips all the save cases below.
        if (target == DocumentFormats.Md)
            return (Save(input, "md", folder, dest => WriteText(dest, Markdown.FromWorkbook(workbook))), null);

        // The note is decided before saving and returned alongside the path.
        var note = target.Extension is "csv" or "tsv" && workbook.Worksheets.Count > 1
            ? target.Label + " holds one sheet, so only the first sheet was saved" : null;

        return (Save(input, target.Extension, folder, dest =>
        {
            switch (target.Extension)
            {
                case "pdf":
                    using (var pdf = new Syncfusion.XlsIORenderer.XlsIORenderer().ConvertToPDF(workbook))
                        pdf.Save(dest);
                    break;
                case "xlsx":
                    // Setting the version before SaveAs makes an opened .xls or CSV workbook come
                    // out in the XLSX format.
                    workbook.Version = ExcelVersion.Xlsx;
                    workbook.SaveAs(dest);
                    break;
                // Only Worksheets[0] is saved here and in the TSV case; further sheets are
                // dropped, which is what the note reports.
                case "csv": workbook.Worksheets[0].SaveAs(dest, ","); break;
                case "tsv": workbook.Worksheets[0].SaveAs(dest, "\t"); break;
                default: throw new NotSupportedException("can't save as " + target.Label);
            }
        }), note);
    }

    static (string, string?) FromPresentation(string input, DocumentTarget target, string folder, CancellationToken cancel)
    {
        using var stream = File.OpenRead(input);
        using var presentation = P.Presentation.Open(stream);
        // Markdown and PDF each yield one file; any other target is treated as a picture format
        // and fills a folder.
        if (target == DocumentFormats.Md)
            return (Save(input, "md", folder, dest => WriteText(dest, Markdown.FromPresentation(presentation))), null);
        if (target == DocumentFormats.Pdf)
            return (Save(input, "pdf", folder, dest =>
            {
                using var pdf = Syncfusion.PresentationRenderer.PresentationToPdfConverter.Convert(presentation);
                pdf.Save(dest);
            }), null);

        // The renderer is attached before the loop because each slide's ConvertToImage draws
        // through it.
        presentation.PresentationRenderer = new Syncfusion.PresentationRenderer.PresentationRenderer();
        // The folder is created before any slide is drawn, and Save's clean-up does not cover it,
        // so a failure midway leaves the slides written so far.
        var folderOut = OutputPaths.CreateUniqueFolder(input, " slides", folder);
        for (int i = 0; i < presentation.Slides.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            using var image = presentation.Slides[i].ConvertToImage(P.ExportImageFormat.Png);
            // Slides are numbered from 1 in file names, e.g. index 0 becomes "Slide 1.png".
            WritePicture(image, Path.Combine(folderOut, $"Slide {i + 1}.{target.Extension}"), target.Extension);
        }
        // For picture output the returned path is the folder, not a file.
        return (folderOut, $"{presentation.Slides.Count} slides saved as pictures in a folder");
    }

    static (string, string?) FromPdf(string input, DocumentTarget target, string folder, CancellationToken cancel)
    {
        // Markdown and text read each page's text layer; every other target renders pages to
        // pictures.
        if (target == DocumentFormats.Md)
        {
            using var stream = File.OpenRead(input);
            using var pdf = new Syncfusion.Pdf.Parsing.PdfLoadedDocument(stream);
            var pages = new List<string>();
            for (int i = 0; i < pdf.Pages.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                // Text is gathered for all pages before anything is written, so a cancel here
                // leaves no output file.
                pages.Add(pdf.Pages[i].ExtractText());
            }
            var markdown = Markdown.FromPdfPages(pages);
            // The note is added when the Markdown is blank after trimming, i.e. no page gave any
            // text.
            return (Save(input, "md", folder, dest => WriteText(dest, markdown)),
                markdown.Trim().Length == 0 ? "no text found (the PDF may be scanned pictures)" : null);
        }

        if (target == DocumentFormats.Txt)
        {
            using var stream = File.OpenRead(input);
            using var pdf = new Syncfusion.Pdf.Parsing.PdfLoadedDocument(stream);
            var text = new StringBuilder();
            for (int i = 0; i < pdf.Pages.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                // Each page's text is followed by an empty line, so pages stay apart in the
                // output.
                text.AppendLine(pdf.Pages[i].ExtractText());
                text.AppendLine();
            }
            // GetBytes adds no byte-order mark, so this matches what WriteText produces.
            return (Save(input, "txt", folder, dest => dest.Write(Encoding.UTF8.GetBytes(text.ToString()))),
                text.ToString().Trim().Length == 0 ? "no text found (the PDF may be scanned pictures)" : null);
        }

        using var fileStream = File.OpenRead(input);
        using var converter = new L.PdfToImageConverter();
        converter.Load(fileStream);
        var folderOut = OutputPaths.CreateUniqueFolder(input, " pages", folder);
        for (int i = 0; i < converter.PageCount; i++)
        {
            cancel.ThrowIfCancellationRequested();
            // Each page comes back as a stream that WritePicture writes out or re-encodes.
            using var image = converter.Convert(i, false, false);
            WritePicture(image, Path.Combine(folderOut, $"Page {i + 1}.{target.Extension}"), target.Extension);
        }
        return (folderOut, $"{converter.PageCount} pages saved as pictures in a folder");
    }

    /// <summary>The library draws pictures as PNG; this overlays one on plain white for a JPEG.</summary>
    static void WritePicture(Stream png, string path, string @extension)
    {
        // Rewinds when possible, since the stream may be left positioned at its end.
        if (png.CanSeek) png.Position = 0;
        // PNG is copied byte for byte; any other extension gets JPEG data, whatever the file name
        // says.
        if (@extension == "png")
        {
            using var disk = File.Create(path);
            png.CopyTo(disk);
            return;
        }
        using var picture = SkiaSharp.SKBitmap.Decode(png) ?? throw new InvalidDataException("couldn't read the page picture");
        using var flat = new SkiaSharp.SKBitmap(picture.Width, picture.Height, false);
        using (var canvas = new SkiaSharp.SKCanvas(flat))
        {
            // Clearing to white first means transparent areas of the picture come out white, since
            // JPEG holds no transparency.
            canvas.Clear(SkiaSharp.SKColors.White);
            using var image = SkiaSharp.SKImage.FromBitmap(picture);
            canvas.DrawImage(image, 0, 0, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear));
        }
        using var flattened = SkiaSharp.SKImage.FromBitmap(flat);
        // Quality 90 on SkiaSharp's 0 to 100 scale.
        using var data = flattened.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark.
    /// </summary>
    static void WriteText(Stream stream, string text) =>
        stream.Write(new UTF8Encoding(false).GetBytes(text));

    /// <summary>Opens the destination exactly once and removes it if the save throws, so a
    /// failed write (disk full, permission, document error) doesn't leave an empty file behind.</summary>
    static string Save(string input, string @extension, string folder, Action<Stream> write)
    {
        // Declared outside the try so the catch can see the path CreateUnique produced, if it got
        // that far.
        string? path = null;
        try
        {
            // The using block closes the stream before return or delete, so the file isn't held
            // open when the catch removes it.
            using (var stream = OutputPaths.CreateUnique(input, @extension, folder, out path))
                write(stream);
            return path;
        }
        catch
        {
            // An IOException during clean-up is ignored so the original exception is the one
            // rethrown.
            try { if (path is not null && File.Exists(path)) File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Arm order matters: NotSupportedException messages pass through verbatim, and an
    /// UnauthorizedAccessException whose message mentions a password still reads as a permission
    /// problem.
    /// </summary>
    static string Describe(Exception ex) => ex switch
    {
        NotSupportedException => ex.Message,
        UnauthorizedAccessException => "no permission to read or write here",
        IOException io when io.Message.Contains("being used", StringComparison.OrdinalIgnoreCase) =>
            "the file is open in another app",
        _ when ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase) => "it's password-protected",
        _ => ex.Message,
    };
}
