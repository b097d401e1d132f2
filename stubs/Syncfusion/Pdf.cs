// Stand-in for Syncfusion.Pdf: the PDF document, its options and its security settings.
namespace Syncfusion.Pdf
{
    /// <summary>The open or save failed because the password is missing or wrong.</summary>
    public sealed class PdfInvalidPasswordException(string message) : Exception(message);

    public sealed class PdfCompressionOptions
    {
        public bool CompressImages { get; set; }
        public int ImageQuality { get; set; }
        public bool OptimizeFont { get; set; }
        public bool OptimizePageContents { get; set; }
        public bool RemoveMetadata { get; set; }
    }

    public sealed class PdfFileStructure
    {
        public bool IncrementalUpdate { get; set; } = true;
    }

    /// <summary>A PDF made by one of the renderers.</summary>
    public sealed class PdfDocument : IDisposable
    {
        readonly byte[] _bytes;

        internal PdfDocument(byte[] bytes) => _bytes = bytes;

        public void Save(Stream stream) => stream.Write(_bytes);
        public void Dispose() { }
    }
}

namespace Syncfusion.Pdf.Security
{
    public enum PdfEncryptionAlgorithm { RC4, AES }
    public enum PdfEncryptionKeySize { Key40Bit, Key128Bit, Key256Bit }
    public enum PdfEncryptionOptions { EncryptAllContents }

    [Flags]
    public enum PdfPermissionsFlags
    {
        Default = 0,
        Print = 1,
        EditContent = 2,
        CopyContent = 4,
        FullQualityPrint = 8,
    }

    public sealed class PdfSecurity
    {
        public PdfEncryptionAlgorithm Algorithm { get; set; }
        public PdfEncryptionKeySize KeySize { get; set; }
        public string UserPassword { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        public PdfPermissionsFlags Permissions { get; set; }
        public PdfEncryptionOptions EncryptionOptions { get; set; }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    using Syncfusion.Pdf.Security;

    /// <summary>An existing PDF, opened to read its pages, compress, lock or unlock it.</summary>
    public sealed class PdfLoadedDocument : IDisposable
    {
        public PdfLoadedDocument(Stream stream) => throw new NotImplementedException("issue 4");
        public PdfLoadedDocument(Stream stream, string password) => throw new NotImplementedException("issue 4");

        public IReadOnlyList<PdfLoadedPage> Pages => throw new NotImplementedException("issue 4");
        public PdfFileStructure FileStructure { get; } = new();
        public PdfSecurity Security { get; } = new();

        public void Compress(PdfCompressionOptions options) => throw new NotImplementedException("issue 4");
        public void Save(Stream stream) => throw new NotImplementedException("issue 4");
        public void Dispose() { }
    }

    public sealed class PdfLoadedPage
    {
        public string ExtractText() => throw new NotImplementedException("issue 4");
    }
}

namespace Syncfusion.PdfToImageConverter
{
    /// <summary>Draws the pages of a PDF as PNG pictures.</summary>
    public sealed class PdfToImageConverter : IDisposable
    {
        public int PageCount => throw new NotImplementedException("issue 4");
        public void Load(Stream stream) => throw new NotImplementedException("issue 4");
        public Stream Convert(int pageIndex, bool keepTransparency, bool isSkipAnnotations) => throw new NotImplementedException("issue 4");
        public void Dispose() { }
    }
}
