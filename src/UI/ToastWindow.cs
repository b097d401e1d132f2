/*
 * Builds and places the transient toasts for long-running operations. A caller gets a toast from
 * Show, may add a cancel or extra action, reports with SetProgress, and ends it with Complete or
 * Fail, which start a timer that closes it. Every toast registers in a shared static list once
 * loaded and leaves it when closed. Each load, resize or close repositions all listed toasts, so
 * the stack stays packed without callers doing anything.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wheel.Interop;

namespace Wheel.UI;

// The bottom-right operation toast: one window per operation, stacked upward on the
// cursor's screen, in the wheel's glass card and palette. It shows progress, then either
// a result (with an optional "Show in folder" action) or an error, and closes itself.
public sealed class ToastWindow : Window
{
    private readonly Palette _p;
    private readonly TextBlock _icon, _title, _detail;
    private readonly ProgressBar _progress;
    private readonly Button _reveal, _cancel;
    private readonly GlassCard _card;
    private readonly DispatcherTimer _autoClose = new();
    /// <summary>
    /// Kept in load order: Reflow places the first entry lowest, so newer toasts stack above older
    /// ones.
    /// </summary>
    private static readonly List<ToastWindow> Open = [];
    private string? _revealPath;

    public static ToastWindow Show(Palette palette, string title, string detail, bool busy = true)
    {
        var toast = new ToastWindow(palette, title, detail, busy);
        toast.Show();
        return toast;
    }

    // A one-liner for simpler callers (the settings pane) -- show and let it go.
    public static void Notify(Palette palette, string title, string detail = "", bool error = false)
    {
        // busy is false, so the progress bar never shows; errors close after Fail's 8 seconds,
        // successes after 2.5 with no reveal button.
        var t = Show(palette, title, detail, busy: false);
        if (error) t.Fail(title, detail);
        else t.Complete(title, detail, null, 2.5);
    }

    private ToastWindow(Palette palette, string title, string detail, bool busy)
    {
        _p = palette;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing without activation keeps keyboard focus wherever the user was working.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // Only the width is fixed; text wrapping changes the height, which raises SizeChanged and
        // so a Reflow.
        SizeToContent = SizeToContent.Height;
        Width = 340;

        _icon = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Text = "\uE895" };
        var dot = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = _p.Hot, Child = _icon, VerticalAlignment = VerticalAlignment.Top };
        _title = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = _p.Text, TextTrimming = TextTrimming.CharacterEllipsis };
        _detail = new TextBlock { Text = detail, FontSize = 12, Foreground = _p.SubtleText,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        _progress = new ProgressBar { Height = 4, Margin = new Thickness(0, 10, 0, 0), IsIndeterminate = true,
            Foreground = _p.Accent, Background = _p.PillBackground, BorderThickness = new Thickness(0),
            Visibility = busy ? Visibility.Visible : Visibility.Collapsed };
        _reveal = CardButton("Show in folder");
        // _revealPath is set only by Complete; while it is null, Reveal returns without starting
        // Explorer.
        _reveal.Click += (_, _) => { Reveal(_revealPath); Close(); };
        _cancel = CardButton("Cancel");

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_reveal);
        actions.Children.Add(_cancel);

        var close = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, Foreground = _p.SubtleText, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 2, 0, 0) };
        close.MouseLeftButtonUp += (_, _) => Close();

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(_title);
        text.Children.Add(_detail);
        text.Children.Add(_progress);
        text.Children.Add(actions);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1); Grid.SetColumn(close, 2);
        grid.Children.Add(dot);
        grid.Children.Add(text);
        grid.Children.Add(close);

        _card = new GlassCard(_p, grid) { Margin = new Thickness(12) };
        Content = _card;

        _autoClose.Tick += (_, _) => Close();
        SourceInitialized += (_, _) => Native.MakeNonActivating(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // Joining the list only on Loaded means Reflow measures the toast after layout, not at
        // zero size; the Closed handler removes it again so the toasts above drop down.
        Loaded += (_, _) => { Open.Add(this); Reflow(); };
        SizeChanged += (_, _) => Reflow();
        Closed += (_, _) => { _autoClose.Stop(); Open.Remove(this); Reflow(); };
    }

    public void AddAction(string text, Action action)
    {
        var b = CardButton(text);
        b.Visibility = Visibility.Visible;
        // Unlike the reveal and cancel buttons, this one is visible at once, even while the
        // operation is still busy.
        b.Click += (_, _) => { action(); Close(); };
        ((Panel)_reveal.Parent).Children.Add(b); // appended after the existing (for now hidden) buttons
    }

    public void AllowCancel(Action cancel)
    {
        _cancel.Visibility = Visibility.Visible;
        // The button disables itself on the first click, so the cancel callback runs once per
        // call. A later SetProgress overwrites the "Cancelling…" text.
        _cancel.Click += (_, _) => { _cancel.IsEnabled = false; _detail.Text = "Cancelling…"; cancel(); };
    }

    private Button CardButton(string text) => new()
    {
        Content = text, Margin = new Thickness(0, 10, 8, 0), Padding = new Thickness(10, 4, 10, 4),
        Visibility = Visibility.Collapsed, Cursor = Cursors.Hand, Foreground = _p.Accent,
        Background = _p.PillBackground, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold,
    };

    public void SetProgress(double fraction, string detail)
    {
        _progress.IsIndeterminate = false;
        // The bar keeps its default 0–100 range, so a fraction of 0.42 shows as 42. The first call
        // also ends the indeterminate animation.
        _progress.Value = fraction * 100;
        _detail.Text = detail;
    }

    public void Complete(string title, string detail, string? revealPath, double seconds = 6)
    {
        _icon.Text = "\uE73E";
        _title.Text = title;
        _detail.Text = detail;
        _progress.Visibility = Visibility.Collapsed;
        _cancel.Visibility = Visibility.Collapsed;
        _revealPath = revealPath;
        // The reveal button appears only when a path is given; Notify passes null.
        _reveal.Visibility = revealPath is null ? Visibility.Collapsed : Visibility.Visible;
        CloseAfter(seconds);
    }

    public void Fail(string title, string detail)
    {
        _icon.Text = "\uE783";
        ((Border)_icon.Parent).Background = _p.Error;
        _title.Text = title;
        _detail.Text = detail;
        _progress.Visibility = Visibility.Collapsed;
        _cancel.Visibility = Visibility.Collapsed;
        CloseAfter(8);
    }

    private void CloseAfter(double seconds) { _autoClose.Interval = TimeSpan.FromSeconds(seconds); _autoClose.Start(); }

    public static void Reveal(string? path)
    {
        if (path is null) return;
        // explorer's "/select," opens the containing folder with the file highlighted.
        // ArgumentList passes the path as its own argument, so paths with spaces still arrive
        // whole.
        Process.Start(new ProcessStartInfo("explorer.exe")
        { ArgumentList = { "/select,", path }, UseShellExecute = false });
    }

    // Stacks the open toasts upward from the bottom-right corner of the work area of the
    // screen under the cursor.
    private static void Reflow()
    {
        // Every toast goes to the screen under the cursor at reflow time, not the screen it was
        // first shown on.
        Native.POINT cur = Native.CursorPosition();
        System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cur.X, cur.Y)).WorkingArea;
        // Sizes are device px; SetWindowPos wants device px too.
        double forCursor = Native.ScaleAt(cur);
        int bottom = bounds.Bottom; // device px
        foreach (var w in Open)
        {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // A toast without a window handle yet is skipped and takes no room in the stack.
            if (h == IntPtr.Zero) continue;
            // ActualWidth is in device-independent units, so it is scaled to device pixels. At a
            // scale of 1.5 the 340-wide window becomes 510 px, including the card's 12-unit
            // margin.
            int width = (int)Math.Round(w.ActualWidth * forCursor);
            int height = (int)Math.Round(w.ActualHeight * forCursor);
            // Right-aligned to the work area. With a work-area bottom of 1040 and a height of 150,
            // the first toast lands at y 890, and the next one's bottom becomes 890.
            Native.SetWindowPos(h, Native.HWND_TOPMOST, bounds.Right - width, bottom - height, width, height,
                0x0010 /* NOACTIVATE */);
            w._card.RefreshGlass();
            bottom -= height;
        }
    }
}
