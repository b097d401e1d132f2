/*
 * Record holding collage layout, output width, spacing, corner size and background colour.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SkiaSharp;

namespace Wheel.Tools;

public sealed record CollageSettings(CollageLayout Layout, int Width, double Spacing, double Corners, Color Background);
