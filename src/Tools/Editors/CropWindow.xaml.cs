using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Wheel.Conversion;
using Wheel.Core;
using Wheel.UI;

namespace Wheel.Tools.Editors;

/// <summary>
/// Chooses the area of a picture to keep. One box over the first picture is moved, resized by its
/// corners, or drawn afresh; everything outside it is shaded. The caller gets the box as 0–1
/// fractions of the picture, so several pictures are cropped to the same area whatever their size.
/// </summary>
public partial class CropWindow : Window
{
    private enum Grip { None, Draw, Move, NE, NW, SE, SW }

    private readonly Action<Rect> _apply;
    private readonly Dictionary<Grip, Rectangle> _handles = [];

    private double _iw, _ih;  // full-resolution size of the first picture
    private Rect _box;        // in full-resolution picture pixels

    // How the picture is laid out on the stage, refreshed on resize.
    private Rect _display;
    private double _scale;    // stage pixels per full-resolution pixel

    // An in-progress drag.
    private Grip _grip;
    private Point _dragStart;
    private Rect _boxAtDragStart;

    /// <param name="files">The pictures to crop; the first is shown.</param>
    /// <param name="apply">Called with the area to keep, as fractions of the picture - save cropped copies.</param>
    public CropWindow(IReadOnlyList<string> files, Action<Rect> apply)
    {
        InitializeComponent();
        _apply = apply;
        Header.Text = files.Count == 1 ? "Crop picture" : $"Crop all {files.Count} to the same area";
        ApplyButton.Content = files.Count == 1 ? "Crop" : $"Crop {files.Count}";
        if (files.Count > 1)
            Hint.Text += $" The first picture is shown; the other {files.Count - 1} keep the same part of theirs.";

        // The resize grips sit on the box's corners.
        foreach (var grip in new[] { Grip.NE, Grip.NW, Grip.SE, Grip.SW })
        {
            var dot = new Rectangle
            {
                Width = 12, Height = 12,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Palette.AccentLight),
                StrokeThickness = 2,
                RadiusX = 3, RadiusY = 3,
                Tag = grip,
                Visibility = Visibility.Collapsed,
                Cursor = grip is Grip.NE or Grip.SW ? Cursors.SizeNESW : Cursors.SizeNWSE,
            };
            _handles[grip] = dot;
            Stage.Children.Add(dot);
        }

        Stage.SizeChanged += (_, _) => Layout();
        Stage.MouseLeftButtonDown += OnMouseDown;
        Stage.MouseMove += OnMouseMove;
        Stage.MouseLeftButtonUp += OnMouseUp;

        Loaded += async (_, _) =>
        {
            try
            {
                // The load runs off the UI thread so the window stays responsive; a failure shows
                // up in the loading text instead.
                var full = await Sta.Run(() => ImageConverter.Load(files[0]));
                _iw = full.PixelWidth;
                _ih = full.PixelHeight;
                Photo.Source = full;
                // The box starts as the whole picture, so Crop with nothing moved keeps it all.
                _box = new Rect(0, 0, _iw, _ih);
                Loading.Visibility = Visibility.Collapsed;
                Box.Visibility = Visibility.Visible;
                ApplyButton.IsEnabled = true;
                Layout();
            }
            catch (Exception ex) { Loading.Text = $"Couldn't open the image: {ex.Message}"; }
        };
    }

    // The picture sits centered on the stage at the largest scale that fits, as in BlurWindow.
    private void Layout()
    {
        if (_iw == 0 || Stage.ActualWidth < 10) return;
        const double pad = 24;
        _scale = Math.Min((Stage.ActualWidth - pad * 2) / _iw, (Stage.ActualHeight - pad * 2) / _ih);
        var w = _iw * _scale;
        var h = _ih * _scale;
        _display = new Rect((Stage.ActualWidth - w) / 2, (Stage.ActualHeight - h) / 2, w, h);
        Photo.Width = w;
        Photo.Height = h;
        Canvas.SetLeft(Photo, _display.X);
        Canvas.SetTop(Photo, _display.Y);
        UpdateOverlay();
    }

    private Rect ToStage(Rect r) => new(
        _display.X + r.X * _scale, _display.Y + r.Y * _scale, r.Width * _scale, r.Height * _scale);

    /// <summary>Clamped so a drag that leaves the picture still gives a point on its edge.</summary>
    private Point ToPicture(Point p) => new(
        Math.Clamp((p.X - _display.X) / _scale, 0, _iw),
        Math.Clamp((p.Y - _display.Y) / _scale, 0, _ih));

    private void UpdateOverlay()
    {
        var s = ToStage(_box);
        Canvas.SetLeft(Box, s.X);
        Canvas.SetTop(Box, s.Y);
        Box.Width = s.Width;
        Box.Height = s.Height;
        // Everything of the picture outside the box is darkened.
        Shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(_display), new RectangleGeometry(s));
        foreach (var (grip, dot) in _handles)
        {
            var onLeft = grip is Grip.NW or Grip.SW;
            var onTop = grip is Grip.NW or Grip.NE;
            dot.Visibility = Visibility.Visible;
            Canvas.SetLeft(dot, (onLeft ? s.Left : s.Right) - dot.Width / 2);
            Canvas.SetTop(dot, (onTop ? s.Top : s.Bottom) - dot.Height / 2);
        }
        // Rounded the way ImageTools.Crop rounds, so this is the size the first picture comes out.
        SizeText.Text = $"{Math.Max(1, Math.Round(_box.Width))} × {Math.Max(1, Math.Round(_box.Height))} px";
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_iw == 0) return;
        _dragStart = e.GetPosition(Stage);
        if (e.OriginalSource is FrameworkElement { Tag: Grip grip }) _grip = grip;
        else if (e.OriginalSource == Box) _grip = Grip.Move;
        // A press beside the picture does nothing; on the picture it starts a new box.
        else if (!_display.Contains(_dragStart)) return;
        else _grip = Grip.Draw;
        _boxAtDragStart = _box;
        Stage.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_grip == Grip.None || e.LeftButton != MouseButtonState.Pressed) return;
        var current = ToPicture(e.GetPosition(Stage));
        var b = _boxAtDragStart;
        if (_grip == Grip.Move)
        {
            // Measured in picture pixels and clamped, so the box moves whole and stays on the picture.
            var delta = (e.GetPosition(Stage) - _dragStart) / _scale;
            _box = new Rect(Math.Clamp(b.X + delta.X, 0, _iw - b.Width),
                Math.Clamp(b.Y + delta.Y, 0, _ih - b.Height), b.Width, b.Height);
        }
        else
        {
            // The corner opposite the dragged one stays still; a new box grows from where the drag began.
            var anchor = _grip switch
            {
                Grip.NE => b.BottomLeft,
                Grip.NW => b.BottomRight,
                Grip.SE => b.TopLeft,
                Grip.SW => b.TopRight,
                _ => ToPicture(_dragStart),
            };
            _box = new Rect(anchor, current);
        }
        UpdateOverlay();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_grip == Grip.None) return;
        Stage.ReleaseMouseCapture();
        // A stray click or a sliver under 6 screen pixels puts the box back as it was.
        if (_box.Width * _scale < 6 || _box.Height * _scale < 6) _box = _boxAtDragStart;
        _grip = Grip.None;
        UpdateOverlay();
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Fractions of the picture: X and Y below 1, and the box never reaches past the far edges.
        var x = _box.X / _iw;
        var y = _box.Y / _ih;
        _apply(new Rect(x, y, Math.Min(_box.Width / _iw, 1 - x), Math.Min(_box.Height / _ih, 1 - y)));
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
