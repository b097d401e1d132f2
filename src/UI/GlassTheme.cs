/*
 * Fills a WPF resource dictionary with brushes, colours and a shadow effect for the palette's
 * light or dark mode. Apply is the only entry point: it picks the accent for the mode and stores
 * each value under a fixed key. The private helpers build those values: Backdrop layers a gradient
 * and two radial blooms, Mix blends colours, and Solid, Diagonal and Freeze wrap the results as
 * frozen brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace Wheel.UI;

/// <summary>Liquid Glass theme: glass resource keys plus Fluent-shaped accent
/// keys, filled for the palette's light or dark mode.</summary>
public static class GlassTheme
{
    /// <summary>
    /// Keys are set through the indexer, so calling this again with another palette overwrites
    /// every key in place rather than adding duplicates.
    /// </summary>
    public static void Apply(ResourceDictionary resources, Palette palette)
    {
        bool dark = palette.IsDark;
        var accent = dark ? Palette.AccentDark : Palette.AccentLight;

        // The light and dark branches use different alpha values, so card and button fills stay
        // translucent over the backdrop.
        resources["GlassWindowBackground"] = Backdrop(dark);
        resources["GlassCardBackground"] = Solid(dark
            ? Color.FromArgb(22, 255, 255, 255) : Color.FromArgb(168, 255, 255, 255));
        resources["GlassCardBorder"] = Diagonal(
            dark ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(255, 255, 255, 255),
            dark ? Color.FromArgb(12, 255, 255, 255) : Color.FromArgb(64, 255, 255, 255));
        resources["GlassShadow"] = Freeze(new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 28,
            ShadowDepth = 6,
            Direction = 270,
            Color = dark ? Colors.Black : Color.FromRgb(0x1E, 0x3A, 0x6E),
            Opacity = dark ? 0.35 : 0.10,
        });
        resources["GlassButtonBackground"] = Solid(dark
            ? Color.FromArgb(30, 255, 255, 255) : Color.FromArgb(208, 255, 255, 255));
        resources["GlassButtonHover"] = Solid(dark
            ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(255, 255, 255, 255));
        resources["GlassText"] = Solid(dark
            ? Color.FromRgb(0xF2, 0xF2, 0xF7) : Color.FromRgb(0x1C, 0x1C, 0x1E));
        resources["GlassSubtle"] = Solid(dark
            ? Color.FromRgb(0xA9, 0xAC, 0xB8) : Color.FromRgb(0x5A, 0x5E, 0x6A));
        // The accent keeps its hue but gets a low alpha (38 of 255 in dark mode, 28 in light
        // mode), which makes it a faint wash rather than a fill.
        resources["GlassAccentTint"] = Solid(Color.FromArgb(dark ? (byte)38 : (byte)28, accent.R, accent.G, accent.B));
        resources["GlassEditorStage"] = Solid(dark
            ? Color.FromRgb(0x0C, 0x0E, 0x14) : Color.FromRgb(0x1C, 0x1F, 0x27));

        resources["AccentGradient"] = palette.Hot;
        resources["AccentBrush"] = Solid(accent);
        resources["SystemAccentColor"] = accent;
        // Mix moves each channel a fraction t toward the target colour. For example, an accent red
        // of 32 at t 0.15 becomes 32 + (255 − 32) × 0.15 = 65.45, which is cut to 65.
        resources["SystemAccentColorLight1"] = Mix(accent, Colors.White, 0.15);
        resources["SystemAccentColorLight2"] = Mix(accent, Colors.White, 0.30);
        resources["SystemAccentColorLight3"] = Mix(accent, Colors.White, 0.45);
        resources["SystemAccentColorDark1"] = Mix(accent, Colors.Black, 0.15);
        resources["SystemAccentColorDark2"] = Mix(accent, Colors.Black, 0.30);
        resources["SystemAccentColorDark3"] = Mix(accent, Colors.Black, 0.45);
        // In dark mode the fill is lifted 10% toward white; in light mode it is the accent
        // unchanged.
        var fill = dark ? Mix(accent, Colors.White, 0.1) : accent;
        resources["AccentFillColorDefaultBrush"] = Solid(fill);
        // Alpha 230 and 204 give the secondary and tertiary fills about 90% and 80% opacity over
        // the same colour.
        resources["AccentFillColorSecondaryBrush"] = Solid(Color.FromArgb(230, fill.R, fill.G, fill.B));
        resources["AccentFillColorTertiaryBrush"] = Solid(Color.FromArgb(204, fill.R, fill.G, fill.B));
        resources["AccentTextFillColorPrimaryBrush"] = Solid(dark
            ? Mix(accent, Colors.White, 0.3) : Mix(accent, Colors.Black, 0.15));
        resources["AccentTextFillColorSecondaryBrush"] = Solid(dark
            ? Mix(accent, Colors.White, 0.45) : accent);
    }

    /// <summary>
    /// All three layers share a 0–1 unit rectangle, and Stretch.Fill scales them to whatever the
    /// brush paints, so the bloom centres act as fractions of the target.
    /// </summary>
    private static Brush Backdrop(bool dark)
    {
        var group = new DrawingGroup();
        var full = new RectangleGeometry(new Rect(0, 0, 1, 1));
        var ground = dark
            ? new LinearGradientBrush(
                Color.FromRgb(0x0C, 0x12, 0x20), Color.FromRgb(0x12, 0x16, 0x22), 90)
            : new LinearGradientBrush(
                Color.FromRgb(0xF2, 0xF7, 0xFE), Color.FromRgb(0xE4, 0xEE, 0xFB), 90);
        group.Children.Add(new GeometryDrawing(ground, null, full));
        group.Children.Add(new GeometryDrawing(
            Bloom(new System.Windows.Point(0.88, 0.05), dark
                ? Color.FromArgb(102, 30, 111, 240) : Color.FromArgb(128, 142, 197, 255), 0.7), null, full));
        group.Children.Add(new GeometryDrawing(
            Bloom(new System.Windows.Point(0.05, 0.98), dark
                ? Color.FromArgb(51, 34, 211, 238) : Color.FromArgb(102, 181, 240, 255), 0.6), null, full));
        var brush = new DrawingBrush(group) { Stretch = Stretch.Fill };
        return Freeze(brush);
    }

    /// <summary>
    /// The gradient fades to the same colour at zero alpha, so the bloom's edge thins out without
    /// drifting toward grey or black.
    /// </summary>
    private static Brush Bloom(System.Windows.Point centre, Color colour, double radius) =>
        new RadialGradientBrush(colour, Color.FromArgb(0, colour.R, colour.G, colour.B))
        {
            Center = centre,
            GradientOrigin = centre,
            RadiusX = radius,
            RadiusY = radius,
        };

    /// <summary>
    /// The result comes from Color.FromRgb, so it is always opaque whatever the inputs' alpha. With
    /// t 0 it returns a, and with t 1 it returns b.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    private static Brush Solid(Color colour) => Freeze(new SolidColorBrush(colour));

    private static Brush Diagonal(Color from, Color to) => Freeze(new LinearGradientBrush(
        from, to, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)));

    /// <summary>
    /// Freezing the DrawingBrush also freezes its group and the bloom brushes inside it, so the
    /// stored resources cannot be changed and can be shared across threads.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
