/*
 * Keeps one shelf window at a time in a static field: the first Add builds it, and closing it
 * clears the field so the next Add builds a fresh one. Paths live in _paths, and each has a row in
 * _rows, so every add or removal updates both along with the count label. A drag starts from a row
 * or the "Drag all" handle only after the pointer moves past the system drag distance from the
 * press point. After a Move, rows whose files are gone are removed, and removing the last one
 * closes the window.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wheel.Interop;
using Wheel.UI;

namespace Wheel.Actions;

/// <summary>
/// The drop shelf docked at the right screen edge, holding files while the
/// user carries them somewhere.  The shelf is both a drag source and a drop
/// target for plain file drops; a file leaves it when it is moved away,
/// removed from its row, or the shelf is closed.
/// </summary>
public sealed class FloatShelfWindow : Window
{
    /// <summary>
    /// Null whenever no shelf is open; reset by the Closed handler.
    /// </summary>
    private static FloatShelfWindow? _instance;

    /// <summary>Shows the shelf (creating it once) and adds these file system paths.</summary>
    public static void Add(IEnumerable<string> paths, Palette palette)
    {
        // Creates the window only when none is open, so later calls add to the same shelf.
        _instance ??= new FloatShelfWindow(palette);
        _instance.AddPaths(paths);
        // Called on every add; with ShowActivated off, showing it again does not take focus from
        // the current app.
        _instance.Show();
    }

    private readonly Palette _p;
    private readonly List<string> _paths = new();
    private readonly StackPanel _rows = new();
    private readonly TextBlock _count;
    private readonly GlassCard _card;
    /// <summary>
    /// Shared by the rows and the "Drag all" handle; it is measured in window coordinates, which
    /// StartDragIfMoved also uses.
    /// </summary>
    private Point _pressPoint;

    private FloatShelfWindow(Palette palette)
    {
        _p = palette;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false; // a toolbar-style surface, not a document window
        ShowActivated = false; // adding files must not steal the foreground app
        ResizeMode = ResizeMode.NoResize;
        Width = 270;
        // Only the height follows the content; the width stays at 270, which DockToRightEdge
        // scales to physical pixels.
        SizeToContent = SizeToContent.Height;
        AllowDrop = true;

        _count = new TextBlock
        {
            Foreground = _p.Text, FontWeight = FontWeights.SemiBold,
            FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        };

        // Send the whole shelf to another app in one gesture — a handle of
        // its own, dragged like a row.
        var dragAll = new Border
        {
            Background = _p.PillBackground, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4), Cursor = Cursors.SizeAll,
            Margin = new Thickness(8, 0, 8, 0),
            ToolTip = "Drag everything on the shelf into another app",
            Child = new TextBlock
            {
                Text = "Drag all", Foreground = _p.Accent,
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            },
        };
        // Uses the preview event so the press point is recorded before any child element handles
        // the press.
        dragAll.PreviewMouseLeftButtonDown += (_, e) => _pressPoint = e.GetPosition(this);
        // Copies the list when the drag starts, so later removals do not change what is being
        // dragged.
        dragAll.MouseMove += (_, e) => StartDragIfMoved(e, dragAll, _paths.ToArray());

        var close = new TextBlock
        {
            Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11, Foreground = _p.SubtleText, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Close the shelf (files stay where they are)",
        };
        // Only closes the window; the Closed handler then clears _instance.
        close.MouseLeftButtonUp += (_, _) => Close();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Children docked right are added first, so close sits at the far right, dragAll to its
        // left, and the last child, _count, fills the rest.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(dragAll, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(dragAll);
        header.Children.Add(_count);

        var stack = new StackPanel();
        stack.Children.Add(header);
        var scroll = new ScrollViewer
        {
            Content = _rows, MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        stack.Children.Add(scroll);

        _card = new GlassCard(_p, stack, 18, new Thickness(12)) { Margin = new Thickness(12) };
        Content = _card;

        DragOver += (_, e) =>
        {
            // Offers Copy for file drops only, so a drop onto the shelf never moves files out of
            // their folder.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // Data that is not a file list is ignored, but the drop is still marked handled.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
                AddPaths(dropped);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        };

        // Runs at SourceInitialized because that is the first point where the window has a handle.
        SourceInitialized += (_, _) =>
            Native.MakeNonActivating(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // SizeToContent grows the window as rows are added, so it re-docks to
        // the right edge on each resize rather than drifting off-screen.
        SizeChanged += (_, _) => DockToRightEdge();
        Closed += (_, _) => _instance = null;
    }

    private void AddPaths(IEnumerable<string> paths)
    {
        // The filter runs lazily, so each check sees paths added earlier in the same batch: adding
        // "a.txt" and "A.TXT" together gives one row.
        foreach (string path in paths.Where(p => !_paths.Contains(p, StringComparer.OrdinalIgnoreCase)))
        {
            _paths.Add(path);
            _rows.Children.Add(CreateRow(path));
        }
        // One item gives "1 item"; three give "3 items".
        _count.Text = _paths.Count == 1 ? "1 item" : $"{_paths.Count} items";
    }

    private FrameworkElement CreateRow(string path)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6),
            Cursor = Cursors.Hand, Background = Brushes.Transparent, ToolTip = path,
        };

        var grid = new DockPanel();
        var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0), Source = IconFor(path) };
        var remove = new TextBlock
        {
            Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 9, Foreground = _p.SubtleText, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0), ToolTip = "Remove from shelf",
        };
        // Marking the event handled stops it from bubbling up to the row underneath.
        remove.MouseLeftButtonUp += (_, e) => { RemovePath(path, row); e.Handled = true; };
        DockPanel.SetDock(remove, Dock.Right);
        grid.Children.Add(remove);
        grid.Children.Add(icon);
        grid.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(path.TrimEnd('\\')), Foreground = _p.Text,
            FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        row.Child = grid;

        row.MouseEnter += (_, _) => row.Background = _p.PillBackground;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.PreviewMouseLeftButtonDown += (_, e) => _pressPoint = e.GetPosition(this);
        row.MouseMove += (_, e) => StartDragIfMoved(e, row, new[] { path });
        return row;
    }

    private void RemovePath(string path, FrameworkElement row)
    {
        _paths.Remove(path);
        _rows.Children.Remove(row);
        // An empty shelf closes itself; the return skips the label update on a window that is
        // closing.
        if (_paths.Count == 0) { Close(); return; }
        _count.Text = _paths.Count == 1 ? "1 item" : $"{_paths.Count} items";
    }

    private void StartDragIfMoved(MouseEventArgs e, DependencyObject source, string[] paths)
    {
        // Nothing happens unless the left button is still down and there is something to drag.
        if (e.LeftButton != MouseButtonState.Pressed || paths.Length == 0)
            return;
        // If both thresholds were 4, a move of (2, 1) from the press point would wait and a move
        // of (5, 1) would start the drag.
        var delta = e.GetPosition(this) - _pressPoint;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // After a move, the rows whose files are gone from their old place
        // leave the shelf; a copy or link keeps them.
        var result = DragDrop.DoDragDrop(source, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link);
        // DoDragDrop waits until the drop finishes; a Move result alone is not enough, so each
        // path is also checked to be gone from disk.
        if (result == DragDropEffects.Move)
            foreach (string path in paths.Where(p => !File.Exists(p) && !Directory.Exists(p)).ToList())
                RemovePath(path, _rows.Children.OfType<FrameworkElement>().First(r => (string?)r.ToolTip == path));
    }

    // Logical→physical via Native.ScaleAt + SetWindowPos, centred vertically
    // on the working area of the cursor's monitor.
    private void DockToRightEdge()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before the window has a handle there is nothing to position.
        if (hwnd == IntPtr.Zero) return;
        var cursor = Native.CursorPosition();
        var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y)).WorkingArea;
        double scale = Native.ScaleAt(cursor);
        int w = (int)Math.Round(ActualWidth * scale), h = (int)Math.Round(ActualHeight * scale);
        // Example: with a working area right edge of 1920, top 0 and height 1040, and a window of
        // 405×450 physical pixels, the window goes to x 1515, y 295.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, area.Right - w, area.Top + (area.Height - h) / 2, w, h, 0x0010);
        // Refreshes the card's glass after each reposition.
        _card.RefreshGlass();
    }

    private static ImageSource? IconFor(string path)
    {
        try
        {
            // Folders get no icon.
            if (Directory.Exists(path))
                return null;
            // The using block disposes the icon once the bitmap source has been made from its
            // handle.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null)
                return null;
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only, as WPF needs for it to be shared.
            source.Freeze();
            return source;
        }
        catch (Exception) { return null; }
    }
}
