using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wheel.UI;

/// <summary>A glass LENS over a captured backdrop: a rounded disc that magnifies
/// what's under it, refracts outward toward its rim with a slight colour fringe,
/// carries a bright sheen and bevel, and a soft shade on the side away from the
/// light. The disc can stretch along an angle. Each output pixel writes its own
/// buffer slot, so the render spreads over the caller's cores.</summary>
public sealed class LiquidLens
{
    /// <summary>
    /// A centre magnification of 1.2 means a pixel at the middle reads source 1/1.2 as far out; at
    /// the rim the read reaches 1.28 times the distance.
    /// </summary>
    private const double Magnify = 1.2;
    private const double RimReach = 1.28;
    /// <summary>
    /// Light comes from the upper left, a unit vector in canvas space.
    /// </summary>
    private const double LightX = -0.55;
    private const double LightY = -0.83;

    private readonly byte[] _source;
    private readonly int _width, _height;
    private readonly double _sourceScale;   // source px per lens unit
    private readonly double _dpiScale;      // device px per lens unit
    private readonly bool _dark;

    // the output bitmap and its pixel buffer are kept and reused while the size holds
    private WriteableBitmap? _output;
    private byte[] _buffer = [];

    public LiquidLens(BitmapSource underneath, double sourceScale, double dpiScale,
        bool dark)
    {
        var converted = underneath.Format == PixelFormats.Pbgra32
            ? underneath
            : new FormatConvertedBitmap(underneath, PixelFormats.Pbgra32, null, 0);
        _width = converted.PixelWidth;
        _height = converted.PixelHeight;
        _sourceScale = sourceScale;
        _dpiScale = dpiScale;
        _dark = dark;
        // Tightly packed Pbgra32 copy, four bytes per pixel with no row padding, which Sample's
        // offsets rely on.
        _source = new byte[_width * _height * 4];
        converted.CopyPixels(_source, _width * 4, 0);
    }

    /// <summary>The device-pixel factor <see cref="Render"/> sizes its target in.</summary>
    public double DpiScale => _dpiScale;

    public WriteableBitmap Render(double x, double y, double radius, double stretch,
        double angle)
    {
        double devicePx = _dpiScale;
        double cx = x * _sourceScale;
        double cy = y * _sourceScale;
        double toSource = _sourceScale / _dpiScale;
        double fringe = _dark ? 0.045 : 0.025;  // colour fringe at the rim, stronger in dark mode

        // the radius is the rest radius; the disc stretches along the angle
        // (long axis = rest × stretch, short axis = rest / √stretch), so
        // stretch 1 is an exact circle
        double sx = radius * devicePx * stretch;
        double sy = radius * devicePx / Math.Sqrt(stretch);
        // Two extra pixels leave room for the soft edge, which extends past dd = 1.
        int half = (int)Math.Ceiling(Math.Max(sx, sy)) + 2;
        int box = half * 2;
        // The bitmap is square, so checking the width alone detects a size change.
        if (_output is null || _output.PixelWidth != box)
        {
            _output = new WriteableBitmap(box, box, 96 * devicePx, 96 * devicePx,
                PixelFormats.Pbgra32, null);
            _buffer = new byte[box * box * 4];
        }
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Edge softness is one device pixel measured on the short axis, so the antialiased rim
        // stays about a pixel wide.
        double C = Math.Min(sx, sy);
        double edgeSoftness = 1 / C;
        double rimWidth = 1.4 * edgeSoftness;
        double clarityBase = _dark ? 1.06 : 1;
        double shadeStrength = _dark ? 0.1 : 0.2;

        var buffer = _buffer;

        System.Threading.Tasks.Parallel.For(0, box, py =>
        {
            double dy = py + 0.5 - half;
            int row = py * box * 4;
            for (int px = 0; px < box; px++)
            {
                double dx = px + 0.5 - half;
                int off = row + px * 4;

                double tx = (dx * cos + dy * sin) / sx;
                double ty = (-dx * sin + dy * cos) / sy;
                double tx2 = tx * tx, ty2 = ty * ty;
                // Blend of a circle norm with a quartic norm makes a slightly squarish, rounded
                // disc.
                double dd = 0.9 * Math.Sqrt(tx2 + ty2)
                    + 0.1 * Math.Sqrt(Math.Sqrt(tx2 * tx2 + ty2 * ty2));
                // Outside the disc, pixels are cleared each frame because the reused buffer still
                // holds the previous render.
                if (dd >= 1 + edgeSoftness) { buffer[off] = buffer[off + 1] = buffer[off + 2] = buffer[off + 3] = 0; continue; }

                // dd = 1 gives 50% coverage, fading to zero one softness width past the edge.
                double coverage = Math.Clamp((1 - dd) / edgeSoftness * 0.8 + 0.5, 0, 1);
                double edge = SmoothStep(0.5, 1, dd);
                double edgeSquared = edge * edge;
                // magnification in the middle, reaching out to RimReach at the edge
                double lensRadius = dd / Magnify
                    + (RimReach - 1 / Magnify) * edgeSquared;
                // At the exact centre the ratio tends to 1 / Magnify, written out as 0.8333.
                double mag = dd > 1e-6 ? lensRadius / dd : 0.8333333333333334;
                double srcStep = mag * toSource;   // lens shift → source px

                // bilinear reads per channel, red and blue pushed apart at the rim
                double r = Sample(cx + dx * srcStep * (1 + fringe * edge), cy + dy * srcStep * (1 + fringe * edge), 2);
                double g = Sample(cx + dx * srcStep, cy + dy * srcStep, 1);
                double b = Sample(cx + dx * srcStep * (1 - fringe * edge), cy + dy * srcStep * (1 - fringe * edge), 0);

                // lighting on the surface normal; the light stays fixed in canvas space
                double dtx = tx + 0.6 * tx * tx2;
                double dty = ty + 0.6 * ty * ty2;
                double dlen = Math.Sqrt(dtx * dtx + dty * dty);
                double light = 0;
                if (dlen > 1e-9)
                {
                    dtx /= dlen;
                    dty /= dlen;
                    // back to canvas space before the dot product with the light
                    double ux = dtx * cos - dty * sin;
                    double uy = dtx * sin + dty * cos;
                    light = ux * LightX + uy * LightY;
                }

                double lit = Math.Max(0, light);
                double unlit = Math.Max(0, -light);
                double puddle = ((lit * lit * lit * lit * 0.85 + unlit * unlit * unlit * 0.35) * edgeSquared);
                double dpEx = (1 - dd) / rimWidth;
                // Bevel peaks at 0.6 on the rim and falls off within a few rim widths inside.
                double bevel = 0.6 / (1 + dpEx * dpEx * dpEx * dpEx);
                double ghostR = (puddle + bevel) * 255;
                // clarity multiply on all three channels, applied BEFORE the coverage
                // fade; the shade darkens the unlit rim
                double clarity = clarityBase * (1 - unlit * unlit * edgeSquared * edge * shadeStrength);
                // The channels are already premultiplied; the highlight can exceed 255, so each is
                // capped before the coverage fade, which keeps it within alpha and Pbgra32 valid.
                buffer[off] = (byte)(Math.Min(255, b * clarity + ghostR) * coverage);
                buffer[off + 1] = (byte)(Math.Min(255, g * clarity + ghostR) * coverage);
                buffer[off + 2] = (byte)(Math.Min(255, r * clarity + ghostR) * coverage);
                buffer[off + 3] = (byte)(255 * coverage);
            }
        });

        // A single copy to the bitmap after the parallel loop, on the calling thread that owns the
        // bitmap.
        _output.WritePixels(new Int32Rect(0, 0, box, box), _buffer, box * 4, 0);
        return _output;
    }

    /// <summary>Bilinear source read, so the lens reads stay smooth subpixel
    /// sampling, not nearest-neighbor stairstepping.</summary>
    private double Sample(double x, double y, int channel)
    {
        // Pixel centres sit at +0.5; clamping below width − 1 keeps the right and lower neighbour
        // reads inside the buffer.
        x = Math.Clamp(x - 0.5, 0, _width - 1.001);
        y = Math.Clamp(y - 0.5, 0, _height - 1.001);
        int j = (int)x, i = (int)y;
        double fx = x - j, fy = y - i;
        int o = (i * _width + j) * 4 + channel;
        double top = _source[o] + (_source[o + 4] - _source[o]) * fx;
        double bot = _source[o + _width * 4] + (_source[o + _width * 4 + 4] - _source[o + _width * 4]) * fx;
        return top + (bot - top) * fy;
    }

    private static double SmoothStep(double from, double to, double value)
    {
        double t = Math.Clamp((value - from) / (to - from), 0, 1);
        // Hermite curve 3t² − 2t³: zero slope at both ends, 0.5 at the midpoint.
        return t * t * (3 - 2 * t);
    }

}
