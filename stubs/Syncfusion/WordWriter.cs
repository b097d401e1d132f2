// Part of the Syncfusion stand-in (DocIO): writes paragraphs as DOCX, RTF, ODT, text, Markdown or HTML.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Syncfusion.Licensing;

namespace Syncfusion.DocIO.DLS;

/// <summary>Each format ends with the trial notice as its last paragraph.</summary>
internal static class WordWriter
{
    public static void Write(Stream output, FormatType format, IReadOnlyList<WordParagraph> paragraphs)
    {
        var all = paragraphs.Append(new WordParagraph(0, false, SyncfusionLicenseProvider.TrialNotice)).ToList();
        // Zip-based formats are built in memory: the destination may be write-only.
        using var memory = new MemoryStream();
        // Every format here keeps only each paragraph's text, heading level and bullet-list flag,
        // unlike DocIO, which also saves the document's runs, character formatting, tables and
        // pictures.
        switch (format)
        {
            case FormatType.Docx: Docx(memory, all); break;
            case FormatType.Odt: Odt(memory, all); break;
            case FormatType.Rtf: Utf8(memory, Rtf(all)); break;
            case FormatType.Html: Utf8(memory, Html(all)); break;
            case FormatType.Markdown: Utf8(memory, Lines(all, p => p.Level > 0 ? new string('#', p.Level) + " " : p.ListItem ? "- " : "", Escape)); break;
            case FormatType.Txt: Utf8(memory, Lines(all, p => p.ListItem ? "- " : "", text => text)); break;
            default: throw new NotSupportedException("can't save as " + format);
        }
        memory.Position = 0;
        memory.CopyTo(output);
    }

    static void Utf8(Stream output, string text) => output.Write(new UTF8Encoding(false).GetBytes(text));

    static void Docx(Stream output, List<WordParagraph> paragraphs)
    {
        using var document = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(Enumerable.Range(1, 6).Select(n => new Style(
            new StyleName { Val = "heading " + n },
            new StyleParagraphProperties(new OutlineLevel { Val = n - 1 }),
            new StyleRunProperties(new Bold(), new FontSize { Val = (36 - 4 * Math.Min(n, 4)).ToString() }))
        { Type = StyleValues.Paragraph, StyleId = "Heading" + n }));
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
            new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }, new LevelText { Val = "•" },
                new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" })) { LevelIndex = 0 })
            { AbstractNumberId = 1 },
            new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
        main.Document = new Document(new Body(paragraphs.Select(p =>
        {
            var paragraph = new Paragraph(new Run(new Text(p.Text) { Space = SpaceProcessingModeValues.Preserve }));
            if (p.Level > 0) paragraph.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" + p.Level }));
            else if (p.ListItem)
                paragraph.PrependChild(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })));
            return paragraph;
        })));
    }

    static void Odt(Stream output, List<WordParagraph> paragraphs)
    {
        XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0", text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        var body = new XElement(office + "text");
        foreach (var p in paragraphs)
        {
            if (p.Level > 0)
                body.Add(new XElement(text + "h", new XAttribute(text + "outline-level", p.Level),
                    new XAttribute(text + "style-name", "Heading_20_" + p.Level), p.Text));
            else if (!p.ListItem) body.Add(new XElement(text + "p", p.Text));
            else
            {
                // Neighbouring items share one list.
                if (body.LastNode is not XElement { Name.LocalName: "list" } list) body.Add(list = new XElement(text + "list"));
                list.Add(new XElement(text + "list-item", new XElement(text + "p", p.Text)));
            }
        }
        var content = new XElement(office + "document-content", new XAttribute(XNamespace.Xmlns + "office", office),
            new XAttribute(XNamespace.Xmlns + "text", text), new XAttribute(office + "version", "1.2"), new XElement(office + "body", body));
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        // The mimetype comes first and unpacked, as ODF readers look for it there.
        void Entry(string name, string value, CompressionLevel level = CompressionLevel.Optimal)
        {
            using var stream = zip.CreateEntry(name, level).Open();
            Utf8(stream, value);
        }
        Entry("mimetype", "application/vnd.oasis.opendocument.text", CompressionLevel.NoCompression);
        Entry("META-INF/manifest.xml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <manifest:manifest xmlns:manifest="urn:oasis:names:tc:opendocument:xmlns:manifest:1.0" manifest:version="1.2">
             <manifest:file-entry manifest:full-path="/" manifest:media-type="application/vnd.oasis.opendocument.text"/>
             <manifest:file-entry manifest:full-path="content.xml" manifest:media-type="text/xml"/>
            </manifest:manifest>
            """);
        Entry("content.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + content.ToString(SaveOptions.DisableFormatting));
    }

    static string Rtf(List<WordParagraph> paragraphs)
    {
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Helvetica;}}");
        foreach (var p in paragraphs)
        {
            rtf.Append(p.Level > 0 ? $@"\pard\plain\outlinelevel{p.Level - 1}\b\fs{36 - 4 * Math.Min(p.Level, 4)} "
                : p.ListItem ? @"\pard\plain{\pntext\bullet\tab}{\*\pn\pnlvlblt{\pntxtb\bullet}}\fi-360\li720 " : @"\pard\plain ");
            foreach (var c in p.Text)
                rtf.Append(c switch
                {
                    '\\' or '{' or '}' => "\\" + c,
                    '\t' => @"\tab ",
                    > (char)127 => $@"\u{(short)c}?",
                    _ => c.ToString(),
                });
            rtf.Append("\\par\n");
        }
        return rtf.Append('}').ToString();
    }

    static string Html(List<WordParagraph> paragraphs)
    {
        var html = new StringBuilder("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>")
            .Append(WebUtility.HtmlEncode(paragraphs.FirstOrDefault(p => p.Level > 0)?.Text ?? "")).Append("</title></head>\n<body>\n");
        for (int i = 0; i < paragraphs.Count; i++)
        {
            var p = paragraphs[i];
            var text = WebUtility.HtmlEncode(p.Text);
            if (p.ListItem && (i == 0 || !paragraphs[i - 1].ListItem)) html.Append("<ul>\n");
            html.Append(p.Level > 0 ? $"<h{p.Level}>{text}</h{p.Level}>\n" : p.ListItem ? $"<li>{text}</li>\n" : $"<p>{text}</p>\n");
            if (p.ListItem && (i == paragraphs.Count - 1 || !paragraphs[i + 1].ListItem)) html.Append("</ul>\n");
        }
        return html.Append("</body>\n</html>\n").ToString();
    }

    /// <summary>One line a paragraph, a blank line between blocks; list items stay together.</summary>
    static string Lines(List<WordParagraph> paragraphs, Func<WordParagraph, string> mark, Func<string, string> escape)
    {
        var text = new StringBuilder();
        for (int i = 0; i < paragraphs.Count; i++)
        {
            if (i > 0 && !(paragraphs[i].ListItem && paragraphs[i - 1].ListItem)) text.Append('\n');
            text.Append(mark(paragraphs[i])).Append(escape(paragraphs[i].Text)).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>Markdown's marks in the text are escaped, so a paragraph never reads back as a heading or list.</summary>
    static string Escape(string text)
    {
        text = text.Replace("\\", "\\\\").Replace("*", "\\*").Replace("_", "\\_").Replace("`", "\\`").Replace("[", "\\[");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^(\d+)([.)])", @"$1\$2");
        return text.Length > 0 && "#-+>".Contains(text[0]) ? "\\" + text : text;
    }
}
