using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Wheel.Tools;

/// <summary>
/// Braremex's built-in collection of beautiful, generated wallpapers. Every picture is drawn on the
/// spot from a handful of soft shapes and long gradients -- nothing is stored, and nothing reaches
/// out to the internet. Pick a category, pick a number, and the exact same picture appears again on
/// any computer.
/// </summary>
public static class Wallpapers
{
    /// <summary>The groups of pictures -- each one is a different kind of mood, and there are eight
    /// in every group.</summary>
    public static readonly string[] Categories =
        ["Swirl", "Flow", "Spring", "Sunset", "Radiant", "Midnight", "Pastel"];

    /// <summary>How many pictures are in each group.</summary>
    public const int PerCategory = 8;

    /// <summary>The pictures in one group, from the first to the last.</summary>
    public static IEnumerable<Wallpaper> In(string category) =>
        Enumerable.Range(0, PerCategory).Select(i => new Wallpaper(category, i));

    /// <summary>Every picture there is.</summary>
    public static IEnumerable<Wallpaper> All => Categories.SelectMany(In);

    /// <summary>Brings back the wallpaper you saved before (its id is like "Flow-3"). Returns
    /// nothing at all if the id isn't valid -- so a fake or renamed id can never cause trouble.</summary>
    public static Wallpaper? FromId(string? id)
    {
        if (id is null) return null;
        // Splits at the last dash so only the text after it is read as the index. A negative
        // number such as "Flow--1" still parses and is then rejected by the range check.
        var dash = id.LastIndexOf('-');
        if (dash < 0 || !int.TryParse(id[(dash + 1)..], out var index)) return null;
        var category = Categories.FirstOrDefault(c =>
            c.Equals(id[..dash], StringComparison.OrdinalIgnoreCase));
        // The category comes back in the spelling used in Categories, so "flow-3" and "Flow-3"
        // give the same Id and share cache entries.
        return category is not null && index is >= 0 and < PerCategory
            ? new Wallpaper(category, index) : null;
    }

    /// <summary>The color mood behind each group of pictures -- a handful of colors that belong
    /// together. Every group has eight of them, one for every picture in the group.</summary>
    private static readonly Dictionary<string, string[][]> Moods = new()
    {
        ["Swirl"] =
        [
            ["0A1B4D", "1E4FD8", "3E8BFF", "7CC4FF", "C9E6FF"], // deep ocean
            ["2B0A4A", "6B2BD9", "B05CFF", "FF7AC6", "FFC2E2"], // aurora
            ["3A0D0D", "C2361F", "FF6A3D", "FFA24C", "FFD9A0"], // sunset blaze
            ["052E2B", "0B7A6A", "1FC7A8", "8BEBCF", "E0FFF5"], // tropical
            ["1A1440", "3F2FB8", "6A5CFF", "FF8FB1", "FFD3C4"], // twilight
            ["082032", "0E5E8C", "18A0D8", "F6B04C", "FFE6B0"], // coastline
            ["2A0F1F", "8A1F4F", "E0457B", "FF9E6D", "FFE0C2"], // berry
            ["0F172A", "334155", "64748B", "CBD5E1", "F1F5F9"], // graphite
        ],
        ["Flow"] =
        [
            ["0B2A6F", "1E6FF0", "5AB4FF", "A8DAFF", "E8F4FF"], // deep sea
            ["2A0E5C", "6A3DE8", "B07CFF", "F0A6E8", "FFE3F4"], // nebula
            ["053B3A", "0E8C7F", "2FD1B8", "9BF0DF", "E6FFF8"], // emerald
            ["5A1408", "D9481C", "FF8A3D", "FFC27A", "FFF0DA"], // flame
            ["101828", "2E3A59", "5B6B95", "A3B1D6", "E6ECFA"], // arctic
            ["3B0A2A", "B0246A", "F0569A", "FFA3C7", "FFE6F0"], // magenta
            ["0A2342", "126782", "36A9C4", "FFC857", "FFF1CC"], // tidal
            ["1B1035", "3D2C8D", "916BBF", "F4B3C2", "FFF0E6"], // dusk
        ],
        ["Spring"] =
        [
            ["F4FBEF", "B9E8A0", "7CCB8A", "FFD6E8", "FFF3B0"], // meadow
            ["FFF7F0", "FFC2D1", "FF8FAB", "C3F0CA", "FFE5A3"], // peach blossom
            ["F2FBFF", "A7E3FF", "B9F5D8", "FFD9F0", "FFF6C2"], // morning
            ["FBFFF2", "D4F28C", "8FD694", "FFE08A", "FFB7C5"], // leafy
            ["FFF9F2", "FFD8A8", "FFB4A2", "B5EAD7", "E2F0CB"], // cherry
            ["F5F3FF", "CDB4FF", "A0E7E5", "FFC8DD", "FFF1B5"], // lavender
            ["F2FFF7", "9EE6C1", "56C596", "FFE6A7", "FF9F9F"], // fresh
            ["FFFDF2", "FFE97A", "A8E6CF", "FFAAA5", "DCEDC1"], // sunny
        ],
        ["Sunset"] =
        [
            ["1E1446", "6B2D8C", "E0457B", "FF8F5A", "FFD27A"], // violet dusk
            ["0F1C3F", "3A3F8F", "C2549D", "FF7E67", "FFC48C"], // classic
            ["2B0B3A", "8E2C5E", "F0544F", "FFA45B", "FFE08A"], // flamingo
            ["122A4A", "2E6E9E", "F3A15B", "FF6F59", "FFD1A1"], // blue hour
            ["301934", "7A2E62", "D9567A", "F7A072", "FDE2A7"], // rose
            ["0B1E33", "254E70", "8E5572", "F2A65A", "F9E0AE"], // golden
            ["1A1033", "4E2A84", "B33F83", "F56E6E", "FFB997"], // orchid
            ["2E1A47", "5C3C92", "E86A92", "FFB88C", "FFF0C9"], // sweet
        ],
        ["Radiant"] =
        [
            ["0B1B3A", "1E6FF0", "00D4FF", "8A5CFF", "FFFFFF"], // ocean bloom
            ["1A0533", "8A2BE2", "FF3CAC", "FFB86C", "FFFFFF"], // prism
            ["001F2E", "00B4D8", "48F0B0", "FFE45E", "FFFFFF"], // lagoon
            ["2A0A00", "FF5E1A", "FFB400", "FF3D7F", "FFFFFF"], // fusion
            ["0A0F2C", "4361EE", "4CC9F0", "F72585", "FFFFFF"], // neon citrus
            ["10002B", "7B2CBF", "C77DFF", "48BFE3", "FFFFFF"], // violet ray
            ["001A12", "00A86B", "C7F464", "00C2FF", "FFFFFF"], // jungle
            ["1F0318", "E01A4F", "F9C22E", "53B3CB", "FFFFFF"], // ruby gold
        ],
        ["Midnight"] =
        [
            ["05070F", "1E3A8A", "3B82F6", "7C3AED", "22D3EE"], // electric
            ["070510", "4C1D95", "9333EA", "EC4899", "6366F1"], // nightfall
            ["03100F", "065F46", "10B981", "0EA5E9", "A7F3D0"], // aurora night
            ["0A0A0F", "1F2937", "4B5563", "60A5FA", "C4B5FD"], // slate
            ["0C0612", "7F1D1D", "DC2626", "F97316", "FBBF24"], // ember
            ["040B16", "0F3460", "16C79A", "533483", "E94560"], // synthwave
            ["06060C", "312E81", "1D4ED8", "06B6D4", "F0ABFC"], // cosmic
            ["0B0710", "3B0764", "BE185D", "1E40AF", "38BDF8"], // twilight
        ],
        ["Pastel"] =
        [
            ["F7F9FF", "C9DCFF", "E3D4FF", "FFD9E8", "D4F4FF"], // cotton candy
            ["FFF8F3", "FFD9C7", "FFC9DE", "E2D9FF", "FFF1C9"], // peach
            ["F4FFFB", "C6F6E4", "D6E9FF", "F9E1FF", "FFF6D6"], // mint
            ["FFFBF2", "FFE7B3", "FFD1DC", "D5F2E3", "DCE4FF"], // cream
            ["F9F6FF", "DCD3FF", "C9F0FF", "FFE0EC", "E9FFD9"], // dreamy
            ["F2F8FF", "BFDFFF", "C3F4EA", "FFE3C2", "F3D6FF"], // sky
            ["FFF5F7", "FFCAD4", "F4ACB7", "D8E2DC", "FFE5D9"], // blush
            ["F6FFF8", "CDEAC0", "FFE5B4", "FFC4D6", "C7E0F4"], // garden
        ],
    };

    /// <summary>The wallpapers drawn lately, so going back and forth is instant. Only the last
    /// twenty-four are kept.</summary>
    private static readonly Dictionary<string, BitmapSource> Cache = [];
    private static readonly Queue<string> CacheOrder = [];

    /// <summary>
    /// Turns a color written as six hex digits (red, green and blue) into a color.
    /// </summary>
    private static SKColor Hex(string hex) => SKColor.Parse("#" + hex);

    /// <summary>Draws a wallpaper at the requested size and turns it into a picture WPF can show.
    /// The drawing itself is done at no more than 2400 pixels on the longer side and then scaled,
    /// and recently drawn pictures are kept for reuse.
    /// <para>
    /// <paramref name="blur"/> makes the finished picture a little soft all over, the way looking at
    /// it through a thin piece of frosted glass does.
    /// </para></summary>
    public static BitmapSource Render(Wallpaper wallpaper, int width, int height, double blur = 0.0)
    {
        // Very small or negative sizes are raised to 8 so that surfaces and bitmaps never get a
        // zero or negative dimension.
        width = Math.Max(8, width);
        height = Math.Max(8, height);
        // The key uses the requested size, not the capped drawing size, and rounds blur to two
        // places. So 0.121 and 0.124 share an entry, while two large sizes that are drawn alike
        // still get separate entries.
        var key = $"{wallpaper.Id}|{width}x{height}|{blur:0.00}";
        // The lock only guards the lookup. Two threads missing at the same moment both draw the
        // picture, and the later one overwrites the cache entry.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var existing)) return existing;
        }

        // Caps the drawing at 2400 pixels on the longer side, and ToBitmap scales it back up. A
        // 4800x2700 request is drawn at 2400x1350 (scale 0.5).
        var scale = Math.Min(1.0, 2400.0 / Math.Max(width, height));
        var pictureWidth = Math.Max(8, (int)Math.Round(width * scale));
        var pictureHeight = Math.Max(8, (int)Math.Round(height * scale));

        using var surface = SKSurface.Create(
            new SKImageInfo(pictureWidth, pictureHeight, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("Couldn't draw the wallpaper.");
        var canvas = surface.Canvas;
        // The modulo keeps the palette lookup in range even for an index FromId would reject. A
        // category missing from Moods still throws here.
        var colors = Moods[wallpaper.Category][wallpaper.Index % PerCategory].Select(Hex).ToArray();
        // Every draw routine takes its random numbers from this one generator in a fixed order.
        // Adding, removing or reordering a NextDouble call changes every later picture in that
        // group.
        var rng = new Random(StableSeed(wallpaper));

        switch (wallpaper.Category)
        {
            case "Swirl": DrawSwirl(canvas, pictureWidth, pictureHeight, colors, rng); break;
            case "Flow": DrawFlow(canvas, pictureWidth, pictureHeight, colors, rng); break;
            case "Sunset": DrawSunset(canvas, pictureWidth, pictureHeight, colors, rng); break;
            case "Radiant": DrawRadiant(canvas, pictureWidth, pictureHeight, colors, rng); break;
            case "Spring": DrawBlobs(canvas, pictureWidth, pictureHeight, colors, rng, 0.1, 8, true); break;
            case "Midnight": DrawBlobs(canvas, pictureWidth, pictureHeight, colors, rng, 0.14, 5, false); break;
            // Any category without its own case, including Pastel, gets the light blob recipe with
            // 0.12 softness and seven blobs.
            default: DrawBlobs(canvas, pictureWidth, pictureHeight, colors, rng, 0.12, 7, true); break;
        }
        // The grain uses the same seed as the shapes, so its pattern repeats for each wallpaper.
        // It is laid on last so that it covers every shape.
        AddGrain(canvas, pictureWidth, pictureHeight, StableSeed(wallpaper));

        using var image = surface.Snapshot();
        // A little blur over the whole picture, the way looking at it through a slightly frosted
        // piece of glass does -- done on the picture that's already drawn, so it reads as "the one
        // wash of softness" rather than as a filter applied to every individual shape.
        SKImage working = image;
        SKImage? blurred = null;
        if (blur > 0.001)
        {
            // The blur strength grows with picture size, so blur 1.0 on a 2400-pixel-wide picture
            // gives a sigma of 96. Sizing it this way makes the softness look the same at every
            // resolution.
            var sigma = (float)(blur * Math.Max(pictureWidth, pictureHeight) * 0.04);
            using var smoothed = SKSurface.Create(new SKImageInfo(pictureWidth, pictureHeight, SKColorType.Bgra8888, SKAlphaType.Premul))!;
            // Clamp tiling repeats the edge pixels under the blur, so the borders don't fade
            // toward transparency.
            using (var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) })
                smoothed.Canvas.DrawImage(image, 0, 0, paint);
            blurred = smoothed.Snapshot();
            working = blurred;
        }
        var picture = ToBitmap(working, width, height);
        // The blurred image can be disposed only after ToBitmap has copied its pixels out.
        blurred?.Dispose();
        lock (Cache)
        {
            Cache[key] = picture;
            // A key that a racing thread already stored is queued a second time. Its first dequeue
            // then removes the entry early, so the 24-entry limit is approximate rather than
            // exact.
            CacheOrder.Enqueue(key);
            while (CacheOrder.Count > 24) Cache.Remove(CacheOrder.Dequeue());
        }
        return picture;
    }

    /// <summary>Makes a wallpaper a little bit softer.</summary>
    public static BitmapSource Blur(BitmapSource picture, double amount)
    {
        // CopyPixels below assumes four bytes per pixel with premultiplied alpha, matching the
        // Skia surface, so other formats are converted first.
        var source = picture.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? picture
            : new FormatConvertedBitmap(picture, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // Rows are packed tightly (width × 4 bytes), and the bitmap's pixel buffer is assumed to
        // use that same row length for the straight copy.
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);

        using var raw = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        Marshal.Copy(pixels, 0, raw.GetPixels(), pixels.Length);
        using var input = SKImage.FromBitmap(raw);
        using var result = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))!;
        // Uses the same sigma formula as Render, so an amount here softens as much as the same
        // blur value passed to Render.
        var sigma = (float)(amount * Math.Max(width, height) * 0.04);
        using (var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) })
        {
            result.Canvas.DrawImage(input, 0, 0, paint);
        }
        using var blurred = result.Snapshot();
        return ToBitmap(blurred, width, height);
    }

    /// <summary>
    /// Mixes the category's characters and the index into one number so the same wallpaper always
    /// gets the same seed and therefore the same random choices. The arithmetic wraps silently on
    /// overflow, which is harmless because only repeatability matters here.
    /// </summary>
    private static int StableSeed(Wallpaper w)
    {
        var seed = 17;
        foreach (var ch in w.Category) seed = seed * 31 + ch;
        return seed * 101 + w.Index * 7919;
    }

    /// <summary>Big overlapping rings rising in from one side, each with a soft shadow and a faint
    /// light rim -- the same recipe every time, with only a few of its little details changing
    /// from one picture to the next.</summary>
    private static void DrawSwirl(SKCanvas c, int w, int h, SKColor[] m, Random rng)
    {
        var scale = Math.Max(w, h);
        using (var backdrop = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w, h), [m[0], m[1]], SKShaderTileMode.Clamp)
        })
            c.DrawRect(0, 0, w, h, backdrop);

        var fromLeft = rng.NextDouble() < 0.5;
        for (int i = 0; i < 5; i++)
        {
            // Each ring is about a tenth of the picture smaller than the one before it. The first
            // radius ranges from 0.95 to 1.03 times the longer side, and the fifth from 0.55 to
            // 0.63.
            var radius = scale * (0.95f - i * 0.10f + (float)rng.NextDouble() * 0.08f);
            // The ring centres start 0.45 times the longer side outside the chosen edge and move
            // 0.2 inward per ring, so the rings step across from that side.
            var passes = fromLeft
                ? -scale * 0.45f + i * scale * 0.2f
                : w + scale * 0.45f - i * scale * 0.2f;
            var height = h * (1.05f + (float)rng.NextDouble() * 0.35f) + i * scale * 0.06f;
            // Min keeps i + 1 inside the five-colour palette. Each ring goes from one palette
            // colour to the next.
            var far = m[Math.Min(m.Length - 1, i)];
            var near = m[Math.Min(m.Length - 1, i + 1)];

            using (var shadow = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(0, 0, 0, 70),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, scale * 0.03f),
            })
                c.DrawCircle(passes, height - scale * 0.010f, radius, shadow);

            using (var band = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateRadialGradient(
                    new SKPoint(passes, height), radius,
                    [near, far, Lighten(near, 0.15f)],
                    [0.55f, 0.92f, 1.0f],
                    SKShaderTileMode.Clamp),
            })
                c.DrawCircle(passes, height, radius, band);

            using (var rim = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = scale * 0.004f,
                Color = SKColors.White.WithAlpha(70),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, scale * 0.002f),
            })
                c.DrawCircle(passes, height, radius - scale * 0.002f, rim);
        }
    }

    /// <summary>Silk scarves floating past -- each one its own long wavy band across the picture,
    /// with a soft shadow above it and a gradient of neighboring colors in it.</summary>
    private static void DrawFlow(SKCanvas c, int w, int h, SKColor[] m, Random rng)
    {
        using (var backdrop = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(w * 0.3f, h), [m[0], m[1]], SKShaderTileMode.Clamp)
        })
            c.DrawRect(0, 0, w, h, backdrop);

        var scale = Math.Max(w, h);
        const int passes = 6;
        var phase = rng.NextDouble() * Math.PI * 2;
        var tilt = (rng.NextDouble() - 0.5) * 0.5;
        for (int i = 0; i < passes; i++)
        {
            // Bands are spaced 0.16 of the height apart, starting at 0.12. The sixth band sits at
            // 0.92, and each later band covers the lower part of earlier ones.
            var baseline = h * (0.12f + 0.16f * i);
            using var path = new SKPath();
            // The path starts and ends below and beyond the picture, so each band's sides and
            // bottom are never seen.
            path.MoveTo(-0.1f * w, h * 1.1f);
            const int steps = 48;
            var reach = scale * (0.05 + 0.03 * rng.NextDouble());
            var waves = 1.2 + rng.NextDouble() * 0.9;
            var offset = phase + i * 0.8 + rng.NextDouble();
            for (int s = 0; s <= steps; s++)
            {
                var x = -0.1 * w + 1.2 * w * s / steps;
                var y = baseline + Math.Sin(x / w * Math.PI * waves + offset) * reach
                                 + Math.Sin(x / w * Math.PI * 3.1 + offset * 1.7) * (reach * 0.25)
                                 + (x / w - 0.5) * tilt * h;
                path.LineTo((float)x, (float)y);
            }
            path.LineTo(1.1f * w, h * 1.1f);
            path.Close();

            // Integer division spreads the six bands over palette colours 1 to 4. For example,
            // with i = 2 the far colour is 1 + 8/6 = 2.
            var far = m[Math.Min(m.Length - 1, 1 + i * (m.Length - 1) / passes)];
            var near = m[Math.Min(m.Length - 1, 1 + (i + 1) * (m.Length - 1) / passes)];

            using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 46), IsAntialias = true, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, scale * 0.018f) })
            {
                c.Save();
                // The shadow is moved upward, so it falls above the band, as the summary
                // describes.
                c.Translate(0, -scale * 0.012f);
                c.DrawPath(path, shadow);
                c.Restore();
            }

            using (var silk = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, baseline - scale * 0.08f), new SKPoint(w * 0.2f, baseline + scale * 0.35f),
                    [Lighten(near, 0.12f), far],
                    SKShaderTileMode.Clamp),
            })
                c.DrawPath(path, silk);
        }
    }

    /// <summary>Just a wash of soft, unhurried light -- a few blurred bubbles of color drifting into
    /// one another over a gentle backdrop. The dark version gets a faint diagonal sheen on top.</summary>
    private static void DrawBlobs(SKCanvas c, int w, int h, SKColor[] m, Random rng, double softness, int count, bool light)
    {
        var scale = Math.Max(w, h);
        using (var backdrop = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(w, h),
                [light ? Lighten(m[1], 0.25f) : m[0], light ? Lighten(m[2], 0.2f) : m[0]],
                SKShaderTileMode.Clamp),
        })
            c.DrawRect(0, 0, w, h, backdrop);

        using var blob = new SKPaint
        {
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(scale * softness)),
        };
        for (int i = 0; i < count; i++)
        {
            // Skips colour 0 and cycles through colours 1 to 4.
            var color = m[1 + i % (m.Length - 1)];
            blob.Color = color.WithAlpha(light ? (byte)235 : (byte)210);           

            // Centres can fall 5% outside the picture on each side, so blobs also bleed in from
            // the edges.
            var x = (float)(rng.NextDouble() * 1.1 - 0.05) * w;
            var y = (float)(rng.NextDouble() * 1.1 - 0.05) * h;
            var radius = (float)(0.18 + rng.NextDouble() * 0.22) * scale;

            // Save and Restore keep each blob's translate, rotate and squash from leaking into the
            // next blob.
            c.Save();
            c.Translate(x, y);
            c.RotateDegrees((float)(rng.NextDouble() * 180));
            c.Scale(1, (float)(0.6 + rng.NextDouble() * 0.6));
            c.DrawCircle(0, 0, radius, blob);
            c.Restore();
        }

        if (!light)
            using (var glow = new SKPaint
            {
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, h * 0.2f), new SKPoint(w, h * 0.8f),
                    [SKColors.Transparent, new SKColor(255, 255, 255, 18), SKColors.Transparent],
                    SKShaderTileMode.Clamp),
            })
                c.DrawRect(0, 0, w, h, glow);
    }

    /// <summary>A calm sunset: a sky graded through the whole palette, one soft sun sitting on the
    /// horizon with its warm glow around it, and a few wavy hills layered in front, each a little
    /// further down than the last.</summary>
    private static void DrawSunset(SKCanvas c, int w, int h, SKColor[] m, Random rng)
    {
        var scale = Math.Max(w, h);
        var horizon = h * 0.68f;

        using (var sky = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(0, h),
                [m[0], m[1], m[2], m[3], m[4]],
                [0f, 0.35f, 0.6f, 0.8f, 1f],
                SKShaderTileMode.Clamp),
        })
            c.DrawRect(0, 0, w, h, sky);

        // The sun always sits between 30% and 70% of the width.
        var sunX = (float)(0.3 + rng.NextDouble() * 0.4) * w;

        using (var glow = new SKPaint
        {
            Shader = SKShader.CreateRadialGradient(
                new SKPoint(sunX, horizon), scale * 0.45f,
                [m[4].WithAlpha(230), m[3].WithAlpha(90), SKColors.Transparent],
                [0f, 0.35f, 1f],
                SKShaderTileMode.Clamp),
        })
            c.DrawRect(0, 0, w, h, glow);

        using (var sun = new SKPaint
        {
            IsAntialias = true,
            Color = Lighten(m[4], 0.4f),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, scale * 0.006f),
        })
            c.DrawCircle(sunX, horizon, scale * 0.06f, sun);

        for (int i = 0; i < 4; i++)
        {
            // Hill baselines run at 0.70, 0.78, 0.86 and 0.94 of the height, just below the 0.68
            // horizon, so the sun's lower half is hidden by the hills.
            var baseline = h * (0.7f + 0.08f * i);
            using var path = new SKPath();
            path.MoveTo(0, h);
            var phase = rng.NextDouble() * 6;
            var amp = scale * (0.03 + 0.02 * rng.NextDouble());
            for (int s = 0; s <= 40; s++)
            {
                var x = w * s / 40.0;
                var y = baseline + Math.Sin(x / w * Math.PI * (1.5 + i * 0.4) + phase) * amp;
                path.LineTo((float)x, (float)y);
            }
            path.LineTo(w, h);
            path.Close();

            // Each nearer hill moves further toward colour 0: 0.25, 0.47, 0.69, then 0.91.
            var top = Mix(m[1], m[0], 0.25f + i * 0.22f);
            using var band = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, baseline - (float)amp), new SKPoint(0, h),
                    [Mix(top, m[3], 0.25f - i * 0.06f), top],
                    SKShaderTileMode.Clamp),
            };
            c.DrawPath(path, band);
        }
    }

    /// <summary>Light sweeping around one focal point just off the edge -- a blurred sweep of color
    /// around the hub itself, a circle fading out around it, and a few soft glows over the top of
    /// that.</summary>
    private static void DrawRadiant(SKCanvas c, int w, int h, SKColor[] m, Random rng)
    {
        var scale = Math.Max(w, h);
        c.Clear(m[0]);
        var hubX = (float)(0.2 + rng.NextDouble() * 0.6) * w;
        // The hub sits 10% above or below the picture, so only the outer sweep of the gradient
        // shows.
        var hubY = (float)(rng.NextDouble() < 0.5 ? -0.1 : 1.1) * h;

        using (var spin = new SKPaint
        {
            Shader = SKShader.CreateSweepGradient(new SKPoint(hubX, hubY),
                [m[1], m[2], m[3], m[1], m[2], m[3], m[1]]),
            ImageFilter = SKImageFilter.CreateBlur(scale * 0.03f, scale * 0.03f),
        })
            c.DrawRect(0, 0, w, h, spin);

        using (var fade = new SKPaint
        {
            Shader = SKShader.CreateRadialGradient(new SKPoint(hubX, hubY), scale * 0.9f,
                [m[4].WithAlpha(170), m[2].WithAlpha(60), m[0].WithAlpha(200)],
                [0f, 0.4f, 1f], SKShaderTileMode.Clamp),
        })
            c.DrawRect(0, 0, w, h, fade);

        using var petal = new SKPaint { IsAntialias = true, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, scale * 0.12f) };
        for (int i = 0; i < 3; i++)
        {
            // Cycles through colours 2, 3 and 1.
            petal.Color = m[1 + (i + 1) % 3].WithAlpha(150);
            c.DrawCircle((float)rng.NextDouble() * w, (float)rng.NextDouble() * h, scale * (0.15f + (float)rng.NextDouble() * 0.15f), petal);
        }
    }

    /// <summary>
    /// Lightly scattered grain, like old film -- the same pattern for a given wallpaper, always,
    /// laid over the top of the whole picture.
    /// </summary>
    private static void AddGrain(SKCanvas c, int w, int h, int seed)
    {
        // The phase is in the range -999 to 999 because a negative seed keeps its sign under %.
        var phase = (float)(seed % 1000);
        using var noise = SKShader.CreatePerlinNoiseFractalNoise(0.9f, 0.9f, 2, phase);
        using var grain = new SKPaint
        {
            Shader = noise,
            BlendMode = SKBlendMode.Overlay,
            Color = SKColors.White.WithAlpha(22),
        };
        c.DrawRect(0, 0, w, h, grain);
    }

    /// <summary>Two colors mixed together; <paramref name="t"/> is how far to go from the first
    /// toward the second.</summary>
    private static SKColor Mix(SKColor a, SKColor b, float t) =>
        new((byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t));

    /// <summary>
    /// Lighten just mixes toward white, so t = 0.25 moves each channel a quarter of the way to 255.
    /// </summary>
    private static SKColor Lighten(SKColor a, float t) => Mix(a, SKColors.White, t);

    /// <summary>Scales the image to the requested size and turns it into a frozen picture WPF can
    /// show.</summary>
    private static BitmapSource ToBitmap(SKImage image, int width, int height)
    {
        using var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(target);
        using var paint = new SKPaint();
        // Mitchell cubic resampling scales the drawing, which may be capped at 2400, up or down to
        // the exact requested size.
        canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);

        var source = BitmapSource.Create(
            width, height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null,
            target.GetPixels(), target.RowBytes * height, target.RowBytes);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it, which matters because the cache shares it.
        source.Freeze();
        return source;
    }
}
