/*
 * Exercises the menu's parts outside a real drag: screen capture, frosting, building a WheelView,
 * resolving a Convert menu and highlighting a slice. WarmUp does one such pass at startup and logs
 * how long it took. Run repeats the steps six times with timing and writes one line per run to a
 * report. SaveWallpapers renders each wallpaper to a PNG file.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using Wheel.Core;
using Wheel.Tools;
using Wheel.Wheels;

namespace Wheel.UI;

/// <summary>
/// Warm-up and timing runs for the menu's parts.
/// </summary>
public static class Bench
{
    /// <summary>One real pass of the menu's parts at startup, so their first-time
    /// costs happen here instead of on the first drag.</summary>
    public static void WarmUp(WheelMenus menus)
    {
        // Any failure is logged and swallowed, so the caller carries on.
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var glass = Glass.CaptureSharp(0, 0, 64, 64);
            // CaptureSharp can return null, and then the view is built with no backdrop.
            var backdrop = glass is null ? null : Glass.Frost(glass, false);
            var view = new WheelView(Palette.Light, WheelKind.Convert, backdrop, glass);
            // A made-up path that nothing here creates or reads.
            string[] files = ["C:\\warm-up.jpg"];
            var (kind, menu) = menus.Resolve(WheelKind.Convert, files);
            view.SetMenu(menu, files, kind);
            view.Highlight(0);
            Log.Write($"Warm-up done in {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex) { Log.Write("Warm-up skipped: " + ex.Message); }
    }

    /// <summary>Saves every wallpaper as a PNG file in the folder.</summary>
    public static void SaveWallpapers(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var w in Wallpapers.All)
        {
            var bmp = Wallpapers.Render(w, 480, 300, 0);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // Each file is named after the wallpaper's Id, and File.Create overwrites an existing
            // file of that name.
            using var stream = File.Create(Path.Combine(folder, w.Id + ".png"));
            png.Save(stream);
        }
    }

    public static void Run(string reportPath)
    {
        var report = new StringBuilder();
        var settings = new AppSettings();
        // Default settings and the light palette keep the user's own choices out of the timings.
        var menus = new WheelMenus(() => settings, () => Palette.Light);
        string file = Path.Combine(Path.GetTempPath(), "braremex-bench.jpg");
        // An empty file, so the path exists on disk; it is deleted after the runs.
        File.WriteAllBytes(file, Array.Empty<byte>());
        string[] files = { file };
        int side = (int)Math.Round(WheelView.Diameter);

        // The first run includes first-time costs, and later runs show the steady cost.
        for (int i = 1; i <= 6; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Each Lap returns the time since the last one and restarts the clock, so each figure
            // covers one step.
            long Lap() { long t = sw.ElapsedMilliseconds; sw.Restart(); return t; }

            var bitmap = Glass.CaptureSharp(100, 100, side, side);
            long capture = Lap();
            var backdrop = bitmap is null ? null : Glass.Frost(bitmap, false);
            long blur = Lap();
            var view = new WheelView(Palette.Light, WheelKind.Convert, backdrop, bitmap);
            long make = Lap();
            var (kind, menu) = menus.Resolve(WheelKind.Convert, files);
            long resolve = Lap();
            view.SetMenu(menu, files, kind);
            // Measure, Arrange and UpdateLayout force layout without a window, so building the
            // bubbles is counted.
            view.Measure(new Size(WheelView.Diameter, WheelView.Diameter));
            view.Arrange(new Rect(0, 0, WheelView.Diameter, WheelView.Diameter));
            view.UpdateLayout();
            long bubbles = Lap();
            view.Highlight(0);
            long lens = Lap();
            report.AppendLine(
                $"run {i}: capture {capture} ms, blur {blur} ms, view {make} ms, " +
                $"menu {resolve} ms, bubbles {bubbles} ms, lens {lens} ms, " +
                $"total {capture + blur + make + resolve + bubbles + lens} ms");
        }

        File.WriteAllText(reportPath, report.ToString());
        // Only an IOException is ignored, and any other error still propagates.
        try { File.Delete(file); } catch (IOException) { }
    }
}
