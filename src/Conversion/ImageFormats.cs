using System.IO;

namespace Wheel.Conversion;

/// <summary>
/// The formats the converter understands, as output targets and as recognised input extensions.
/// </summary>
public static class ImageFormats
{
    public static readonly ImageTarget Png = new("PNG", "png");
    public static readonly ImageTarget Jpg = new("JPG", "jpg");
    public static readonly ImageTarget Webp = new("WEBP", "webp");
    public static readonly ImageTarget Pdf = new("PDF", "pdf");
    public static readonly ImageTarget Gif = new("GIF", "gif");
    public static readonly ImageTarget Tiff = new("TIFF", "tiff");
    public static readonly ImageTarget Bmp = new("BMP", "bmp");
    public static readonly ImageTarget Ico = new("ICO", "ico");

    /// <summary>
    /// Order here is the order the targets are offered in; every entry's Extension must have a case
    /// in ImageConverter.Save or converting to it fails.
    /// </summary>
    public static IReadOnlyList<ImageTarget> Targets { get; } = [Png, Jpg, Webp, Pdf, Gif, Tiff, Bmp, Ico];

    // Input file extensions, each mapped to the format it identifies.
    private static readonly Dictionary<string, string> InputFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "png",
        [".jpg"] = "jpg",
        [".jpeg"] = "jpg",
        [".jfif"] = "jpg",
        [".jpe"] = "jpg",
        [".webp"] = "webp",
        [".gif"] = "gif",
        [".bmp"] = "bmp",
        [".dib"] = "bmp",
        [".tif"] = "tiff",
        [".tiff"] = "tiff",
        [".ico"] = "ico",
        [".heic"] = "heic",
        [".heif"] = "heic",
        [".hif"] = "heic",
        [".avif"] = "avif",
        [".jxr"] = "jxr",
        [".wdp"] = "jxr",
    };

    /// <summary>Whether <paramref name="path"/> is an existing file with a recognised image extension.</summary>
    public static bool IsImage(string path) => File.Exists(path) && InputFormats.ContainsKey(Path.GetExtension(path));

    /// <summary>The file extension the format identifies, folded to one per format (.jpeg is jpg).</summary>
    public static string? FormatOf(string path) =>
        InputFormats.TryGetValue(Path.GetExtension(path), out var format) ? format : null;
}
