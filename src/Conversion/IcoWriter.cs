using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wheel.Conversion;

/// <summary>
/// Writes a Windows icon: the picture at 16, 32, 48 and 256 pixels, each fitted into its square
/// on a transparent ground and stored as PNG, which Windows reads in icons since Vista.
/// </summary>
public static class IcoWriter
{
    static readonly int[] Sizes = [16, 32, 48, 256];

    public static void Write(BitmapSource bgra, Stream output)
    {
        var images = Sizes.Select(size => Png(Fit(bgra, size))).ToList();
        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
        // ICONDIR: reserved, type 1 (icon), number of images.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)images.Count);
        // The pictures follow the 6-byte header and one 16-byte entry each.
        int offset = 6 + 16 * images.Count;
        for (int i = 0; i < images.Count; i++)
        {
            // A width or height of 256 is written as 0.
            writer.Write((byte)(Sizes[i] % 256));
            writer.Write((byte)(Sizes[i] % 256));
            writer.Write((byte)0);        // no palette
            writer.Write((byte)0);        // reserved
            writer.Write((ushort)1);      // colour planes
            writer.Write((ushort)32);     // bits per pixel
            writer.Write(images[i].Length);
            writer.Write(offset);
            offset += images[i].Length;
        }
        foreach (var image in images) writer.Write(image);
    }

    /// <summary>The picture scaled to fit a square of the size, centred, keeping its shape.</summary>
    static BitmapSource Fit(BitmapSource image, int size)
    {
        double scale = Math.Min((double)size / image.PixelWidth, (double)size / image.PixelHeight);
        double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
            dc.DrawImage(image, new Rect((size - w) / 2, (size - h) / 2, w, h));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    static byte[] Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
