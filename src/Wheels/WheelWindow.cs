using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wheel.Core;
using Wheel.Interop;
using Wheel.UI;

namespace Wheel.Wheels;

/// <summary>
/// Braremex's menu window: one per showing, filled at once when a drag brings files over it.
/// </summary>
public sealed class WheelWindow : Window
{
    /// <summary>
    /// Set once in the constructor; the open, switch and close animations all cast its
    /// RenderTransform to a ScaleTransform, so that transform must not be replaced.
    /// </summary>
    private readonly WheelView _view;
    private Func<IReadOnlyList<string>, (WheelKind Kind, WheelMenu Menu)> _menuFor;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
        { Interval = TimeSpan.FromMilliseconds(100) };
    private int _buttonUpTicks;
    private int _switches;
    private bool _closing;

    /// <summary>The kind of menu on the wheel right now.</summary>
    public WheelKind Kind { get; private set; }

    /// <summary>The kind this drag asked for, before its files were known.</summary>
    public WheelKind RequestedKind { get; private set; }

    /// <summary>The files the wheel is filled for, so a switched menu can be
    /// refilled for them, no second drag needed.</summary>
    public IReadOnlyList<string>? Files { get; private set; }

    public WheelWindow(WheelKind kind, Palette palette,
                       Func<IReadOnlyList<string>, (WheelKind, WheelMenu)> menuFor,
                       IReadOnlyList<string>? knownFiles = null)
    {
        Kind = RequestedKind = kind;
        _menuFor = menuFor;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = Height = WheelView.Diameter;
        AllowDrop = true;

        // The wheel's own backdrop: what the screen holds UNDER the wheel, so the
        // menu reads as standing on the desktop instead of being a picture of it.
        var cursor = Native.CursorPosition();
        // The cursor position is in device pixels, so the wheel's size is scaled by the monitor's
        // DPI factor; at 150% a 300 DIP wheel captures 450 pixels, centred on the cursor.
        int px = (int)Math.Round(WheelView.Diameter * Native.ScaleAt(cursor));
        var glass = Glass.CaptureSharp(cursor.X - px / 2, cursor.Y - px / 2, px, px);
        var backdrop = glass is null ? null : Glass.Frost(glass, palette.IsDark);
        _view = new WheelView(palette, kind, backdrop, glass)
        {
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.62, 0.62),
            Opacity = 0
        };
        Content = _view;
        // Files already known fill the wheel before it shows, with no need for a drag enter.
        if (knownFiles is not null) ShowFiles(knownFiles);

        _view.SliceHovered += Sounds.Clink;
        // Both the tool and the close are queued on the dispatcher instead of run here, so the
        // drop handler returns to the drag source before any work starts.
        _view.ItemDropped += item =>
        {
            // Let the drop return first, then the work.
            Dispatcher.BeginInvoke(item.Run);
            Dispatcher.BeginInvoke((Action)CloseSmoothly);
        };

        PreviewDragEnter += (_, e) => ReadFiles(e);
        PreviewDragOver += (_, e) => ReadFiles(e);
        // Every drop effect is refused at window level, so the drag source never treats the hover
        // as a drop on the window itself.
        DragOver += (_, e) => { e.Effects = DragDropEffects.None; e.Handled = true; };

        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            Native.MakeNonActivating(hwnd);
            // Placed through the native handle with no activation, so showing the wheel never
            // takes focus from the window the drag started in.
            MoveUnderCursor(hwnd);
        };
        Loaded += (_, _) => { AnimateOpen(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();

        // The drag's end: the mouse button up for six ticks in a row.
        _timer.Tick += (_, _) =>
        {
            // One up-reading is not treated as the end; the count resets whenever the button shows
            // down again, and six 100 ms ticks means about 600 ms of button up before closing.
            if (Native.IsDragButtonDown()) _buttonUpTicks = 0;
            else if (++_buttonUpTicks >= 6) CloseSmoothly();
        };
    }

    /// <summary>Swap this menu's kind in place instead of closing and opening a
    /// menu, so the window's position and the current drag survive the change.</summary>
    public void SwitchTo(WheelKind kind, Func<IReadOnlyList<string>, (WheelKind, WheelMenu)> menuFor)
    {
        RequestedKind = Kind = kind;
        _menuFor = menuFor;
        // Each switch takes a new number; a dip that finishes after a newer switch, or after
        // closing began, sees a stale number and does nothing.
        int version = ++_switches;
        var scale = (ScaleTransform)_view.RenderTransform;
        var dip = new DoubleAnimation(0.86, TimeSpan.FromMilliseconds(70))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        dip.Completed += (_, _) =>
        {
            if (version != _switches || _closing) return;
            // Refill at the last moment, so nothing shifts mid-dip.
            if (Files is not null) ShowFiles(Files);
            else _view.ShowKind(Kind);
            Spring(scale, 0.86, 220);
            _view.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, dip);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, dip.Clone());
        _view.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, TimeSpan.FromMilliseconds(70)));
    }

    public bool IsClosing => _closing;

    public void CloseSmoothly()
    {
        // Several paths call this (timer, drop, others); only the first one runs, so Close is
        // never reached twice through the fade.
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        // Drops and hit testing stop at once, so nothing can be dropped on a wheel that is fading
        // out.
        AllowDrop = false;
        _view.IsHitTestVisible = false;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var scale = (ScaleTransform)_view.RenderTransform;
        var shrink = new DoubleAnimation(0.78, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease };
        fade.Completed += (_, _) => Close();
        _view.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Overshoot and settle, by a ScaleTransform.</summary>
    private static void Spring(ScaleTransform scale, double from, int ms)
    {
        // BackEase with EaseOut passes 1 and comes back, giving the overshoot; amplitude 0.32
        // keeps it small.
        var grow = new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.32 }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
    }

    private void ReadFiles(DragEventArgs e)
    {
        // A menu that's already filled keeps its set; OLE keeps sending enters.
        if (_view.HasMenu) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            ShowFiles(files);
        else _view.ShowMessage("Only files and folders can be dropped on Braremex");
    }

    private void ShowFiles(IReadOnlyList<string> files)
    {
        Files = files;
        // The resolver may return a different kind than the one asked for; Kind follows the
        // resolved one, while RequestedKind keeps what the drag asked for.
        var (kind, menu) = _menuFor(files);
        if (DragKeyWatcher.TestMode)
            Log.Write($"wheel filled: was={Kind} now={kind} slices={menu.Items.Count}");
        Kind = kind;
        _view.SetMenu(menu, files, kind);
    }

    private void AnimateOpen()
    {
        Spring((ScaleTransform)_view.RenderTransform, 0.62, 260);
        _view.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(140))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private static void MoveUnderCursor(nint hwnd)
    {
        var p = Native.CursorPosition();
        int size = (int)Math.Round(WheelView.Diameter * Native.ScaleAt(p));
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST,
            p.X - size / 2, p.Y - size / 2, size, size,
            Native.SWP_NOACTIVATE);
    }
}
