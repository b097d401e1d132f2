// Stand-in for Syncfusion.DocIO and its PDF renderer: Word-family documents.
namespace Syncfusion.DocIO
{
    public enum FormatType { Automatic, Docx, Rtf, Odt, Txt, Markdown, Html }
}

namespace Syncfusion.DocIO.DLS
{
    public sealed class WordDocument : IDisposable
    {
        public WordDocument(Stream stream, FormatType format) => throw new NotImplementedException("issue 5");
        public void Save(Stream stream, FormatType format) => throw new NotImplementedException("issue 5");
        public void Dispose() { }
    }
}

namespace Syncfusion.DocIORenderer
{
    using Syncfusion.DocIO.DLS;
    using Syncfusion.Pdf;

    public sealed class DocIORenderer : IDisposable
    {
        public PdfDocument ConvertToPDF(WordDocument document) => throw new NotImplementedException("issue 5");
        public void Dispose() { }
    }
}
