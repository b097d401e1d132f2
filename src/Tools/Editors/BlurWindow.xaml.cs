using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Wheel;
using Wheel.Conversion;
using Wheel.Core;
using Wheel.UI;

namespace Wheel.Tools.Editors;

/// <summary>
/// Editor for covering parts of a picture.
/// Drag on the picture to draw a box over a face or a phone number, drag a corner to fit it
/// better, drag a finished box to move it; the picture updates live with the style at the
/// bottom. Nothing in this window touches the original - the caller gets the boxes (as
/// fractions of the picture) and the style, and saves a covered COPY.
/// </summary>
public partial class BlurWindow : Window
{
    /// <summary>Biggest picture we mask for live preview - the original never grows, it's just shown smaller.</summary>
    private const double PreviewMaxSide = 1600;

    private enum Grip { None, Draw, Move, NE, NW, SE, SW }

    private static readonly (string Label, HideStyle Style)[] StyleChoices =
    [
        ("Blur", HideStyle.Blur),
        ("Pixelate", HideStyle.Pixelate),
        ("Black box", HideStyle.BlackBox),
    ];

    private readonly Action<IReadOnlyList<Rect>, HideStyle> _apply;
    private readonly List<Rect> _boxes = [];   // in full-resolution picture pixels
    private readonly List<Rectangle> _frames = [];
    private readonly Dictionary<Grip, Rectangle> _handles = [];

    private BitmapSource? _preview;
    private double _previewScale; // preview pixels per full-resolution pixel
    private double _iw, _ih;      // full-resolution size
    private int _selected = -1;
    private HideStyle _style;

    // How the picture is laid out on the stage, refreshed on resize.
    private Rect _display; // the picture's place in stage coordinates
    private double _scale; // stage pixels per full-resolution pixel

    // An in-progress drag.
    private Grip _grip;
    private Point _dragStart;
    private Rect _boxAtDragStart;

    /// <param name="file">The picture to cover.</param>
    /// <param name="areas">
    /// Previously saved boxes, as fractions of the picture, so the same areas don't have to be
    /// boxed again.
    /// </param>
    /// <param name="style">How the boxed areas are hidden.</param>
    /// <param name="apply">Called with the final boxes (as fractions of the picture) and style - save a copy.</param>
    public BlurWindow(string file, IReadOnlyList<Rect>? areas, HideStyle style,
        Action<IReadOnlyList<Rect>, HideStyle> apply)
    {
        InitializeComponent();
        _apply = apply;
        _style = style;

        foreach (var (label, hideStyle) in StyleChoices)
        {
            var radio = new RadioButton
            {
                Content = label,
                GroupName = "Style",
                Style = (Style)FindResource("Segment"),
                IsChecked = hideStyle == _style,
            };
            radio.Checked += (_, _) => { _style = hideStyle; RefreshPicture(); };
            Styles.Children.Add(radio);
        }

        // The resize grips - reused whichever box is selected.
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
            Panel.SetZIndex(dot, 2);
            _handles[grip] = dot;
            Stage.Children.Add(dot);
        }

        Stage.SizeChanged += (_, _) => Layout();
        Stage.MouseLeftButtonDown += OnMouseDown;
        Stage.MouseMove += OnMouseMove;
        Stage.MouseLeftButtonUp += OnMouseUp;
        KeyDown += (_, e) =>
        {
            // Backspace removes too, but only while a box is selected.
            if (e.Key is Key.Delete or Key.Back && _selected >= 0) { OnRemove(this, e); e.Handled = true; }
        };

        Loaded += async (_, _) =>
        {
            try
            {
                // The load runs off the UI thread so the window stays responsive; a failure shows
                // up in the loading text instead.
                var full = await Sta.Run(() => ImageConverter.Load(file));
                _iw = full.PixelWidth;
                _ih = full.PixelHeight;
                // Never scales up: a 4000x3000 picture gives 1600/4000 = 0.4 and a 1200x900
                // preview, while a 1200-pixel picture keeps 1.0 and is shown as is.
                _previewScale = Math.Min(1, PreviewMaxSide / Math.Max(_iw, _ih));
                _preview = _previewScale < 1
                    ? ImageTools.Resize(full, (int)Math.Round(_iw * _previewScale), (int)Math.Round(_ih * _previewScale))
                    : full;
                // Saved boxes arrive as fractions of the picture; the editor works in
                // picture pixels, so scale them back up before they go on the canvas.
                foreach (var area in areas ?? [])
                    _boxes.Add(new Rect(area.X * _iw, area.Y * _ih, area.Width * _iw, area.Height * _ih));
                Loading.Visibility = Visibility.Collapsed;
                ApplyButton.IsEnabled = true;
                RefreshPicture();
                Layout();
            }
            catch (Exception ex) { Loading.Text = $"Couldn't open the image: {ex.Message}"; }
        };
    }

    // Boxes over the picture, in the 0..1 fractions the mask code takes.
    private IReadOnlyList<Rect> Relative() =>
        _boxes.Select(b => new Rect(b.X / _iw, b.Y / _ih, b.Width / _iw, b.Height / _ih)).ToList();

    // (Re)draw the picture with the boxes hidden in it - this IS the live preview.
    private void RefreshPicture()
    {
        if (_preview is null) return;
        // With no boxes the preview is shown untouched rather than run through the mask code.
        Photo.Source = _boxes.Count == 0
            ? _preview
            : ImageTools.HideAreas(_preview, Relative(), _style, _previewScale);
        ClearButton.IsEnabled = _boxes.Count > 0;
        RemoveButton.IsEnabled = _selected >= 0;
    }

    // The picture sits centered on the stage at the largest scale that fits.
    private void Layout()
    {
        // Skipped until the picture has loaded and the stage has a real size; SizeChanged calls
        // this again later.
        if (_preview is null || Stage.ActualWidth < 10) return;
        const double pad = 24;
        // Fit inside a 24-pixel margin on each side: a 1000x600 stage and a 4000x3000 picture give
        // min(952/4000, 552/3000) = 0.184.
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

    /// <summary>
    /// From picture pixels to stage position, using the fit computed in Layout.
    /// </summary>
    private Rect ToStage(Rect r) => new(
        _display.X + r.X * _scale, _display.Y + r.Y * _scale, r.Width * _scale, r.Height * _scale);

    /// <summary>
    /// Clamped so a drag that leaves the picture still gives a point on its edge.
    /// </summary>
    private Point ToPicture(Point p) => new(
        Math.Clamp((p.X - _display.X) / _scale, 0, _iw),
        Math.Clamp((p.Y - _display.Y) / _scale, 0, _ih));

    private void UpdateOverlay()
    {
        // Sync the frame rectangles with the box list.
        while (_frames.Count < _boxes.Count)
        {
            var frame = new Rectangle { StrokeThickness = 2, Fill = Brushes.Transparent,
                Cursor = Cursors.SizeAll, RadiusX = 4, RadiusY = 4 };
            Panel.SetZIndex(frame, 1);
            _frames.Add(frame);
            Stage.Children.Add(frame);
        }
        while (_frames.Count > _boxes.Count)
        {
            Stage.Children.Remove(_frames[^1]);
            _frames.RemoveAt(_frames.Count - 1);
        }

        for (var i = 0; i < _boxes.Count; i++)
        {
            var s = ToStage(_boxes[i]);
            var frame = _frames[i];
            frame.Tag = i;
            var selected = i == _selected;
            frame.Stroke = selected ? new SolidColorBrush(Palette.AccentLight)
                : new SolidColorBrush(Color.FromArgb(0xDC, 0xFF, 0xFF, 0xFF));
            frame.StrokeDashArray = selected ? null : [4, 3];
            Canvas.SetLeft(frame, s.X);
            Canvas.SetTop(frame, s.Y);
            frame.Width = s.Width;
            frame.Height = s.Height;
        }

        foreach (var (grip, dot) in _handles)
        {
            if (_selected < 0)
            {
                dot.Visibility = Visibility.Collapsed;
                continue;
            }
            var s = ToStage(_boxes[_selected]);
            var onLeft = grip is Grip.NW or Grip.SW;
            var onTop = grip is Grip.NW or Grip.NE;
            dot.Visibility = Visibility.Visible;
            Canvas.SetLeft(dot, (onLeft ? s.Left : s.Right) - dot.Width / 2);
            Canvas.SetTop(dot, (onTop ? s.Top : s.Bottom) - dot.Height / 2);
        }
    }

    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_preview is null) return;
        Stage.Focus();
        _dragStart = e.GetPosition(Stage);
        // A handle belongs to the selected box; otherwise we're starting a new box or
        // grabbing an existing one.
        if (e.OriginalSource is FrameworkElement { Tag: Grip grip } && _selected >= 0)
        {
            _grip = grip;
        }
        else if (e.OriginalSource is FrameworkElement { Tag: int picked })
        {
            _selected = picked;
            _grip = Grip.Move;
        }
        else
        {
            // A press outside the picture just clears the selection, so a new box can only start
            // on the picture itself.
            if (!_display.Contains(_dragStart))
            {
                _selected = -1;
                _grip = Grip.None;
                RefreshPicture();
                UpdateOverlay();
                return;
            }
            var start = ToPicture(_dragStart);
            _boxes.Add(new Rect(start, new Size(0, 0)));
            _selected = _boxes.Count - 1;
            _grip = Grip.Draw;
        }
        // Snapshot of the box when the drag begins; moves and resizes are worked out from this
        // each time, not added up from the last mouse event.
        _boxAtDragStart = _boxes[_selected];
        // Capture keeps the move and up events coming when the pointer leaves the stage mid-drag.
        Stage.CaptureMouse();
        UpdateOverlay();
        RemoveButton.IsEnabled = true;
        e.Handled = true;
    }

    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Stops when the button was released outside the window without an up event reaching the
        // stage.
        if (_grip == Grip.None || _selected < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        var current = ToPicture(e.GetPosition(Stage));
        var b = _boxAtDragStart;

        if (_grip == Grip.Move)
        {
            // The gesture comes in raw stage pixels; moving the box is measured in
            // picture pixels, so bring the delta down first.
            var delta = (e.GetPosition(Stage) - _dragStart) / _scale;
            // The clamp keeps the whole box inside the picture, so a box can't be pushed partly
            // off an edge; its size never changes while moving.
            _boxes[_selected] = new Rect(
                Math.Clamp(b.X + delta.X, 0, _iw - b.Width),
                Math.Clamp(b.Y + delta.Y, 0, _ih - b.Height),
                b.Width, b.Height);
        }
        else
        {
            // The corner opposite the one being dragged stays still.
            var anchor = _grip switch
            {
                Grip.NE => b.BottomLeft,
                Grip.NW => b.BottomRight,
                Grip.SE => b.TopLeft,
                Grip.SW => b.TopRight,
                _ => b.TopLeft,
            };
            // Built from two corners, so dragging past the anchor flips the box instead of giving
            // a negative size; the dragged point is already clamped to the picture by ToPicture.
            _boxes[_selected] = new Rect(anchor, current);
        }
        UpdateOverlay();
    }

    private void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_grip == Grip.None) return;
        Stage.ReleaseMouseCapture();
        // The 6-pixel minimum is measured on screen, so at a scale of 0.5 a box must be at least
        // 12 picture pixels on each side.
        if (_selected >= 0
            && (_boxes[_selected].Width * _scale < 6 || _boxes[_selected].Height * _scale < 6))
        {
            // A stray click or a sliver - an invisible mask is never what was wanted.
            if (_grip == Grip.Draw)
            {
                // A new box that ends too small is dropped; a resized one goes back to its size
                // before the drag.
                _boxes.RemoveAt(_selected);
                _selected = -1;
            }
            else
            {
                _boxes[_selected] = _boxAtDragStart;
            }
        }
        _grip = Grip.None;
        UpdateOverlay();
        RefreshPicture();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (_selected < 0) return;
        _boxes.RemoveAt(_selected);
        _selected = -1;
        UpdateOverlay();
        RefreshPicture();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _boxes.Clear();
        _selected = -1;
        UpdateOverlay();
        RefreshPicture();
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Nothing goes back to the caller before the picture has loaded.
        if (_preview is null) return;
        _apply(Relative(), _style);
        Close();
    }
}
