// Part of the Syncfusion stand-in (DocIO): reads Word-family files into paragraphs.
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using Syncfusion.Licensing;

namespace Syncfusion.DocIO.DLS;

/// <summary>
/// DOCX (and DOCM, DOTX) through OpenXml, HTML through HtmlAgilityPack, Markdown and RTF by way of HTML,
/// plain text by lines. The trial notice an earlier save added is left out, so it never piles up.
/// </summary>
internal static class WordReader
{
    static readonly HashSet<string> Blocks = ["html", "body", "div", "p", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol",
        "li", "pre", "blockquote", "table", "tbody", "thead", "tr", "td", "th", "section", "article", "header", "footer",
        "main", "nav", "hr"];

    public static List<WordParagraph> Read(Stream stream, FormatType format)
    {
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        bytes.Position = 0;
        if (format is FormatType.Txt)
            return [.. Text(bytes).Split('\n').Select(line => Clean(0, false, line)).OfType<WordParagraph>()];
        if (format is FormatType.Markdown) return Html(Markdig.Markdown.ToHtml(Text(bytes)));
        if (format is FormatType.Html) return Html(Text(bytes));
        var head = bytes.GetBuffer().AsSpan(0, (int)Math.Min(8, bytes.Length));
        if (head.StartsWith("PK"u8)) return Docx(bytes);
        if (head.StartsWith(@"{\rtf"u8))
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The info group is left out: RtfPipe reads its dates, and LibreOffice writes zeros there
            // when a document has none. Latin-1 keeps every byte as it is.
            var rtf = Regex.Replace(Encoding.Latin1.GetString(bytes.ToArray()),
                @"\{\\info(?>[^{}\\]|\\[\s\S]|(?<open>\{)|(?<-open>\}))*(?(open)(?!))\}", "");
            return Html(RtfPipe.Rtf.ToHtml(new MemoryStream(Encoding.Latin1.GetBytes(rtf))));
        }
        if (head.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }))
            throw new NotSupportedException("old Word .doc files can't be read here; save it as DOCX first");
        throw new NotSupportedException("not a Word document");
    }

    static string Text(Stream bytes) => new StreamReader(bytes, Encoding.UTF8).ReadToEnd();

    static List<WordParagraph> Docx(Stream bytes)
    {
        using var document = WordprocessingDocument.Open(bytes, false);
        var main = document.MainDocumentPart ?? throw new InvalidDataException("the document has no body");
        // Style names, not ids, tell headings apart: ids are translated in other languages' Word.
        var names = main.StyleDefinitionsPart?.Styles?.Elements<Style>()
            .Where(s => s.StyleId?.Value is not null)
            .ToDictionary(s => s.StyleId!.Value!, s => s.StyleName?.Val?.Value ?? s.StyleId!.Value!) ?? [];
        var result = new List<WordParagraph>();
        foreach (var paragraph in main.Document?.Body?.Descendants<Paragraph>() ?? [])
        {
            var properties = paragraph.ParagraphProperties;
            var id = properties?.ParagraphStyleId?.Val?.Value ?? "";
            var name = names.GetValueOrDefault(id, id);
            var heading = Regex.Match(name, @"^heading\s*([1-6])$", RegexOptions.IgnoreCase);
            int level = heading.Success ? heading.Groups[1].Value[0] - '0'
                : name.Equals("title", StringComparison.OrdinalIgnoreCase) ? 1
                : properties?.OutlineLevel?.Val?.Value is int outline and < 6 ? outline + 1 : 0;
            bool item = properties?.NumberingProperties is not null || name.StartsWith("list", StringComparison.OrdinalIgnoreCase);
            var text = string.Concat(paragraph.Descendants().Select(e => e is Text t ? t.Text : e is TabChar ? "\t" : ""));
            if (Clean(level, item && level == 0, text) is { } kept) result.Add(kept);
        }
        return result;
    }

    static List<WordParagraph> Html(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        var result = new List<WordParagraph>();
        Walk(document.DocumentNode, result);
        return result;
    }

    /// <summary>Headings, list items and paragraphs in document order; loose inline text between blocks is a paragraph.</summary>
    static void Walk(HtmlNode node, List<WordParagraph> into)
    {
        var loose = new StringBuilder();
        void Flush()
        {
            Add(into, 0, false, loose.ToString());
            loose.Clear();
        }
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Comment || child.Name is "script" or "style" or "head") continue;
            if (child.Name == "br") loose.Append(' ');
            if (child.NodeType == HtmlNodeType.Text || !Blocks.Contains(child.Name))
            {
                loose.Append(child.InnerText);
                continue;
            }
            Flush();
            if (child.Name is ['h', >= '1' and <= '6'])
                Add(into, child.Name[1] - '0', false, child.InnerText);
            else if (child.Name == "li")
            {
                // A nested list is its own items, after this one.
                Add(into, 0, true, string.Concat(child.ChildNodes.Where(c => c.Name is not ("ul" or "ol")).Select(c => c.InnerText)));
                foreach (var list in child.ChildNodes.Where(c => c.Name is "ul" or "ol")) Walk(list, into);
            }
            else if (child.Name == "p") Add(into, 0, false, child.InnerText);
            else Walk(child, into);
        }
        Flush();
    }

    static void Add(List<WordParagraph> into, int level, bool item, string html)
    {
        if (Clean(level, item, HtmlEntity.DeEntitize(html)) is { } kept) into.Add(kept);
    }

    /// <summary>Whitespace folded to single spaces; null for an empty paragraph or the trial notice.</summary>
    static WordParagraph? Clean(int level, bool item, string text)
    {
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Length == 0 || text == SyncfusionLicenseProvider.TrialNotice ? null : new(level, item, text);
    }
}
