// Stand-in for Syncfusion.Pdf and its PDF-to-picture converter: the PDF document, its options and its
// security settings. PDFsharp opens, encrypts and saves, PdfPig reads page text, PDFtoImage draws pages.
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
    using System.Runtime.InteropServices;
    using PdfSharp.Pdf;
    using PdfSharp.Pdf.IO;
    using SkiaSharp;
    using Syncfusion.Licensing;
    using Syncfusion.Pdf.Security;
    using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
    using Pig = UglyToad.PdfPig;
    using SharpDocument = PdfSharp.Pdf.PdfDocument;

    /// <summary>An existing PDF, opened to read its pages, compress, lock or unlock it.</summary>
    public sealed class PdfLoadedDocument : IDisposable
    {
        readonly byte[] _bytes;
        readonly string? _password;
        readonly SharpDocument _document;
        Pig.PdfDocument? _text;

        public PdfLoadedDocument(Stream stream) : this(stream, null) { }

        /// <summary>Opens for changes with the owner password; a file that only the user password (or
        /// none) opens is read and its pages copied into a new document. Anything else is refused.</summary>
        public PdfLoadedDocument(Stream stream, string? password)
        {
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); _bytes = copy.ToArray(); }
            _password = password;
            _document = Open(PdfDocumentOpenMode.Modify) ?? CopyPages(Open(PdfDocumentOpenMode.Import)
                ?? throw new PdfInvalidPasswordException(password is null ? "A password is needed to open the PDF." : "The password is wrong."));
            Pages = Enumerable.Range(1, _document.PageCount).Select(number => new PdfLoadedPage(this, number)).ToArray();
        }

        public IReadOnlyList<PdfLoadedPage> Pages { get; }
        public PdfFileStructure FileStructure { get; } = new();
        public PdfSecurity Security { get; } = new();

        /// <summary>The file as PdfPig reads it, for page text.</summary>
        internal Pig.PdfDocument Text => _text ??= Pig.PdfDocument.Open(_bytes, new Pig.ParsingOptions { Password = _password ?? "" });

        /// <summary>Re-encodes the pictures as JPEG where that is smaller and compresses every stream
        /// left uncompressed; text and fonts stay as they are.</summary>
        public void Compress(PdfCompressionOptions options)
        {
            var objects = _document.Internals.GetAllObjects().OfType<PdfDictionary>().Where(o => o.Stream is not null).ToList();
            var images = objects.Where(o => o.Elements.GetName("/Subtype") == "/Image").ToList();
            // Soft masks hold transparency and must stay grey and lossless.
            var masks = images.Select(i => i.Elements.GetReference("/SMask")?.Value).ToHashSet();
            if (options.CompressImages)
                foreach (var image in images.Where(i => !masks.Contains(i)))
                    Reencode(image, options.ImageQuality);
            if (options.RemoveMetadata)
                _document.Internals.Catalog.Elements.Remove("/Metadata");
            if (!options.OptimizePageContents) return;
            _document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            foreach (var item in objects) item.Stream.Zip();
        }

        /// <summary>Writes a whole new file, encrypted with the passwords Security holds (none: unencrypted),
        /// and with the trial notice in the document information.</summary>
        public void Save(Stream stream)
        {
            var handler = _document.SecurityHandler;
            if (Security.UserPassword.Length == 0 && Security.OwnerPassword.Length == 0)
                handler.SetEncryptionToNoneAndResetPasswords();
            else
            {
                handler.UserPassword = Security.UserPassword;
                handler.OwnerPassword = Security.OwnerPassword;
                if (Security.Algorithm == PdfEncryptionAlgorithm.RC4)
                    handler.SetEncryptionToV2(Security.KeySize == PdfEncryptionKeySize.Key40Bit ? 40 : 128);
                else if (Security.KeySize == PdfEncryptionKeySize.Key256Bit) handler.SetEncryptionToV5();
                else handler.SetEncryptionToV4UsingAES();
                var settings = _document.SecuritySettings;
                settings.PermitPrint = Security.Permissions.HasFlag(PdfPermissionsFlags.Print);
                settings.PermitFullQualityPrint = Security.Permissions.HasFlag(PdfPermissionsFlags.FullQualityPrint);
                settings.PermitModifyDocument = Security.Permissions.HasFlag(PdfPermissionsFlags.EditContent);
                settings.PermitExtractContent = Security.Permissions.HasFlag(PdfPermissionsFlags.CopyContent);
            }
            _document.Info.Elements.SetString("/TrialNotice", SyncfusionLicenseProvider.TrialNotice);
            _document.Save(stream, false);
        }

        public void Dispose()
        {
            _text?.Dispose();
            _document.Dispose();
        }

        /// <summary>Null when the password is missing or wrong for this mode.</summary>
        SharpDocument? Open(PdfDocumentOpenMode mode) =>
            PdfReader.Open(new MemoryStream(_bytes), _password, mode, asked => asked.Abort = true);

        static SharpDocument CopyPages(SharpDocument source)
        {
            var copy = new SharpDocument();
            foreach (var page in source.Pages) copy.AddPage(page);
            source.Dispose();
            return copy;
        }

        /// <summary>Replaces a JPEG or an 8-bit RGB or grey picture by a JPEG at the quality, if smaller.</summary>
        static void Reencode(PdfDictionary image, int quality)
        {
            var elements = image.Elements;
            var filter = elements["/Filter"] is PdfArray { Elements.Count: 1 } one ? one.Elements[0] : elements["/Filter"];
            if (elements.GetBoolean("/ImageMask") || elements.ContainsKey("/Decode")) return;
            using var bitmap = filter?.ToString() == "/DCTDecode" ? SKBitmap.Decode(image.Stream.Value)
                : filter is null || filter.ToString() == "/FlateDecode" ? Pixels(image) : null;
            if (bitmap is null) return;
            using var rgb = bitmap.Copy(SKColorType.Rgba8888);
            using var jpeg = rgb?.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (jpeg is null || jpeg.Size >= image.Stream.Length) return;
            image.Stream.Value = jpeg.ToArray();
            elements.SetName("/Filter", "/DCTDecode");
            elements.Remove("/DecodeParms");
            elements.SetName("/ColorSpace", "/DeviceRGB");
            elements.SetInteger("/BitsPerComponent", 8);
        }

        /// <summary>Raw 8-bit samples, one (grey) or three (RGB) a pixel; null for anything else.</summary>
        static SKBitmap? Pixels(PdfDictionary image)
        {
            var elements = image.Elements;
            int width = elements.GetInteger("/Width"), height = elements.GetInteger("/Height");
            var space = elements.GetValue("/ColorSpace");
            var channels = space?.ToString() switch
            {
                "/DeviceRGB" => 3,
                "/DeviceGray" => 1,
                _ => space is PdfArray { Elements.Count: 2 } icc && icc.Elements.GetName(0) == "/ICCBased"
                    ? (icc.Elements.GetObject(1) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0 : 0,
            };
            if (channels is not (1 or 3) || elements.GetInteger("/BitsPerComponent") != 8) return null;
            var samples = image.Stream.UnfilteredValue;
            if (samples.Length < width * height * channels) return null;
            var rgba = new byte[width * height * 4];
            for (int i = 0, j = 0; i < rgba.Length; i += 4, j += channels)
            {
                rgba[i] = samples[j];
                rgba[i + 1] = samples[j + channels / 3];
                rgba[i + 2] = samples[j + 2 * (channels / 3)];
                rgba[i + 3] = 255;
            }
            var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            Marshal.Copy(rgba, 0, bitmap.GetPixels(), rgba.Length);
            return bitmap;
        }
    }

    /// <summary>A page of a loaded PDF.</summary>
    public sealed class PdfLoadedPage
    {
        readonly PdfLoadedDocument _document;
        readonly int _number;

        internal PdfLoadedPage(PdfLoadedDocument document, int number) => (_document, _number) = (document, number);

        /// <summary>The page's text in reading order, a line of the page a line of text.</summary>
        public string ExtractText() => ContentOrderTextExtractor.GetText(_document.Text.GetPage(_number));
    }
}

namespace Syncfusion.PdfToImageConverter
{
#pragma warning disable CA1416 // PDFium is served for Windows, Linux and macOS, where the program and its tests run.
    using PDFtoImage;
    using SkiaSharp;

    /// <summary>Draws the pages of a PDF as PNG pictures, through PDFium.</summary>
    public sealed class PdfToImageConverter : IDisposable
    {
        /// <summary>Pages are drawn at 150 dots an inch.</summary>
        const int Dpi = 150;
        byte[] _pdf = [];

        public int PageCount => Conversion.GetPageCount(_pdf);

        public void Load(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _pdf = copy.ToArray();
        }

        public Stream Convert(int pageIndex, bool keepTransparency, bool isSkipAnnotations)
        {
            var png = new MemoryStream();
            Conversion.SavePng(png, _pdf, pageIndex, options: new RenderOptions(Dpi: Dpi, WithAnnotations: !isSkipAnnotations,
                BackgroundColor: keepTransparency ? SKColors.Transparent : SKColors.White));
            png.Position = 0;
            return png;
        }

        public void Dispose() { }
    }
}
