using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wheel.Conversion;

/// <summary>
/// A format an opened document can be converted to: the label shown on its export button, the
/// file extension to write, and whether producing it yields one file per page or sheet,
/// which selects the pages-folder strategy instead of writing a single file.
/// </summary>
public sealed record DocumentTarget(string Label, string Extension, bool Pages = false);

/// <summary>
/// The formats an opened document of each kind can be converted to. These tables are the single
/// source of truth for the UI: the file section's export row is built from <see
/// cref="TargetsFor"/>, so wiring a renderer in a later slice only has to append to the
/// corresponding list rather than to the window's chrome.
///
/// Markdown is the bridge between the Office kinds: every other kind offers it.
/// </summary>
public static class DocumentFormats
{
    /// <summary>
    /// These instances are shared by every kind's list, so the exclusion in TargetsFor compares by
    /// Extension; two targets with the same extension would both be hidden together.
    /// </summary>
    public static readonly DocumentTarget Pdf = new("PDF", "pdf");
    public static readonly DocumentTarget Docx = new("DOCX", "docx");
    public static readonly DocumentTarget Rtf = new("RTF", "rtf");
    public static readonly DocumentTarget Odt = new("ODT", "odt");
    public static readonly DocumentTarget Txt = new("TXT", "txt");
    public static readonly DocumentTarget Md = new("MD", "md");
    public static readonly DocumentTarget Html = new("HTML", "html");
    public static readonly DocumentTarget Xlsx = new("XLSX", "xlsx");
    public static readonly DocumentTarget Csv = new("CSV", "csv");
    public static readonly DocumentTarget Tsv = new("TSV", "tsv");
    /// <summary>
    /// Pages marks a target written as one image per page, so it goes to a folder rather than a
    /// single file; the image formats are only offered for presentations and PDFs.
    /// </summary>
    public static readonly DocumentTarget PagesPng = new("PNG", "png", Pages: true);
    public static readonly DocumentTarget PagesJpg = new("JPG", "jpg", Pages: true);

    /// <summary>Input extension (with leading dot) to document kind. DOCM and DOTX are docx
    /// content.</summary>
    private static readonly Dictionary<string, DocumentKind> Inputs = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = DocumentKind.Word,
        [".doc"] = DocumentKind.Word,
        [".docm"] = DocumentKind.Word,
        [".dotx"] = DocumentKind.Word,
        [".rtf"] = DocumentKind.Word,
        [".html"] = DocumentKind.Word,
        [".htm"] = DocumentKind.Word,
        [".txt"] = DocumentKind.Text,
        [".md"] = DocumentKind.Markdown,
        [".markdown"] = DocumentKind.Markdown,
        [".xlsx"] = DocumentKind.Spreadsheet,
        [".xls"] = DocumentKind.Spreadsheet,
        [".xlsm"] = DocumentKind.Spreadsheet,
        [".csv"] = DocumentKind.Spreadsheet,
        [".tsv"] = DocumentKind.Spreadsheet,
        [".pptx"] = DocumentKind.Presentation,
        [".pdf"] = DocumentKind.Pdf,
    };

    /// <summary>Which document kind <paramref name="path"/> opens as, or null when it does not
    /// exist or is not one of the file section's document formats. Decides by extension, never by content.</summary>
    public static DocumentKind? KindOf(string path) =>
        File.Exists(path) && Inputs.TryGetValue(Path.GetExtension(path), out DocumentKind kind) ? kind : null;

    /// <summary>
    /// The targets to offer for a document of <paramref name="kind"/>, in display order, with the
    /// row's own format removed: converting a file to the format it already is would write a copy
    /// of the input, which the user chose to open and almost never wants.
    /// </summary>
    public static IReadOnlyList<DocumentTarget> TargetsFor(DocumentKind kind, string currentExtension)
    {
        // An unknown kind offers nothing rather than throwing, so the export row is simply empty.
        // Each list's order is the button order, and Pdf leads every kind except Pdf itself.
        IReadOnlyList<DocumentTarget> all = kind switch
        {
            DocumentKind.Word => [Pdf, Docx, Rtf, Odt, Txt, Md, Html],
            DocumentKind.Text => [Pdf, Docx, Md, Html],
            DocumentKind.Markdown => [Pdf, Docx, Txt, Html],
            DocumentKind.Spreadsheet => [Pdf, Xlsx, Csv, Tsv, Md],
            DocumentKind.Presentation => [Pdf, Md, PagesPng, PagesJpg],
            DocumentKind.Pdf => [Md, Txt, PagesPng, PagesJpg],
            _ => [],
        };
        // A null extension yields a null current, which matches no target, so the full list is
        // returned. The leading dot is stripped and case folded so ".PDF" removes the "pdf"
        // target, matching the lower-case Extension values.
        string current = currentExtension?.TrimStart('.').ToLowerInvariant();
        // A .htm file is HTML already.
        if (current == "htm") current = "html";
        // The filter runs on a fresh copy, so the shared tables are never changed; a .csv
        // spreadsheet, for example, is offered Pdf, Xlsx, Tsv and Md.
        return [.. all.Where(t => t.Extension != current)];
    }
}
