/*
 * Produces edited copies of image files: compression with optional downscaling and format choice,
 * cropping, masking areas with black boxes, mosaic or blur, framing a picture on a padded backdrop
 * with rounded corners and a shadow, tiling several pictures into a collage, and stripping
 * metadata. File-based entry points load through ImageConverter, build a BitmapSource and write it
 * through OutputPaths.CreateUnique, which opens the output stream and reports the chosen path.
 * Compositions are built from WPF elements and rasterized by Render, while masking edits a raw
 * BGRA byte buffer directly. RenderBackground and RenderCollage take a scale so previews and final
 * output share one code path. FillBrush keeps the last decoded backdrop image in a static field
 * between calls.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Wheel.Conversion;

namespace Wheel.Tools;

/// <summary>
/// Image tools - compress, crop, hide parts, background, collage,
/// strip identifying info.
/// </summary>
public static class ImageTools
{
    public static string Compress(string input, CompressSettings settings, string outputFolder)
    {
        // Encoding runs fully in memory first, so no output file is created if loading or encoding
        // throws, and the file gets the extension the encoder actually used.
        var (data, extension) = CompressToBytes(input, settings);
        using var stream = OutputPaths.CreateUnique(input, extension, outputFolder, out string output,
            " compressed");
        stream.Write(data);
        return output;
    }

    /// <summary>Compress to memory. Used to measure success before writing the file.</summary>
    public static (byte[] bytes, string extension) CompressToBytes(string input,
        CompressSettings settings)
    {
        var image = ImageConverter.Load(input);

        // reduce size first - small size, small file
        if (settings.MaxSide is { } max &&
            Math.Max(image.PixelWidth, image.PixelHeight) > max)
        {
            // The longest side is capped at MaxSide and the aspect ratio is kept: 4000×3000 with
            // MaxSide 2000 gives ratio 0.5 and 2000×1500, while an image already within the limit
            // is not resized.
            double ratio = (double)max / Math.Max(image.PixelWidth, image.PixelHeight);
            image = Resize(image, (int)Math.Round(image.PixelWidth * ratio),
                (int)Math.Round(image.PixelHeight * ratio));
        }

        string source = ImageFormats.FormatOf(input);
        // With no explicit format, jpg, webp and png sources keep their own format and anything
        // else becomes jpg, so a gif source is written as jpg and a png stays png.
        string chosen = settings.Format switch
        {
            CompressFormat.Jpg => "jpg",
            CompressFormat.Webp => "webp",
            _ => source is "jpg" or "webp" or "png" ? source : "jpg"
        };

        using var stream = new MemoryStream();
        switch (chosen)
        {
            case "jpg":
                // Quality is clamped to 1–100 here, and transparency is flattened onto white
                // because JPEG has no alpha channel.
                var jpeg = new JpegBitmapEncoder { QualityLevel = Math.Clamp(settings.Quality, 1, 100) };
                jpeg.Frames.Add(BitmapFrame.Create(ImageConverter.FlattenOnWhite(image)));
                jpeg.Save(stream);
                break;
            case "webp":
                ImageConverter.SaveWebp(ImageConverter.ToBgra(image), stream, settings.Quality);
                break;
            // Reached only when chosen is "png"; PNG keeps the alpha channel of the BGRA copy.
            default:
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(ImageConverter.ToBgra(image)));
                png.Save(stream);
                break;
        }

        // The extension is returned with the bytes because it can differ from the source's, for
        // example png becoming jpg.
        return (stream.ToArray(), chosen);
    }

    public static string Crop(string input, Rect relative, string outputFolder)
    {
        // The relative rectangle holds fractions of the image size: on 1000×800, (0.25, 0.5, 0.5,
        // 0.25) becomes x 250, y 400, w 500, h 200.
        var image = ImageConverter.Load(input);
        // The start stays inside the picture, so a sliver at the right or bottom edge still keeps
        // a pixel.
        int x = Math.Min((int)Math.Round(relative.X * image.PixelWidth), image.PixelWidth - 1);
        int y = Math.Min((int)Math.Round(relative.Y * image.PixelHeight), image.PixelHeight - 1);
        // Width and height are at least one pixel, even when the relative size rounds to zero.
        int w = Math.Max(1, (int)Math.Round(relative.Width * image.PixelWidth));
        int h = Math.Max(1, (int)Math.Round(relative.Height * image.PixelHeight));
        // The width and height are trimmed so the rectangle ends at the image edge.
        w = Math.Min(w, image.PixelWidth - x);
        // X 0.9 with Width 0.2 on a 1000 px image gives x 900 and w 200, trimmed here to 100.
        h = Math.Min(h, image.PixelHeight - y);

        var cropped = new CroppedBitmap(image, new System.Windows.Int32Rect(x, y, w, h));
        // Written in the source's format when one of the targets matches, otherwise as PNG.
        return SaveLikeOriginal(input, cropped, " cropped", outputFolder);
    }

    public static BitmapSource HideAreas(BitmapSource image,
        IReadOnlyList<Rect> areas, HideStyle style, double previewScale = 1)
    {
        // resulting image has always alpha
        var pixels = ImageConverter.ToBgra(image);
        int width = pixels.PixelWidth;
        int height = pixels.PixelHeight;
        // Four bytes per pixel with no row padding, the layout of the Bgra32 buffer created at the
        // end.
        int stride = width * 4;
        byte[] data = new byte[stride * height];
        pixels.CopyPixels(data, stride, 0);

        foreach (var area in areas)
        {
            // Edges use floor on the start and ceiling on the end, so partly covered pixels are
            // hidden too: on a 100 px wide image X 0.105 and Right 0.2 give columns 10 up to 20;
            // all four edges are clamped into the image.
            int left = Math.Clamp((int)Math.Floor(area.X * width), 0, width);
            int top = Math.Clamp((int)Math.Floor(area.Y * height), 0, height);
            int right = Math.Clamp((int)Math.Ceiling(area.Right * width), 0, width);
            int bottom = Math.Clamp((int)Math.Ceiling(area.Bottom * height), 0, height);
            // Areas that collapse to nothing after clamping, such as one lying fully outside the
            // picture, are skipped.
            if (right - left < 1 || bottom - top < 1) continue;

            var box = new System.Windows.Int32Rect(left, top, right - left, bottom - top);
            if (style == HideStyle.BlackBox)
            {
                // Black boxes are written fully opaque, alpha 255.
                Fill(data, stride, box, 0, 0, 0);
                continue;
            }

            // the size of the mosaic tile - at least 2 px, with the preview it scales
            int block = Math.Max(Math.Max(2, (int)Math.Round(16 * previewScale)),
                (int)Math.Round(Math.Max(box.Width, box.Height) / 10.0));
            // The tile is the larger of 16 px times previewScale (at least 2) and a tenth of the
            // box's longer side: a 300×120 box at scale 1 gets max(16, 30) = 30 px tiles.
            Pixelate(data, stride, box, block);

            // the blur style also softens the mosaic blocks
            if (style == HideStyle.Blur)
                for (int i = 0; i < 3; i++)
                    BoxBlur(data, stride, box, Math.Max(1, block / 2));
        }

        // The result keeps the source DPI, or 96 when that is missing; freezing makes the bitmap
        // read-only and usable from other threads.
        var result = BitmapSource.Create(width, height, Dpi(image.DpiX), Dpi(image.DpiY),
            System.Windows.Media.PixelFormats.Bgra32, null, data, stride);
        result.Freeze();
        return result;
    }

    /// <summary>Neutral 96 when the DPI is missing (at most 1).</summary>
    private static double Dpi(double dpi) => dpi > 1 ? dpi : 96;

    private static void Fill(byte[] pixels, int stride,
        System.Windows.Int32Rect box, byte b, byte g, byte r)
    {
        for (int y = box.Y; y < box.Y + box.Height; y++)
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                // The caller clamps the box, so every position here lies inside the buffer.
                int position = y * stride + x * 4;
                (pixels[position], pixels[position + 1], pixels[position + 2],
                    pixels[position + 3]) = (b, g, r, 255);
            }
    }

    /// <summary>Pixelate the box into blocks of their average colour.</summary>
    private static void Pixelate(byte[] pixels, int stride,
        System.Windows.Int32Rect box, int block)
    {
        // Tiles start every block pixels; the last tile in a row or column is narrowed to the box
        // edge, so a 100 px wide box with 30 px tiles gets widths 30, 30, 30 and 10.
        for (int oy = box.Y; oy < box.Y + box.Height; oy += block)
            for (int ox = box.X; ox < box.X + box.Width; ox += block)
            {
                int cells = Math.Min(block, box.X + box.Width - ox);
                int rows = Math.Min(block, box.Y + box.Height - oy);
                long blueSum = 0, greenSum = 0, redSum = 0, alphaSum = 0;

                for (int y = oy; y < oy + rows; y++)
                    for (int x = ox; x < ox + cells; x++)
                    {
                        int position = y * stride + x * 4;
                        blueSum += pixels[position];
                        greenSum += pixels[position + 1];
                        redSum += pixels[position + 2];
                        alphaSum += pixels[position + 3];
                    }

                // Each channel, alpha included, becomes the truncated integer average of the tile.
                int count = cells * rows;
                for (int y = oy; y < oy + rows; y++)
                    for (int x = ox; x < ox + cells; x++)
                    {
                        int position = y * stride + x * 4;
                        (pixels[position], pixels[position + 1], pixels[position + 2],
                            pixels[position + 3]) = ((byte)(blueSum / count),
                            (byte)(greenSum / count), (byte)(redSum / count),
                            (byte)(alphaSum / count));
                    }
            }
    }

    /// <summary>Box blur within the region - cheap.</summary>
    private static void BoxBlur(byte[] pixels,
        int stride, System.Windows.Int32Rect box, int radius)
    {
        // One row or column is copied out before it is overwritten, so averages are taken from
        // original values and not from pixels already blurred on the same line; the buffer is
        // sized for the longer side and reused in both passes.
        int[] line = new int[Math.Max(box.Width, box.Height) * 4];

        // first horizontally, then vertical line by line
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 walks rows, pass 1 columns; Index turns (line number, position along the
            // line) into a byte offset for either orientation.
            bool horizontal = pass == 0;
            int count = horizontal ? box.Height : box.Width;
            int length = horizontal ? box.Width : box.Height;
            int Index(int row, int col) => ((horizontal ? box.Y + row : box.Y + col) *
                stride + (horizontal ? box.X + col : box.X + row) * 4);

            for (int row = 0; row < count; row++)
            {
                for (int i = 0; i < length; i++)
                {
                    int position = Index(row, i);
                    for (int c = 0; c < 4; c++)
                        line[i * 4 + c] = pixels[position + c];
                }

                for (int c = 0; c < 4; c++)
                {
                    // The running window starts over positions -radius..radius, with positions
                    // clamped so edge pixels repeat past the ends and the divisor 2·radius+1 stays
                    // correct.
                    long sum = 0;
                    for (int i = -radius; i <= radius; i++)
                        sum += line[Math.Clamp(i, 0, length - 1) * 4 + c];

                    for (int i = 0; i < length; i++)
                    {
                        pixels[Index(row, i) + c] = (byte)(sum / (radius * 2 + 1));
                        // Each step adds the sample entering the window and drops the one leaving:
                        // radius 1 on [10, 20, 30] gives sums 40, 60, 80 and outputs 13, 20, 26.
                        sum += line[Math.Min(i + radius + 1, length - 1) * 4 + c] -
                               line[Math.Max(i - radius, 0) * 4 + c];
                    }
                }
            }
        }
    }

    public static string AddBackground(string input, BackgroundSettings settings, string outputFolder)
    {
        var image = ImageConverter.Load(input);
        var hidden = settings.Hidden;
        // Hidden areas are masked at full resolution with the default preview scale 1 before the
        // backdrop is drawn.
        if (hidden is not null && hidden.Count > 0)
            image = HideAreas(image, hidden, settings.HideStyle);
        var composed = RenderBackground(image, settings, 1);

        // a fixed output size scales the whole composition
        if (settings.Size is { } size &&
            (composed.PixelWidth != size.Width || composed.PixelHeight != size.Height))
            composed = Resize(composed, size.Width, size.Height);

        // Always PNG, whatever the source format.
        return SavePng(input, composed, " with background", outputFolder);
    }

    /// <summary>Core of the background drawing - the final version and the preview.</summary>
    /// <param name="scale">1 = final resolution, preview is smaller (the blur and shadow scale with it).</param>
    public static BitmapSource RenderBackground(BitmapSource image, BackgroundSettings s, double scale)
    {
        double imageWidth = image.PixelWidth * scale;
        double imageHeight = image.PixelHeight * scale;

        // the field from the image and spacing; the shape holds
        double pad = Math.Max(imageWidth, imageHeight) * s.Padding;
        double cw = imageWidth + pad * 2;
        double ch = imageHeight + pad * 2;

        if (s.Shape is { } shape)
        {
            // Shape is width divided by height, and only one axis grows: the 1200×700 field with
            // shape 1 becomes 1200×1200, with shape 2 it becomes 1400×700.
            if (cw / ch < shape) cw = ch * shape;
            else ch = cw / shape;
        }

        // corner radius relative to the shorter side
        double radius = Math.Min(imageWidth, imageHeight) * s.Corners;

        // the image centered on the field
        var inner = new Border
        {
            Width = imageWidth,
            Height = imageHeight,
            CornerRadius = new System.Windows.CornerRadius(radius),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = new ImageBrush(image) { Stretch = System.Windows.Media.Stretch.Fill }
        };

        if (s.Shadow > 0)
        {
            // Strength scales blur, offset and opacity, and direction 270 casts the shadow
            // straight down: Shadow 1 with a 1000 px longer side gives blur 64, depth 15 and
            // opacity 0.6.
            inner.Effect = new DropShadowEffect
            {
                BlurRadius = Math.Max(imageWidth, imageHeight) * 0.06 * s.Shadow + 4,
                ShadowDepth = Math.Max(imageWidth, imageHeight) * 0.015 * s.Shadow,
                Direction = 270,
                Opacity = 0.25 + 0.35 * s.Shadow,
                Color = System.Windows.Media.Colors.Black,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
            };
        }

        var canvas = new Grid
        {
            Width = cw,
            Height = ch,
            Background = FillBrush(s.Fill, (int)Math.Round(cw), (int)Math.Round(ch), s.Blur),
            ClipToBounds = true
        };
        canvas.Children.Add(inner);

        // Render rasterizes at 96 DPI, so layout units are pixels.
        return Render(canvas, cw, ch);
    }

    /// <summary>
    /// Layers for recording: the static background and the corner overlay are rendered once;
    /// only the video between them changes.
    /// </summary>
    public static RecordingLayers RenderRecordingLayers(int videoWidth, int videoHeight,
        BackgroundSettings s, int maxSide = 3840)
    {
        // Rounds to the nearest multiple of two, at least 2; 1000.6 becomes 1000.
        int Even(double d) => Math.Max(2, (int)Math.Round(d / 2) * 2);

        double vw = videoWidth;
        double vh = videoHeight;
        double pad = Math.Max(vw, vh) * s.Padding;
        double cw = vw + pad * 2;
        double ch = vh + pad * 2;
        if (s.Shape is { } shape)
        {
            if (cw / ch < shape) cw = ch * shape;
            else ch = cw / shape;
        }

        // final size - the user's choice or limited with MaxSide
        double scale = s.Size is { } size ? size.Width / cw : Math.Min(1, maxSide / Math.Max(cw, ch));
        int videoW = Even(vw * scale);
        int videoH = Even(vh * scale);
        int canvasW = Even(cw * scale);
        int canvasH = Even(ch * scale);
        // Both sizes are even, so their difference halves exactly and the frame is centred on
        // whole pixels.
        int left = (canvasW - videoW) / 2;
        int top = (canvasH - videoH) / 2;
        double radius = Math.Min(videoW, videoH) * s.Corners;

        // layer 1 - background with a black frame where the video goes
        var back = new Canvas { Width = canvasW, Height = canvasH, ClipToBounds = true };
        // The black frame and its shadow mark where the video goes in the static background.
        back.Background = FillBrush(s.Fill, canvasW, canvasH, s.Blur);
        var frame = new Border
        {
            Width = videoW,
            Height = videoH,
            CornerRadius = new System.Windows.CornerRadius(radius),
            Background = System.Windows.Media.Brushes.Black
        };
        if (s.Shadow > 0)
        {
            frame.Effect = new DropShadowEffect
            {
                BlurRadius = Math.Max(videoW, videoH) * 0.06 * s.Shadow + 4,
                ShadowDepth = Math.Max(videoW, videoH) * 0.015 * s.Shadow,
                Direction = 270,
                Opacity = 0.25 + 0.35 * s.Shadow,
                Color = System.Windows.Media.Colors.Black,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
            };
        }

        Canvas.SetLeft(frame, left);
        Canvas.SetTop(frame, top);
        back.Children.Add(frame);
        var background = Render(back, canvasW, canvasH);

        // layer 2 - only the corners outside the rounded frame, drawn over the video
        var cut = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(left, top, videoW, videoH)),
            new RectangleGeometry(new Rect(left, top, videoW, videoH), radius, radius));
        var feed = new Canvas { Width = canvasW, Height = canvasH };
        feed.Children.Add(new System.Windows.Controls.Image
        {
            Source = background,
            Width = canvasW,
            Height = canvasH,
            Clip = cut
        });
        var foreground = Render(feed, canvasW, canvasH);

        // The frame position and sizes are returned so the video can be placed exactly between the
        // two layers.
        return new RecordingLayers(background, foreground, left, top,
            videoW, videoH, canvasW, canvasH);
    }

    public static string Collage(IReadOnlyList<string> inputs,
        CollageSettings settings, string outputFolder)
    {
        // Every input is decoded before layout, and the output is named after the first input, so
        // the list must not be empty.
        var composed = RenderCollage(inputs.Select(ImageConverter.Load).ToList(), settings, 1);
        return SavePng(inputs[0], composed, " collage", outputFolder);
    }

    public static BitmapSource RenderCollage(IReadOnlyList<BitmapSource> images,
        CollageSettings s, double scale = 1)
    {
        double width = s.Width * scale;
        // Spacing is a fraction of the collage width, so gaps scale with the preview.
        double gap = width * s.Spacing;
        var rects = Layout(images, s.Layout, width, gap, out double height);

        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            Background = new SolidColorBrush(s.Background)
        };

        for (int i = 0; i < images.Count; i++)
        {
            var rect = rects[i];
            var tile = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                CornerRadius = new System.Windows.CornerRadius(
                    Math.Min(rect.Width, rect.Height) * s.Corners),
                Background = new ImageBrush(images[i]) { Stretch = System.Windows.Media.Stretch.UniformToFill }
            };
            Canvas.SetLeft(tile, rect.X);
            Canvas.SetTop(tile, rect.Y);
            canvas.Children.Add(tile);
        }

        return Render(canvas, width, height);
    }

    private static List<Rect> Layout(IReadOnlyList<BitmapSource> images,
        CollageLayout layout, double width, double gap, out double height)
    {
        // Aspect ratio of image i, width over height.
        double Ratio(int i) => (double)images[i].PixelWidth / images[i].PixelHeight;
        var rects = new List<Rect>();
        int count = images.Count;

        switch (layout)
        {
            case CollageLayout.Row:
            {
                double total = Enumerable.Range(0, count).Sum(Ratio);
                // One row of equal height whose widths and gaps fill the width: width 1000, gap
                // 10, ratios 1.5 and 1 give total 2.5, height 388, tiles 582 and 388 wide at x 10
                // and 602, collage height 408.
                double row = (width - (count + 1) * gap) / total;
                double xPos = gap;
                for (int i = 0; i < count; i++)
                {
                    rects.Add(new Rect(xPos, gap, row * Ratio(i), row));
                    xPos += row * Ratio(i) + gap;
                }
                height = row + gap * 2;
                break;
            }
            case CollageLayout.Column:
            {
                double columnWidth = width - gap * 2;
                double yPos = gap;
                for (int i = 0; i < count; i++)
                {
                    // Each image spans the full inner width at its own aspect ratio, and the
                    // collage height is the position after the last gap.
                    double heightOfTile = columnWidth / Ratio(i);
                    rects.Add(new Rect(gap, yPos, columnWidth, heightOfTile));
                    yPos += heightOfTile + gap;
                }
                height = yPos;
                break;
            }
            // Needs at least two images; a single image falls through to the grid.
            case CollageLayout.Featured when count >= 2:
            {
                double featuredWidth = width - gap * 2;
                // The ratio is raised to at least 1.2, so a portrait first image gets a landscape
                // tile and is cropped by UniformToFill.
                double featuredHeight = featuredWidth / Math.Max(Ratio(0), 1.2);
                rects.Add(new Rect(gap, gap, featuredWidth, featuredHeight));

                int below = count - 1;
                // The remaining images share one row of square cells under the featured one: width
                // 1000, gap 10 and four images give a 980 px feature and cells of (980 − 20) / 3 =
                // 320.
                double cell = (featuredWidth - gap * (below - 1)) / below;
                for (int i = 0; i < below; i++)
                    rects.Add(new Rect(gap + i * (cell + gap), gap * 2 + featuredHeight, cell, cell));

                height = gap * 3 + featuredHeight + cell;
                break;
            }
            default: // Grid
            {
                // A near-square grid: 5 images give 3 columns and 2 rows, with width 1000 and gap
                // 10 cells of 240 and height 10 + 2·250 = 510.
                int columns = (int)Math.Ceiling(Math.Sqrt(count));
                int rows = (int)Math.Ceiling(count / (double)columns);
                double cell = (width - (columns + 1) * gap) / columns;
                for (int i = 0; i < count; i++)
                    rects.Add(new Rect(gap + (i % columns) * (cell + gap),
                        gap + (i / columns) * (cell + gap), cell, cell));
                height = gap + rows * (cell + gap);
                break;
            }
        }
        return rects;
    }

    /// <summary>Remove metadata — without recompressing the image's content (JPEG and PNG).</summary>
    public static bool CanRemoveInfo(string path) =>
        ImageFormats.FormatOf(path) is "jpg" or "png";

    public static string RemoveInfo(string input, string outputFolder)
    {
        // RemoveInfo accepts only the formats CanRemoveInfo reports, JPEG and PNG.
        string source = ImageFormats.FormatOf(input);

        // non-default rotation - rewrite the pixels, as the Orientation tag is removed
        if (source == "jpg" && ImageConverter.OrientationOf(input) != 1)
        {
            // This branch re-encodes at quality 95, so unlike the byte-level path it recompresses
            // the content, and it also drops transparency.
            using var stream = OutputPaths.CreateUnique(input, "jpg", outputFolder, out string output,
                " clean");
            // bake the rotation into the pixels, flattened onto white
            var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            encoder.Frames.Add(BitmapFrame.Create(
                ImageConverter.FlattenOnWhite(ImageConverter.Load(input))));
            encoder.Save(stream);
            return output;
        }

        // Otherwise metadata is removed at byte level and the pixels are not recompressed; an
        // unsupported format throws before any output file is created.
        var bytes = File.ReadAllBytes(input);
        var cleaned = source switch
        {
            "jpg" => MetadataStripper.Jpeg(bytes),
            "png" => MetadataStripper.Png(bytes),
            _ => throw new NotSupportedException("Only JPG and PNG are supported")
        };

        // The input's own extension is kept, lowercased, so "Photo.JPEG" produces a ".jpeg" file.
        using var write = OutputPaths.CreateUnique(input,
            Path.GetExtension(input).TrimStart('.').ToLowerInvariant(), outputFolder, out string cleanOutput, " clean");
        write.Write(cleaned);
        return cleanOutput;
    }

    public static BitmapSource Resize(BitmapSource image, int width, int height)
    {
        // The image is drawn stretched into the target rectangle with high-quality scaling; the
        // result is premultiplied BGRA at 96 DPI, so the source DPI is not carried over.
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new Rect(0, 0, width, height));

        var result = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }

    private static BitmapSource Render(FrameworkElement element, double width, double height)
    {
        RenderOptions.SetBitmapScalingMode(element, BitmapScalingMode.HighQuality);
        // These elements are never shown in a window, so measure, arrange and layout are forced
        // here; rendering before layout would use unsized elements.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();

        // The bitmap size is rounded and at least 1×1 pixel.
        var result = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(width)),
            Math.Max(1, (int)Math.Round(height)), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        result.Render(element);
        result.Freeze();
        return result;
    }

    /// <summary>Background paint — wallpaper, the user's image, gradient or solid colour.</summary>
    /// <param name="width">Target pixel size — wallpapers are rendered at this size.</param>
    /// <param name="blur">0–1 blur strength for wallpapers and the user's image.</param>
    public static Brush FillBrush(BackgroundFill fill, int width = 320, int height = 200,
        double blur = 0)
    {
        // Precedence is a known wallpaper id, then a user image path, then a gradient or solid
        // colour.
        var wallpaper = Wallpapers.FromId(fill.WallpaperId);
        if (wallpaper is not null)
        {
            return new ImageBrush(Wallpapers.Render(wallpaper, width, height, blur))
                { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }

        if (fill.ImagePath is not null)
        {
            // The cached image is reused only when the path matches, and it is stored before
            // blurring, so a changed blur strength needs no new decode.
            var image = _lastBackgroundImage is { } cached && cached.Path == fill.ImagePath
                ? cached.Image
                : ImageConverter.Load(fill.ImagePath);
            _lastBackgroundImage = (fill.ImagePath, image);
            if (blur > 0.001) image = Wallpapers.Blur(image, blur);
            return new ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }

        // The gradient runs diagonally from the top-left to the bottom-right corner of the painted
        // area.
        return fill.IsGradient
            ? new LinearGradientBrush(fill.From, fill.To,
                new Point(0, 0), new Point(1, 1))
            : new SolidColorBrush(fill.From);
    }

    /// <summary>The last decoded background image, so the same file is not decoded again.</summary>
    private static (string Path, BitmapSource Image)? _lastBackgroundImage;

    /// <summary>Saves in the original's format when possible, otherwise as PNG.</summary>
    private static string SaveLikeOriginal(string input, BitmapSource image, string suffix,
        string outputFolder)
    {
        string format = ImageFormats.FormatOf(input);
        // The target whose extension matches the source format is used, except PDF; with no match
        // PNG is used.
        var target = ImageFormats.Targets.FirstOrDefault(t =>
            t.Extension == format && t != ImageFormats.Pdf) ?? ImageFormats.Png;

        using var stream = OutputPaths.CreateUnique(input, target.Extension, outputFolder,
            out string output, suffix);
        ImageConverter.Save(image, target, stream);
        return output;
    }

    private static string SavePng(string input, BitmapSource image, string suffix,
        string outputFolder)
    {
        // Opens a uniquely named PNG next to the other outputs and writes the image through
        // ImageConverter.
        using var stream = OutputPaths.CreateUnique(input, "png", outputFolder, out string output, suffix);
        ImageConverter.Save(image, ImageFormats.Png, stream);
        return output;
    }
}
