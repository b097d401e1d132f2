using System.Windows.Media;

namespace Wheel.Tools;

// A background: a solid colour, a From -> To gradient, an image file, or a built-in wallpaper.
public sealed record BackgroundFill(Color From, Color To, string? ImagePath = null, string? WallpaperId = null)
{
    public static BackgroundFill Solid(Color color) => new(color, color);
    /// <summary>
    /// Wallpaper fills carry white colours only as filler; WallpaperId decides what is drawn.
    /// </summary>
    public static BackgroundFill Of(Wallpaper wallpaper) => new(Colors.White, Colors.White, WallpaperId: wallpaper.Id);
    /// <summary>
    /// Solid fills store the same colour in both slots, so a plain equality check separates them
    /// from gradients.
    /// </summary>
    public bool IsGradient => From != To;
    // only image-based fills can be blurred
    public bool CanBlur => ImagePath is not null || WallpaperId is not null;
}
