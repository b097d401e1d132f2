// Stand-in for Syncfusion.DocIO and its PDF renderer: Word-family documents.
namespace Syncfusion.DocIO
{
    public enum FormatType { Automatic, Docx, Rtf, Odt, Txt, Markdown, Html }
}

namespace Syncfusion.DocIO.DLS
{
    /// <summary>A document as its paragraphs: headings, list items and plain text.</summary>
    public sealed class WordDocument : IDisposable
    {
        internal IReadOnlyList<WordParagraph> Paragraphs { get; }

        /// <summary>Automatic tells DOCX, RTF and old .doc files apart by their first bytes.</summary>
        public WordDocument(Stream stream, FormatType format) => Paragraphs = WordReader.Read(stream, format);

        public void Save(Stream stream, FormatType format) => WordWriter.Write(stream, format, Paragraphs);
        public void Dispose() { }
    }
}

namespace Syncfusion.DocIORenderer
{
    using Syncfusion.DocIO.DLS;
    using Syncfusion.Pdf;

    public sealed class DocIORenderer : IDisposable
    {
        /// <summary>Paragraphs wrapped on A4 pages; headings larger and bold, list items bulleted.</summary>
        public PdfDocument ConvertToPDF(WordDocument document)
        {
            var layout = new PdfLayout();
            foreach (var p in document.Paragraphs)
            {
                if (p.Level > 0) layout.Flow(p.Text, 22 - 2 * Math.Min(p.Level, 4), bold: true);
                else if (p.ListItem) layout.Flow("• " + p.Text, 11, indent: 14);
                else layout.Flow(p.Text, 11);
            }
            return layout.Finish();
        }

        public void Dispose() { }
    }
}
