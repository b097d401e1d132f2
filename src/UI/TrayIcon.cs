using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Wheel.UI;

// The wheel icon in the notification area: a left click opens Settings; the menu offers
// Settings, About, Pause (stops the app without quitting) and Quit.
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _pause;
    private readonly Icon _image;
    public event Action? SettingsRequested;
    public event Action? AboutRequested;
    public event Action<bool>? PauseChanged;
    public event Action? QuitRequested;

    public TrayIcon(bool paused)
    {
        _pause = new ToolStripMenuItem("Pause Santra") { Checked = paused, CheckOnClick = true };
        // This fires for programmatic changes through Paused as well as for menu clicks, so the
        // tooltip always follows the check state.
        _pause.CheckedChanged += (_, _) => { PauseChanged?.Invoke(_pause.Checked); UpdateText(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => SettingsRequested?.Invoke());
        menu.Items.Add("About Santra", null, (_, _) => AboutRequested?.Invoke());
        menu.Items.Add(_pause);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Santra", null, (_, _) => QuitRequested?.Invoke());
        _image = DrawIcon();
        _icon = new NotifyIcon { Icon = _image, ContextMenuStrip = menu, Visible = true };
        // Only left clicks open Settings; a right click is left for the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) SettingsRequested?.Invoke(); };
        UpdateText();
    }

    public bool Paused { get => _pause.Checked; set => _pause.Checked = value; }

    public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);

    private void UpdateText() => _icon.Text = _pause.Checked ? "Santra (paused)" : "Santra";

    // Six white arcs in a circle on a blue disc -- the wheel at tray size, no image assets to ship.
    private static Icon DrawIcon()
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new LinearGradientBrush(new Rectangle(0, 0, 32, 32),
            System.Drawing.Color.FromArgb(0x5A, 0xB4, 0xFF), System.Drawing.Color.FromArgb(0x1E, 0x6F, 0xF0), 45f);
        g.FillEllipse(brush, 1, 1, 30, 30);
        using var pen = new Pen(System.Drawing.Color.White, 5f);
        for (int i = 0; i < 6; i++)
            g.DrawArc(pen, 7, 7, 18, 18, i * 60 - 90 + 8, 44);
        // The icon wraps the HICON, which must outlive the disposed bitmap, so the icon is kept in
        // _image; it doesn't own the handle, so Dispose destroys that itself.
        return Icon.FromHandle(bmp.GetHicon());
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it does not linger in the notification area.
        _icon.Visible = false;
        _icon.Dispose();
        DestroyIcon(_image.Handle);
        _image.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
