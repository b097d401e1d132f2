using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Wheel.Conversion;

/// <summary>
/// Converts images with WIC via WPF. Output formats WPF cannot produce directly (ico, webp,
/// pdf) are encoded manually from the decoded pixels.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ImageConverter
{
    // Formats handed to ffmpeg when neither WIC nor Skia can decode them.
    private static readonly HashSet<string> FFmpegFormats = new(StringComparer.OrdinalIgnoreCase) { "heic", "avif" };

    public static ConversionResult Convert(IReadOnlyList<string> inputs, ImageTarget target,
                                           string outputFolder, IProgress<(int done, int total)>? progress = null)
    {
        var outputs = new List<string>();
        var failures = new List<string>();

        // PDF output is one document, so many images fit into a single file.
        if (target == ImageFormats.Pdf && inputs.Count > 1)
        {
            ConvertToSinglePdf(inputs, outputFolder, progress, outputs, failures);
            return new ConversionResult(outputs, failures);
        }

        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            string? written = null;
            try
            {
                var image = Load(input);
                // Reserve a unique output name before writing, so no existing file is overwritten.
                using (var stream = OutputPaths.CreateUnique(input, target.Extension, outputFolder, out written!))
                    Save(image, target, stream);
                outputs.Add(written);
            }
            catch (Exception ex)
            {
                // Written is still null when CreateUnique itself threw, and TryDelete ignores
                // null, so a name reserved but left half-written is removed and nothing else.
                TryDelete(written);
                failures.Add($"{Path.GetFileName(input)}: {Describe(ex)}");
            }
            // Progress is reported for failures too, so the count always reaches the total.
            progress?.Report((i + 1, inputs.Count));
        }
        return new ConversionResult(outputs, failures);
    }

    private static void ConvertToSinglePdf(IReadOnlyList<string> inputs, string outputFolder,
                                           IProgress<(int done, int total)>? progress,
                                           List<string> outputs, List<string> failures)
    {
        string? written = null;
        try
        {
            var added = 0;
            // The combined PDF takes its name from the first input, even if that input later fails
            // to load.
            using (var stream = OutputPaths.CreateUnique(inputs[0], "pdf", outputFolder, out written!))
            {
                var pdf = new PdfWriter(stream);
                for (var i = 0; i < inputs.Count; i++)
                {
                    try
                    {
                        // Each page is flattened because PDF image pages here carry no alpha, so
                        // transparency would otherwise render black.
                        pdf.AddImagePage(FlattenOnWhite(Load(inputs[i])));
                        added++;
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"{Path.GetFileName(inputs[i])}: {Describe(ex)}");
                    }
                    progress?.Report((i + 1, inputs.Count));
                }
                // Finish runs even when every page failed, so the stream closes on a complete file
                // that is then deleted below.
                pdf.Finish();
            }

            // A pdf with no pages is worse than an error, it opens as a blank file.
            if (added > 0) outputs.Add(written);
            else TryDelete(written);
        }
        catch (Exception ex)
        {
            TryDelete(written);
            // Only the shared file failed here, so the line names no single input.
            failures.Add(Describe(ex));
        }
    }

    /// <summary>
    /// Loads a file as a non-indexed pixel buffer, applying the EXIF orientation in the pixels.
    /// </summary>
    public static BitmapSource Load(string path)
    {
        BitmapSource image;
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad reads the whole file before the stream is disposed at the end of this block;
            // a lazier cache option would leave the frame reading from a closed stream.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            image = ApplyOrientation(frame, ReadOrientation(frame));
        }
        catch (Exception wicException) when (wicException is NotSupportedException
                                             or FileFormatException or COMException) // WCODEC_UNSUPPORTED_FORMAT
        {
            // Skia first, ffmpeg as the last resort.
            image = LoadWithSkia(path) ?? LoadWithFFmpeg(path) ?? throw new NotSupportedException(
                "Windows can't read this image format", wicException);
        }
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // decoded it.
        image.Freeze();
        return image;
    }

    public static void Save(BitmapSource image, ImageTarget target, Stream output)
    {
        switch (target.Extension)
        {
            case "png":
                Encode(new PngBitmapEncoder(), ToBgra(image), output);
                break;
            case "jpg":
                // JPEG and BMP outputs keep no alpha, so they are flattened onto white; the others
                // keep transparency as Bgra32.
                Encode(new JpegBitmapEncoder { QualityLevel = 92 }, FlattenOnWhite(image), output);
                break;
            case "gif":
                Encode(new GifBitmapEncoder(), ToBgra(image), output);
                break;
            case "tiff":
                Encode(new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw }, ToBgra(image), output);
                break;
            case "bmp":
                Encode(new BmpBitmapEncoder(), FlattenOnWhite(image), output);
                break;
            case "webp":
                SaveWebp(ToBgra(image), output);
                break;
            case "ico":
                IcoWriter.Write(ToBgra(image), output);
                break;
            case "pdf":
                var pdf = new PdfWriter(output);
                pdf.AddImagePage(FlattenOnWhite(image));
                pdf.Finish();
                break;
            default:
                // Any extension not listed here, including one from a custom ImageTarget, fails
                // the file instead of writing nothing.
                throw new ArgumentOutOfRangeException(nameof(target), target.Extension, null);
        }
    }

    private static void Encode(BitmapEncoder encoder, BitmapSource image, Stream output)
    {
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(output);
    }

    public static BitmapSource ToBgra(BitmapSource image) =>
        image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

    /// <summary>
    /// Composites transparent pixels onto white, for outputs that keep no alpha channel.
    /// </summary>
    public static BitmapSource FlattenOnWhite(BitmapSource src)
    {
        // Converting to premultiplied first means fully transparent pixels arrive as zeros,
        // whatever colour they stored, and so flatten to pure white.
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // In premultiplied Bgra, compositing onto white is colour + (255 - alpha) per channel,
            // which never exceeds 255. Example: a half-transparent red pixel (0,0,128,128) becomes
            // (127,127,255).
            int inv = 255 - pixels[i + 3];           // premultiplied: add what's missing
            pixels[i] = (byte)(pixels[i] + inv);
            pixels[i + 1] = (byte)(pixels[i + 1] + inv);
            pixels[i + 2] = (byte)(pixels[i + 2] + inv);
        }
        // Bgr32 carries the flattened pixels with the alpha byte ignored, then Bgr24 drops that
        // padding byte so encoders see a format with no alpha at all.
        return new FormatConvertedBitmap(
            BitmapSource.Create(w, h, Dpi(src.DpiX), Dpi(src.DpiY), PixelFormats.Bgr32, null, pixels, stride),
            PixelFormats.Bgr24, null, 0);
    }

    /// <summary>
    /// Some files report a DPI of 0 or 1, which would give a page or print size far too large, so
    /// anything at or below 1 falls back to 96.
    /// </summary>
    private static double Dpi(double dpi) => dpi > 1 ? dpi : 96;

    /// <summary>Reads the EXIF orientation tag, 1 (normal) when absent or unreadable.</summary>
    private static ushort ReadOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("System.Photo.Orientation"))
                if (meta.GetQuery("System.Photo.Orientation") is ushort orientation) return orientation;
        }
        catch (Exception)
        {
            // A broken tag block is not a broken image, fall through to normal orientation.
        }
        return 1;
    }

    private static BitmapSource ApplyOrientation(BitmapSource image, ushort orientation)
    {
        var transforms = new TransformGroup();
        switch (orientation)
        {
            case 2: transforms.Children.Add(new ScaleTransform(-1, 1)); break;
            case 3: transforms.Children.Add(new RotateTransform(180)); break;
            case 4: transforms.Children.Add(new ScaleTransform(1, -1)); break;
            // Orientations 5 and 7 are the transposed cases: a quarter turn followed by a
            // horizontal mirror.
            case 5: transforms.Children.Add(new RotateTransform(90)); transforms.Children.Add(new ScaleTransform(-1, 1)); break;
            // Orientation 6 needs a 90 degree clockwise turn to display upright, 8 needs 270.
            case 6: transforms.Children.Add(new RotateTransform(90)); break;
            case 7: transforms.Children.Add(new RotateTransform(270)); transforms.Children.Add(new ScaleTransform(-1, 1)); break;
            case 8: transforms.Children.Add(new RotateTransform(270)); break;
            default: return image;
        }
        return new TransformedBitmap(image, transforms);
    }

    /// <summary>
    /// Decodes with SkiaSharp, null when the format is unsupported.
    /// </summary>
    private static BitmapSource? LoadWithSkia(string path)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;

        // Unpremul matches Bgra32 as WPF reads it, which is straight rather than premultiplied
        // alpha.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = SKBitmap.Decode(codec, info); // forces bgra8888, converting from e.g. rgb565
        // The decoded pixels are already in Bgra32, so no conversion is needed from here.
        return bitmap is null ? null : BitmapSource.Create(info.Width, info.Height, 96, 96,
            PixelFormats.Bgra32, null, bitmap.Bytes, bitmap.RowBytes);
    }

    /// <summary>
    /// Decodes heic/avif through ffmpeg. Null when the format is not in the set or
    /// ffmpeg yields no image.
    /// </summary>
    internal static BitmapSource? LoadWithFFmpeg(string path)
    {
        // The format comes from the file extension, not the contents, so a renamed heic is only
        // tried here if it keeps a heic or avif extension.
        var format = ImageFormats.FormatOf(path);
        if (format is null || !FFmpegFormats.Contains(format)) return null;

        var decoded = FFmpeg.DecodeImage(path);
        if (decoded is not { } value) return null;
        var (width, height, bgra) = value;

        var image = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, bgra, width * 4);
        image.Freeze();
        return image;
    }

    /// <summary>Reads the EXIF orientation tag from a file, 1 when absent or unreadable.</summary>
    public static ushort OrientationOf(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // DelayCreation and no cache read only the header and metadata, so the orientation can
            // be found without decoding the pixels.
            return ReadOrientation(BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0]);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or COMException)
        {
            // An unreadable file counts as normal orientation, matching ReadOrientation.
            return 1;
        }
    }

    /// <summary>
    /// Encodes via the Skia encoder, WIC won't produce WebP, but Skia already bundles one.
    /// </summary>
    public static void SaveWebp(BitmapSource bgra, Stream output, int quality = 90)
    {
        int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);
        using var image = SKImage.FromPixelCopy(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul), pixels, stride)
            ?? throw new InvalidOperationException("Couldn't prepare the image");
        // Quality is clamped to 1 to 100, the range the Skia encoder accepts.
        using var data = image.Encode(SKEncodedImageFormat.Webp, Math.Clamp(quality, 1, 100))
            ?? throw new InvalidOperationException("WebP encoding failed");
        data.SaveTo(output);
    }

    private static string Describe(Exception ex) => ex switch
    {
        NotSupportedException or FileFormatException => "not an image Windows can read",
        FileNotFoundException => "file not found",
        UnauthorizedAccessException => "no permission to read or write here",
        _ => ex.Message
    };

    /// <summary>
    /// Removes a file that was written but then failed. Best-effort, a file we no longer have
    /// permission to clean up isn't worth surfacing on top of the original failure.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
