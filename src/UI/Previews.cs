using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wheel.Core;
using Wheel.Wheels;
using MessageBox = System.Windows.MessageBox;

namespace Wheel.UI;

/// <summary>Santra --preview: one wheel or window drawn offscreen into a PNG.</summary>
public static class Previews
{
    /// <summary>Writes &lt;what&gt;.png in the current folder: convert, tools or actions for a wheel, settings or about for a window.</summary>
    public static void Render(string what)
    {
        try
        {
            switch (what)
            {
                case "convert": SaveWheel(WheelKind.Convert); break;
                case "tools": SaveWheel(WheelKind.Tools); break;
                case "actions": SaveWheel(WheelKind.Actions); break;
                case "settings": SaveWindow(new SettingsWindow(AppSettings.Load(), () => { }), what); break;
                case "about": SaveWindow(new AboutWindow(), what); break;
                default:
                    MessageBox.Show($"There's no preview called \"{what}\". Try convert, tools, actions, settings or about.", "Santra");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Preview failed: {ex}");
            MessageBox.Show("Santra couldn't draw the preview:\n" + ex.Message, "Santra");
        }
    }

    /// <summary>The wheel as Bench builds it: over what's on the screen, for a picture that's dragged.</summary>
    static void SaveWheel(WheelKind kind)
    {
        var settings = new AppSettings();
        var menus = new WheelMenus(() => settings, () => Palette.Light);
        // The menus go by the file's name and that it exists, so an empty file is enough.
        var folder = Directory.CreateTempSubdirectory("santra-preview").FullName;
        string[] files = [Path.Combine(folder, "photo.jpg")];
        File.WriteAllBytes(files[0], []);
        try
        {
            int side = (int)Math.Round(WheelView.Diameter);
            var bitmap = Glass.CaptureSharp(100, 100, side, side);
            var backdrop = bitmap is null ? null : Glass.Frost(bitmap, false);
            var view = new WheelView(Palette.Light, kind, backdrop, bitmap);
            var (shown, menu) = menus.Resolve(kind, files);
            view.SetMenu(menu, files, shown);
            Save(Snap(view, WheelView.Diameter, WheelView.Diameter), kind.ToString().ToLowerInvariant() + ".png");
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A window is shown off the screen, so it lays itself out as it would for real, and its client area drawn.</summary>
    static void SaveWindow(Window window, string what)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = window.Top = -32000;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
        window.Show();
        try
        {
            window.UpdateLayout();
            var client = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
            Save(Snap(client, client.ActualWidth, client.ActualHeight), what + ".png");
        }
        finally { window.Close(); }
    }

    /// <summary>An element laid out at the size given and drawn at 96 DPI, one unit to a pixel.</summary>
    internal static BitmapSource Snap(FrameworkElement element, double width, double height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        return bitmap;
    }

    internal static void Save(BitmapSource bitmap, string path)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        png.Save(stream);
    }
}
