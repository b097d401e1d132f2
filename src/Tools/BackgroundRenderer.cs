/*
 * Holds the option records for rendering a backdrop: BackgroundSettings gathers fill, padding,
 * corners, shadow, blur and regions to hide, SizePresets names fixed pixel sizes, and
 * RecordingLayers carries two bitmaps with video placement and overall size.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SkiaSharp;
using PixelBitmap = System.Windows.Media.Imaging.BitmapSource;

namespace Wheel.Tools;

public sealed record BackgroundSettings(
    BackgroundFill Fill, double Padding, double Corners,
    double Shadow, double? Ratio, double Blur = 0,
    IReadOnlyList<Rect>? Hidden = null,
    HideStyle HideStyle = HideStyle.Blur,
    OutputSize? Size = null)
{
    /// <summary>
    /// Width over height when Size is set, so 1600 by 900 gives about 1.78; otherwise it falls back
    /// to Ratio, which may be null.
    /// </summary>
    public double? Shape => Size is { Width: var w, Height: var h } ? (double)w / h : Ratio;
}

public readonly record struct OutputSize(int Width, int Height);

public static class SizePresets
{
    public static readonly (string Name, OutputSize Size)[] All =
    {
        ("X / Twitter", new(1600, 900)),
        ("LinkedIn", new(1200, 627)),
        ("Instagram", new(1080, 1080)),
        ("Insta portrait", new(1080, 1350)),
        ("Story / Reels", new(1080, 1920)),
        ("YouTube", new(1280, 720)),
        ("Product Hunt", new(1270, 760)),
    };
}

public sealed record RecordingLayers(
    PixelBitmap Background, PixelBitmap Corners,
    int X, int Y, int VideoWidth, int VideoHeight,
    int Width, int Height);
