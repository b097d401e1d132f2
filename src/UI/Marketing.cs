using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Wheel.Conversion;
using Wheel.Core;
using Wheel.Tools;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;

namespace Wheel.UI;

/// <summary>Santra --marketing: the store pictures, made from screens of the program.</summary>
public static class Marketing
{
    /// <summary>One store picture: a screen's file name in the shots folder, and the caption above it.</summary>
    private sealed record Entry(string Shot, string Title);

    private sealed record Platform(string Name, int Width, int Height);

    /// <summary>
    /// Each shot in the input list, in order, is put on the wallpaper as ADD BG puts a picture, at
    /// every platform's size, with its caption above it: &lt;output&gt;/&lt;platform&gt;/&lt;n&gt;.png.
    /// Without a platforms file, the sizes ADD BG offers.
    /// </summary>
    public static void Render(string input, string shots, string output, string? platformsJson)
    {
        try
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(input), options) ?? [];
            var pictures = entries.Select(e => (Shot: ImageConverter.Load(Path.Combine(shots, e.Shot)), e.Title)).ToList();
            var platforms = platformsJson is null
                ? SizePresets.All.Select(p => new Platform(p.Name, p.Size.Width, p.Size.Height)).ToList()
                : JsonSerializer.Deserialize<List<Platform>>(File.ReadAllText(platformsJson), options) ?? [];
            foreach (var platform in platforms)
            {
                // "X / Twitter" becomes the folder "X - Twitter".
                var folder = Path.Combine(output, string.Join("-", platform.Name.Split(Path.GetInvalidFileNameChars())));
                Directory.CreateDirectory(folder);
                for (int n = 0; n < pictures.Count; n++)
                {
                    Previews.Save(Picture(pictures[n].Shot, pictures[n].Title, platform.Width, platform.Height),
                        Path.Combine(folder, $"{n + 1}.png"));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Store pictures failed: {ex}");
            MessageBox.Show("Santra couldn't make the store pictures:\n" + ex.Message, "Santra");
        }
    }

    /// <summary>The shot on ADD BG's first wallpaper with its starting padding, corners and shadow, and the caption in the space above it.</summary>
    static BitmapSource Picture(BitmapSource shot, string title, int width, int height)
    {
        const double padding = 0.12;
        var settings = new BackgroundSettings(BackgroundFill.Of(new Wallpaper(Wallpapers.Categories[0], 0)),
            padding, 0.06, 0.5, null, Size: new OutputSize(width, height));
        var composed = ImageTools.RenderBackground(shot, settings, 1);
        // As ADD BG does, the whole composition is scaled to the size asked for.
        if (composed.PixelWidth != width || composed.PixelHeight != height)
            composed = ImageTools.Resize(composed, width, height);

        // The shot sits in the middle of its field, which is widened to the platform's shape, so
        // the space above it is half of what the shot leaves of the height.
        double pad = Math.Max(shot.PixelWidth, shot.PixelHeight) * padding;
        double field = Math.Max(shot.PixelWidth + pad * 2, (shot.PixelHeight + pad * 2) * width / height);
        double above = (height - shot.PixelHeight * width / field) / 2;

        var caption = new TextBlock
        {
            Text = title,
            FontSize = Math.Min(above * 0.45, width * 0.06),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = width * 0.9,
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Direction = 270, Opacity = 0.4 },
        };
        // A caption too long for the space is shrunk to fit it.
        var band = new Viewbox
        {
            Child = caption,
            StretchDirection = StretchDirection.DownOnly,
            Width = width * 0.9,
            Height = above * 0.8,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, above * 0.1, 0, 0),
        };
        var page = new Grid { Width = width, Height = height };
        page.Children.Add(new Image { Source = composed, Stretch = Stretch.Fill });
        page.Children.Add(band);
        return Previews.Snap(page, width, height);
    }
}
