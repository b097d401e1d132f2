using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace Wheel.UI;

/// <summary>Liquid Glass rendering: the frost behind the glassy surfaces.
/// A BitBlt capture of the screen is blurred and colour-graded with SkiaSharp.</summary>
public static class Glass
{
    /// <summary>Capture behind an element at physical pixels, frosted.</summary>
    public static BitmapSource? CaptureBehind(FrameworkElement element, bool dark)
    {
        var source = PresentationSource.FromVisual(element);
        var target = source?.CompositionTarget;
        if (target is null || element.ActualWidth < 1) return null;
        double dpi = target.TransformToDevice.M11;
        var origin = element.PointToScreen(new System.Windows.Point(0, 0));
        // PointToScreen already returns device pixels, so only the size is scaled by the DPI
        // factor; at 150% a 200-unit-wide element captures 300 pixels.
        return Capture((int)origin.X, (int)origin.Y,
            (int)Math.Round(element.ActualWidth * dpi),
            (int)Math.Round(element.ActualHeight * dpi), dark);
    }

    /// <summary>Screen capture at physical pixels, frosted. Returns null on any
    /// failure (zero or tiny area, capture error). Callers keep their previous frost.</summary>
    public static BitmapSource? Capture(int left, int top, int width, int height,
        bool dark)
    {
        var bgra = CaptureSharp(left, top, width, height);
        if (bgra is null) return null;
        return Frost(bgra, dark);
    }

    public static BitmapSource? CaptureSharp(int left, int top, int width, int height)
    {
        // Areas under 8 pixels on a side are refused, which keeps the quarter-resolution work size
        // in Frost at its 8-pixel floor without upscaling a sliver.
        if (width < 8 || height < 8) return null;
        try
        {
            using var bmp = new System.Drawing.Bitmap(width, height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height),
                    System.Drawing.CopyPixelOperation.SourceCopy);
            // The locked memory is read in place by BitmapSource.Create, which copies it, so
            // unlocking in the finally block after Create is the required order.
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var frame = BitmapSource.Create(width, height, 96, 96,
                    PixelFormats.Pbgra32, null, data.Scan0, data.Stride * height,
                    data.Stride);
                // Frozen so the frame can be handed across threads and used by WPF brushes.
                frame.Freeze();
                return frame;
            }
            finally { bmp.UnlockBits(data); }
        }
        catch (Exception ex)
        {
            // Every capture failure ends here as null; callers treat null as "keep the previous
            // frost".
            Core.Log.Write($"Glass capture failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Frost straight off a bitmap's locked memory: Skia reads the
    /// pixels in place, shrinks them, then blurs, saturates and brightens them
    /// back up to full size.</summary>
    public static BitmapSource Frost(System.Drawing.Bitmap source, bool dark)
    {
        int w = source.Width;
        int h = source.Height;
        var data = source.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            using var skSrc = new SKBitmap();
            // The GDI bitmap is premultiplied but Skia is told Unpremul, so it is installed
            // without a copy and read directly from the locked scan memory, which must stay locked
            // until the draw finishes.
            skSrc.InstallPixels(new SKImageInfo(w, h, SKColorType.Bgra8888,
                SKAlphaType.Unpremul), data.Scan0, data.Stride);
            // work at quarter resolution, then upscale (bilinear): the
            // frost is a soft blur, so detail beyond 1/4 res is wasted cost
            int workW = Math.Max(8, w / 4);
            // A 100×40 capture works at 25×10; a 20×20 capture works at 8×8 rather than 5×5.
            int workH = Math.Max(8, h / 4);
            using var work = skSrc.Resize(new SKImageInfo(workW, workH,
                    SKColorType.Bgra8888, SKAlphaType.Premul),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                ?? throw new InvalidOperationException("resize failed");
            using var srcImage = SKImage.FromBitmap(work);
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info)
                ?? throw new InvalidOperationException("no surface");
            // Sigma scales with the longer side, so the blur looks the same at any panel size: a
            // 680-pixel-wide panel gets sigma 20.
            float sigma = Math.Max(w, h) / 34f;
            using var blur = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
            using var grade = SKColorFilter.CreateColorMatrix(
                SaturateAndBrighten(1.8f, dark ? 0.82f : 1.06f));
            using var paint = new SKPaint { ImageFilter = blur, ColorFilter = grade };
            // Drawing the quarter-size image into the full rect is the bilinear upscale; blur and
            // grade run in the same draw.
            surface.Canvas.DrawImage(srcImage, new SKRect(0, 0, w, h),
                new SKSamplingOptions(SKFilterMode.Linear), paint);

            using var snapshot = surface.Snapshot();
            using var pixmap = snapshot.PeekPixels();
            // The snapshot's pixels are copied by Create before the snapshot and pixmap are
            // disposed at the end of this scope.
            var frost = BitmapSource.Create(w, h, 96, 96,
                PixelFormats.Pbgra32, null, pixmap.GetPixels(),
                pixmap.RowBytes * h, pixmap.RowBytes);
            frost.Freeze();
            return frost;
        }
        finally
        {
            // Unlocked even when Skia throws, so the caller's bitmap is never left locked.
            source.UnlockBits(data);
        }
    }

    /// <summary>Frost off a BitmapSource: converted to BGRA, copied into a GDI
    /// bitmap and frosted like a capture.</summary>
    public static BitmapSource Frost(BitmapSource picture, bool dark)
    {
        // Converted to straight Bgra32 and copied into a PArgb GDI bitmap without premultiplying;
        // for opaque pictures the two layouts match byte for byte.
        var src = new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth;
        int h = src.PixelHeight;
        using var gdi = new System.Drawing.Bitmap(w, h,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var data = gdi.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        src.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0,
            data.Stride * h, data.Stride);
        // Must unlock here because the other Frost overload locks the same bitmap again.
        gdi.UnlockBits(data);
        return Frost(gdi, dark);
    }

    /// <summary>Perceived brightness of a frost (0 dark → 1 light), sampled
    /// every seventh pixel.</summary>
    public static double Brightness(BitmapSource picture)
    {
        // Premultiplied input is read as is; on opaque frosts that equals straight BGRA.
        var bgra = picture.Format == PixelFormats.Pbgra32
                   || picture.Format == PixelFormats.Bgra32
            ? picture
            : new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        // The stride is exactly four bytes per pixel, so the buffer holds no row padding and the
        // step below walks pixels evenly across rows.
        int stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);
        double total = 0;
        int count = 0;
        // 4 bytes per pixel, BGRA order
        for (int i = 0; i < pixels.Length; i += 28)
        {
            // Rec. 709 luma weights on blue, green and red, giving a 0 to 1 value per sample.
            total += (0.0722 * pixels[i] + 0.7152 * pixels[i + 1] + 0.2126 * pixels[i + 2]) / 255.0;
            count++;
        }
        // An empty picture reports the neutral middle, 0.5.
        return count > 0 ? total / count : 0.5;
    }

    /// <summary>A translucent tint laid over the frost, stronger the more the
    /// backdrop leans against the palette, so text on the glass stays readable.</summary>
    public static Brush Tint(Palette palette, double brightness, bool card)
    {
        // lightBase grows as the backdrop gets lighter under a dark palette, or darker under a
        // light one, so a clashing backdrop gets more tint.
        double lightBase = palette.IsDark ? brightness : 1 - brightness;
        // Cards start more opaque but climb less; light card at brightness 0.2 gives 0.70 + 0.8 ×
        // 0.22 = 0.876, capped at 0.93 so some frost always shows.
        double alpha = Math.Clamp((card ? 0.70 : palette.IsDark ? 0.44 : 0.47) + lightBase * (card ? 0.22 : 0.42), 0, 0.93);
        var ink = palette.IsDark
            ? Color.FromRgb(0x10, 0x12, 0x18)
            : Color.FromRgb(0xE2, 0xE9, 0xF3);
        if (card && !palette.IsDark) ink = Color.FromRgb(0xF6, 0xF8, 0xFC);
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), ink.R, ink.G, ink.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>Colour matrix: saturation around Rec. 709 luma, then a brightness scale.</summary>
    private static float[] SaturateAndBrighten(float saturation, float brightness)
    {
        // Luma weights scaled by (1 − s); s = 1 gives the identity, s = 0 gives greyscale, s > 1
        // pushes colours away from grey.
        float r = 0.2126f * (1 - saturation);
        float g = 0.7152f * (1 - saturation);
        float b = 0.0722f * (1 - saturation);
        return
        [
            (r + saturation) * brightness, g * brightness, b * brightness, 0, 0,
            r * brightness, (g + saturation) * brightness, b * brightness, 0, 0,
            r * brightness, g * brightness, (b + saturation) * brightness, 0, 0,
            0, 0, 0, 1, 0,
        ];
    }
}

/// <summary>A glass surface: content in a rounded, stroked inner border over the
/// card background with a drop shadow. Once a frost is pushed in, it becomes the
/// background and the inner border takes a matching tint.</summary>
public sealed class GlassCard : Border
{
    private readonly Palette _p;
    private readonly Border _body;

    public GlassCard(Palette palette, UIElement content, double radius = 16,
        Thickness? padding = null)
    {
        _p = palette;
        CornerRadius = new CornerRadius(radius);
        Background = palette.Card;
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 22, ShadowDepth = 4, Direction = 270,
            Opacity = palette.ShadowOpacity,
        };
        _body = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderBrush = palette.CardStroke,
            BorderThickness = new Thickness(1),
            Padding = padding ?? new Thickness(14),
            Child = content,
        };
        Child = _body;

    }

    /// <summary>Push a frost the caller already made into the glass.</summary>
    public void SetBackdrop(BitmapSource frost)
    {
        // The frost replaces the plain card background; the body tint is recomputed from the new
        // frost's brightness so text keeps contrast.
        Background = new ImageBrush(frost) { Stretch = Stretch.Fill };
        _body.Background = Glass.Tint(_p, Glass.Brightness(frost), card: true);
    }

    /// <summary>Recapture what's behind the card and frost it; keeps the
    /// previous glass when the capture fails.</summary>
    public void RefreshGlass()
    {
        var frost = Glass.CaptureBehind(this, _p.IsDark);
        // Null means the capture failed or the card is too small, and the current glass is left
        // untouched.
        if (frost is null) return;
        Background = new ImageBrush(frost) { Stretch = Stretch.Fill };
        _body.Background = Glass.Tint(_p, Glass.Brightness(frost), card: true);
    }

}
