/*
 * Three compression presets that pair bits per pixel per frame with an optional height cap;
 * HighQuality never downscales.
 */
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools;

public sealed record VideoCompressSettings(double BitsPerPixel, int? MaxHeight)
{
    public static VideoCompressSettings Smaller => new(0.035, 720);
    public static VideoCompressSettings Balanced => new(0.060, 1080);
    public static VideoCompressSettings HighQuality => new(0.090, null);
}
