using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wheel.Core;
using Wheel.UI;
using Path = System.Windows.Shapes.Path;
using Shape = System.Windows.Shapes.Shape;

namespace Wheel.Wheels;

/// <summary>One liquid ring, classic anatomy: a <b>glass ring</b> of inert bubbles around a large
/// <b>translucent hub</b>. The lens slides between bubbles spring-tweened and grows/shrinks on
/// entry/exit, and only the <i>edge</i> of the hub refracts while its <i>centre</i> stays see-through
/// — Apple's recursive sluggish filter, where the matte layer is the glass body itself rather than
/// a background showing through holes in the lens.</summary>
public sealed class WheelView : Grid
{
    // The ring diameter does not depend on the slice count; extra actions only narrow the drops.
    // No ring overlaps another; the ring diameter stays fixed while the number of slices varies.
    public const double OuterRadius = 158;   // R_out — pill outer edge
    public const double InnerRadius = 62;    // R_in  — bubble inner edge (62·2 = 124 hole)
    public const double ShadowRoom = 30;     // room past R_out where the truffle shadow fades
    private const double OrbitRadius = 108;
    private const double DropHeight = 66;
    private const double HubRadius = 54;
    private const double LensRadius = 41;    // 0.75 × hub: the bubble slides round, slimming at its tangential edges (Apple's liquid glass)

    /// <summary>
    /// Canvas side including shadow margin: (158 + 30) × 2 = 376.
    /// </summary>
    public static double Diameter => (OuterRadius + ShadowRoom) * 2;

    private readonly Palette _p;
    private readonly BitmapSource? _backdrop;
    private readonly BitmapSource? _sharpBackdrop;
    private WheelKind _kind;
    private readonly Canvas _canvas = new();
    private readonly Canvas _glassLayer = new();
    private readonly Canvas _petalLayer = new();
    private readonly Image _lensImage = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly TextBlock _fileText, _pillText, _hintText;
    private readonly Border _pill;
    private readonly List<Action> _hoverActions = [];
    private string _defaultHint = "";

    private LiquidLens? _lens;
    private Point _lensPos;
    private Point _lensVel;
    private Point _lensTarget;
    private double _lensScale;
    private double _lensScaleVel;
    private double _lensScaleTarget;
    private double _lensAngle;
    private bool _animating;
    private TimeSpan _lastFrame;
    private readonly DispatcherTimer _hideLens = new() { Interval = TimeSpan.FromMilliseconds(90) };
    private long _lensFrames;

    private Brush DropFill => _p.IsDark
        ? new LinearGradientBrush(Color.FromArgb(48, 255, 255, 255), Color.FromArgb(16, 255, 255, 255), 45)
        : new LinearGradientBrush(Color.FromArgb(176, 255, 255, 255), Color.FromArgb(88, 255, 255, 255), 45);

    /// <summary>Overrides the device scale used when baking the lens source.</summary>
    public static double? LensScaleOverride { get; set; }

    /// <summary>Fires when a file lands on an idle bubble; the wheel runs its item and closes.</summary>
    public event Action<WheelItem>? ItemDropped;

    /// <summary>Tells the window which slice is under the cursor (centre pill = −1) so a spoken
    /// number selects it; cleared on every menu change and before async menus rebuild.</summary>
    public event Action<int>? SliceHovered;

    public bool HasMenu { get; private set; }

    public WheelView(Palette palette, WheelKind kind, BitmapSource? backdrop = null, BitmapSource? sharpBackdrop = null)
    {
        _p = palette;
        _kind = kind;
        _backdrop = backdrop;
        _sharpBackdrop = sharpBackdrop;
        // Everything below is laid out in a square of Diameter, with c as the shared centre for
        // hub, orbit and wedges.
        Width = Height = Diameter;
        var c = Diameter / 2;

        _canvas.Width = _canvas.Height = Diameter;
        Children.Add(_canvas);

        // Base shadow (beneath the matte hub): the glass ring gets all of the truffle shadow,
        // otherwise seen through the hub's translucent centre it stacks to double weight.
        Place(_canvas, Disc(170, new SolidColorBrush(Color.FromArgb(1, 128, 128, 128))), c - 170, c - 170);

        // Children order is z-order: shadow disc, glass group, bubbles, matte hub, hub text, then
        // lens on top.
        _glassLayer.Width = _glassLayer.Height = Diameter;
        _canvas.Children.Add(_glassLayer);
        _petalLayer.Width = _petalLayer.Height = Diameter;
        _canvas.Children.Add(_petalLayer);

        // The only non-refractive element: a matte base disc, antialiased so it never aliases through
        // the wide gap. Glass hub, glass bubbles.
        Place(_canvas, Disc(HubRadius, _p.Hub, _p.PetalStroke, 1), c - HubRadius, c - HubRadius);
        BuildGlass([]);

        _fileText = new TextBlock
        {
            Foreground = _p.SubtleText, FontSize = 11.0,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 90,
            Margin = new Thickness(0, 0, 0, 4),
        };
        _pillText = new TextBlock
        {
            Foreground = _p.Accent, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Text = KindName(kind),
        };
        // Both capsules skin-coloured so the hub looks like one continuous organ: the file chip a
        // touch lighter, the verb chip a little stronger — each separated by colour, not by a border.
        _pill = new Border
        {
            Background = _p.PillBackground, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 2, 10, 3), HorizontalAlignment = HorizontalAlignment.Center,
            Child = _pillText,
        };
        _hintText = new TextBlock
        {
            Foreground = _p.SubtleText, FontSize = 10, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 88,
            Margin = new Thickness(0, 4, 0, 0), MaxHeight = 28, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_fileText);
        stack.Children.Add(_pill);
        stack.Children.Add(_hintText);
        // Hit-test-invisible so hovering the hub never steals the slice-select number key while the
        // wheel still reads as "coming apart".
        var hub = new Grid { Width = OrbitRadius, Height = OrbitRadius, IsHitTestVisible = false };
        hub.Children.Add(stack);
        Place(_canvas, hub, c - HubRadius, c - HubRadius);

        _lensImage.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270,
            Opacity = _p.IsDark ? 0.55 : 0.30 };
        _canvas.Children.Add(_lensImage);  // topmost, so the lens paints over the bubbles and drops

        // 90ms of empty spot keeps the last drop layout fixed, so dragging between bubbles never reads
        // as a fake bounce at the hub edge. The delayed settle is still a spring, so real exits remain alive.
        _hideLens.Tick += (_, _) => { _hideLens.Stop(); _lensScaleTarget = 0; StartAnimating(); };
        // CompositionTarget.Rendering is static, so the handler must be removed or it keeps firing
        // and keeps this view reachable after unload.
        Unloaded += (_, _) => StopAnimating();

        SetHint("Move onto the orbit");
    }

    public void SetMenu(WheelMenu menu, IReadOnlyList<string> files, WheelKind? kind = null)
    {
        HasMenu = true;
        if (kind is { } k) { _kind = k; _pillText.Text = KindName(k); }
        _petalLayer.Children.Clear();
        _hoverActions.Clear();
        // Dropping the cached lens forces the next hover or the deferred build to bake the new
        // bubbles instead of the old ones.
        _lens = null;                    // new bubbles: the lens image refreshes against the new layout
        _lensImage.Visibility = Visibility.Collapsed;
        // Zero scale and target make the next entry count as a first entry, so the lens snaps to
        // the slice instead of sliding from a stale spot.
        _lensScale = _lensScaleTarget = 0;

        _pill.Visibility = Visibility.Visible;
        // TrimEnd removes a trailing backslash so a folder path still yields its folder name
        // rather than an empty name.
        _fileText.Text = files.Count == 1 ? System.IO.Path.GetFileName(files[0].TrimEnd('\\')) : $"{files.Count} items";

        // An empty menu adds no slices, so no hover or drop can fire; BuildGlass([]) leaves only
        // the hub glass.
        if (menu.Items.Count == 0)
        {
            _pill.Visibility = Visibility.Hidden;
            _defaultHint = menu.EmptyMessage ?? "Nothing to do with these files";
            SetHint(_defaultHint);
            BuildGlass([]);
            return;
        }

        _defaultHint = menu.Note ?? "Drop on a bubble";
        SetHint(_defaultHint);

        var c = Diameter / 2;
        double step = 2 * Math.PI / menu.Items.Count;
        // Width by slice count only (ring diameter is fixed), capped so neighbouring bubbles never
        // crowd: up to 6 items 116, 7 items 92, 8 or more 82.
        double maxWidth = menu.Items.Count >= 8 ? 82 : menu.Items.Count >= 7 ? 92 : 116;
        var drops = new List<Rect>();
        for (int i = 0; i < menu.Items.Count; i++)
        {
            // Slices start at the top (−π/2) and advance clockwise, because screen y grows
            // downward.
            double angle = -Math.PI / 2 + i * step;
            drops.Add(AddDrop(menu.Items[i], i, c, angle, step, maxWidth));
        }
        BuildGlass(drops);  // the lens clips to petal geometry: one glass group, bubbles bleed together

        // Early drag dispatch may call Highlight before WPF gets one layout pass. The lens source is
        // only an approximate bubble ghost, so build it after layout without blocking the caller.
        Dispatcher.BeginInvoke(() => _lens ??= BuildLens(), DispatcherPriority.Loaded);
    }

    public void ShowKind(WheelKind kind)
    {
        _kind = kind;
        _pillText.Text = KindName(kind);
    }

    public void ShowMessage(string message)
    {
        _pill.Visibility = Visibility.Hidden;
        _defaultHint = message;
        SetHint(message);
    }

    /// <summary>Places the lens on one slice immediately for probe captures, because a simulated
    /// Enter otherwise races the spring and the resting image still has a gap over the slice.</summary>
    public void Highlight(int index)
    {
        // Out-of-range indexes, including any index when no menu is set, are ignored.
        if (index < 0 || index >= _hoverActions.Count) return;
        // Forces a synchronous layout pass so BuildLens does not return null for ActualWidth < 1
        // when called before the window has rendered.
        Measure(new Size(Diameter, Diameter));
        Arrange(new Rect(0, 0, Diameter, Diameter));
        UpdateLayout();
        _lens ??= BuildLens();
        _hoverActions[index]();
        // Stopping the spring and copying target to position leaves the lens exactly at rest on
        // the slice, at full scale, with no overshoot.
        StopAnimating();
        _lensPos = _lensTarget;
        _lensVel = default;
        _lensScale = 1;
        DrawLens(1);
    }

    /// <summary>The hub's grouped pixels plus its matte base, with the hub and every bubble joined
    /// into one nonzero-filled glass group. Hosting the bubbles as clipped children of one surface
    /// makes the gap a real optical gradient: boundary blur can reclaim material from either side
    /// instead of stopping at a hand-drawn gap.</summary>
    private void BuildGlass(IReadOnlyList<Rect> drops)
    {
        _glassLayer.Children.Clear();
        double c = Diameter / 2;
        // Nonzero fill makes overlapping hub and bubble shapes union; EvenOdd would punch holes
        // where they overlap.
        var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
        geometry.Children.Add(new EllipseGeometry(new Point(c, c), HubRadius, HubRadius));
        // Radius of half the height gives fully rounded pill ends, matching the bubble rectangles.
        foreach (var d in drops) geometry.Children.Add(new RectangleGeometry(d, d.Height / 2, d.Height / 2));
        geometry.Freeze();

        _glassLayer.Children.Add(new Path
        {
            Data = geometry,
            Fill = _p.Rim,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                BlurRadius = 26, ShadowDepth = 6, Direction = 270,
                Opacity = _p.ShadowOpacity, Color = Colors.Black,
            }
        });
        // Without a backdrop the glass is only the Rim fill and stroke, with no refracted image or
        // tint.
        if (_backdrop != null)
        {
            _glassLayer.Children.Add(new Rectangle
            {
                Width = Diameter, Height = Diameter,
                Fill = new ImageBrush(_backdrop) { Stretch = Stretch.Fill },
                Clip = geometry, IsHitTestVisible = false,
            });
            _glassLayer.Children.Add(new Rectangle
            {
                Width = Diameter, Height = Diameter,
                Fill = Glass.Tint(_p, Glass.Brightness(_backdrop), false),
                Clip = geometry, IsHitTestVisible = false,
            });
        }
        _glassLayer.Children.Add(new Path
        {
            Data = geometry, Stroke = _p.RimStroke, StrokeThickness = 1.2,
            IsHitTestVisible = false,
        });
    }

    /// <summary>Builds one drop on the orbit: a glossy pill with an optional Segoe glyph and its
    /// label, plus a transparent slice of the ring that takes the drag events.</summary>
    private Rect AddDrop(WheelItem item, int index, double c, double angle, double step, double maxWidth)
    {
        const double R = OrbitRadius;
        var centre = new Point(c + R * Math.Cos(angle), c + R * Math.Sin(angle));
        var content = new StackPanel { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
        if (item.Glyph != null) content.Children.Add(new TextBlock
        {
            Text = item.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
            Foreground = _p.PetalText, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3),
        });
        var text = new TextBlock
        {
            Text = item.Label, Foreground = _p.PetalText, FontWeight = FontWeights.SemiBold,
            FontSize = item.Glyph != null ? 10.5 : 13.5, HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = maxWidth - 16,
        };
        content.Children.Add(text);
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Label width plus 28 of padding, clamped so a bubble is never narrower than a circle (66)
        // nor wider than the slice cap; e.g. a 40-wide label gives 68.
        double width = Math.Clamp(content.DesiredSize.Width + 28, DropHeight, maxWidth);

        var petalRect = new Rect(centre.X - width / 2, centre.Y - DropHeight / 2, width, DropHeight);
        Place(_petalLayer, new Rectangle { Width = width, Height = DropHeight,
            RadiusX = DropHeight / 2, RadiusY = DropHeight / 2,
            Fill = DropFill, Stroke = _p.PetalStroke, StrokeThickness = 1, IsHitTestVisible = false },
            petalRect.X, petalRect.Y);
        // Gloss strip is inset 9 on each side (width − 18) and 3 from the top, covering the upper
        // 42 % of the bubble.
        Place(_petalLayer, new Rectangle { Width = width - 18, Height = DropHeight * 0.42,
            RadiusX = DropHeight * 0.21, RadiusY = DropHeight * 0.21,
            Fill = new LinearGradientBrush(
                Color.FromArgb((byte)(_p.IsDark ? 48 : 128), 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255), 90),
            IsHitTestVisible = false },
            petalRect.X + 9, petalRect.Y + 3);
        // After the gloss and inside the clip: if the language forces tiny text into two lines,
        // the second line remains readable even when the one-line baseline would be 10px tall.
        var petalContent = new Grid { Width = width, Height = DropHeight, IsHitTestVisible = false,
            Children = { content } };
        Place(_petalLayer, petalContent, petalRect.X, petalRect.Y);

        // The hit slice starts just outside the hub and reaches past the ring, so the seams between
        // drops still target a slice.
        var path = new Path
        {
            Data = WedgeGeometry(c, InnerRadius, OuterRadius + 10,
                angle - step / 2, angle + step / 2),
            Fill = Brushes.Transparent,     // hit-testable slice, coextensive with the hover lens
            AllowDrop = true,
        };
        _petalLayer.Children.Add(path);
        // Stopping the hide timer cancels a pending shrink when the cursor moves straight from one
        // slice into another.
        Action enter = () => { _hideLens.Stop(); MoveLensTo(centre); _pillText.Text = item.Label;
            SetHint(item.Hint ?? ""); SliceHovered?.Invoke(index); };
        _hoverActions.Add(enter);
        // The HUB isn't this path, so the cursor crossing into it skips DragLeave — which left the
        // last bubble "selected" forever (verb pill pinned to its label, lens glued to it) until
        // something else happened to target another slice. On leaving we restore the wheel state;
        // the 90 ms hide then shrinks the lens away ("nothing under the cursor").
        Action leave = () => { _hideLens.Stop(); _hideLens.Start(); _pillText.Text = KindName(_kind);
            SetHint(_defaultHint); };
        path.DragEnter += (_, e) => { enter(); SetCopyEffect(e); };
        path.DragOver += (_, e) => SetCopyEffect(e);
        path.DragLeave += (_, e) => { leave(); e.Handled = true; };
        // Drop reports Copy and fires ItemDropped regardless of the data format; only
        // DragEnter/DragOver filter on FileDrop.
        path.Drop += (_, e) => { e.Handled = true; e.Effects = DragDropEffects.Copy; ItemDropped?.Invoke(item); };
        return petalRect;
    }

    /// <summary>Bakes the layered display — matte base, glass hub, every bubble with its gradients,
    /// glosses and strokes — into one bitmap so the lens can refract it pixel by pixel (WPF Effects
    /// are GPU-only; no CPU one exists). The bubble overlay holds only non-hub pixels, so the hub
    /// hole in the lens stays transparent and never behaves like an opaque matte.</summary>
    private LiquidLens? BuildLens()
    {
        // Returns null before the first layout or with no bubbles; callers retry through ??= on
        // the next hover or Highlight.
        if (_petalLayer.Children.Count == 0 || ActualWidth < 1) return null;

        double scale = LensScaleOverride ?? VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Bakes at twice the device scale; at 150 % DPI that is 3×, so px = round(376 × 3) = 1128.
        double TestScale = scale * 2;
        int px = (int)Math.Round(Diameter * TestScale);
        var target = new RenderTargetBitmap(px, px, 96 * TestScale, 96 * TestScale, PixelFormats.Pbgra32);

        var backdrop = new DrawingVisual();
        using (var dc = backdrop.RenderOpen())
        {
            if (_sharpBackdrop != null) dc.DrawImage(_sharpBackdrop, new Rect(0, 0, Diameter, Diameter));
            else dc.DrawRectangle(_p.Rim, null, new Rect(0, 0, Diameter, Diameter));
        }
        target.Render(backdrop);

        // The lens image is hidden during the bake so the lens never refracts a copy of itself.
        var lensWasVisible = _lensImage.Visibility;
        _lensImage.Visibility = Visibility.Collapsed;
        var debugEffects = new List<(UIElement Element, Effect? Effect)>();
        // Effects on the glass layer are removed only for the render and restored afterwards, so
        // the live display keeps its shadows.
        foreach (UIElement child in _glassLayer.Children)
        {
            var effect = child.Effect;
            if (effect is null) continue;
            debugEffects.Add((child, effect));
            child.Effect = null;
        }
        _canvas.UpdateLayout();
        target.Render(_canvas);
        foreach (var (element, effect) in debugEffects) element.Effect = effect;
        _lensImage.Visibility = lensWasVisible;
        // Frozen so the bitmap can be shared and read without further change notifications.
        target.Freeze();
        return new LiquidLens(target, TestScale, scale, _p.IsDark);
    }

    /// <summary>Glides the lens to the hovered slice and ensures the classic liquid animation is
    /// running; the first entry snaps position but still springs its scale, so it enters like mercury.</summary>
    private void MoveLensTo(Point target)
    {
        _lens ??= BuildLens();
        // First entry means the lens is essentially invisible and not already growing; a lens
        // still shrinking out does not count once its target is 0 and its scale is above 0.05.
        bool firstEntry = _lensScale < 0.05 && _lensScaleTarget == 0;
        _lensTarget = target;
        _lensScaleTarget = 1;
        if (firstEntry) { _lensPos = target; _lensVel = default; }
        StartAnimating();
    }

    private void StartAnimating()
    {
        // Guard against subscribing OnFrame twice, which would advance the springs twice per
        // frame.
        if (_animating) return;
        _animating = true;
        // Zero marks "no previous frame", so the next OnFrame uses a nominal 1/60 s step.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopAnimating()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same composition time; repeating the step
        // would double-advance the springs.
        if (now == _lastFrame) return;
        // CompositionTarget.Rendering carries the composition clock, not a delta: the first frame
        // assumes one 60 Hz interval, later frames use the elapsed time capped at two intervals so
        // a late tick never makes the spring jump.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60
            : Math.Min((now - _lastFrame).TotalSeconds, 1.0 / 30);
        _lastFrame = now;
        Spring(ref _lensPos, ref _lensVel, _lensTarget, response: 0.32, damping: 0.72, dt);
        // Grow/shrink springs with a little more damping than the position.
        SpringValue(ref _lensScale, ref _lensScaleVel, _lensScaleTarget, response: 0.26, damping: 0.78, dt);

        double speed = Math.Sqrt(_lensVel.X * _lensVel.X + _lensVel.Y * _lensVel.Y);
        // Below speed 40 the angle keeps its last value, so a slowing lens does not spin toward
        // noise in a tiny velocity.
        if (speed > 40) _lensAngle = Math.Atan2(_lensVel.Y, _lensVel.X);
        // Stretch along the motion, capped at 1.38 so fast flicks never shear the lens too far.
        double stretch = 1 + Math.Min(0.38, speed / 1500);
        // Hides only when shrinking toward zero, not while growing from a small scale.
        if (_lensScale < 0.03 && _lensScaleTarget == 0)
        {
            _lensImage.Visibility = Visibility.Collapsed;
            StopAnimating();
            return;
        }
        DrawLens(stretch);

        // All five tolerances must hold, so a lens still wobbling in scale keeps animating even
        // when its position has arrived.
        bool settled = Math.Abs(_lensPos.X - _lensTarget.X) < 0.2 && Math.Abs(_lensPos.Y - _lensTarget.Y) < 0.2
            && speed < 3 && Math.Abs(_lensScale - _lensScaleTarget) < 0.003 && Math.Abs(_lensScaleVel) < 0.01;
        if (settled) StopAnimating();
    }

    /// <summary>Re-refracts the baked layers through the lens and shows the result: at rest scaled by
    /// the spring, in motion stretched into a blob along the motion vector — one real image, not a
    /// cloned shape, so the content inside is distorted too. Pixel-exact at rest.</summary>
    private void DrawLens(double stretch)
    {
        if (_lens == null) return;
        long start = Stopwatch.GetTimestamp();
        // Radius scales with the spring; a negative overshoot of _lensScale is clamped to 0.
        var pixels = _lens.Render(_lensPos.X, _lensPos.Y, LensRadius * Math.Max(0, _lensScale), stretch, _lensAngle);
        // In test mode, every tenth frame's render time is logged.
        if (DragKeyWatcher.TestMode && ++_lensFrames % 10 == 0)
            Log.Write($"lens frame {Stopwatch.GetElapsedTime(start).TotalMilliseconds:0.0} ms, stretch {stretch:0.00}");
        // Divides the pixel size by the lens's DpiScale to size the image in layout units, so it
        // is drawn at 1:1 device pixels.
        double side = pixels.PixelWidth / _lens.DpiScale;
        _lensImage.Source = pixels;
        _lensImage.Width = _lensImage.Height = side;
        Canvas.SetLeft(_lensImage, _lensPos.X - side / 2);
        Canvas.SetTop(_lensImage, _lensPos.Y - side / 2);
        _lensImage.Visibility = Visibility.Visible;
    }

    /// <summary>2nd-order spring via semi-implicit Euler in four substeps per frame. Response tau is
    /// the resting period; damping &lt; 1 overshoots.</summary>
    private static void Spring(ref Point value, ref Point velocity, Point target,
        double response, double damping, double dt)
    {
        double x = value.X, vx = velocity.X, y = value.Y, vy = velocity.Y;
        SpringValue(ref x, ref vx, target.X, response, damping, dt);
        SpringValue(ref y, ref vy, target.Y, response, damping, dt);
        value = new Point(x, y);
        velocity = new Point(vx, vy);
    }

    /// <summary>One-dimensional damped spring, advanced in four semi-implicit Euler substeps.</summary>
    private static void SpringValue(ref double value, ref double velocity, double target,
        double response, double damping, double dt)
    {
        // With omega = 2π/response, k = omega² and damp = 2·damping·omega; for response 0.32 and
        // damping 0.72, omega ≈ 19.6, k ≈ 385, damp ≈ 28.3.
        double omega = 2 * Math.PI / response;
        double k = omega * omega;
        double damp = 4 * Math.PI * damping / response;
        const int steps = 4;
        // Four substeps keep the stiff spring stable; at 60 Hz each substep is about 4.2 ms.
        double h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            // Velocity is updated first and the new velocity moves the value, which is the
            // semi-implicit Euler ordering.
            velocity += (-k * (value - target) - damp * velocity) * h;
            value += velocity * h;
        }
    }

    private static string KindName(WheelKind kind) => kind switch
    {
        WheelKind.Convert => "CONVERT",
        WheelKind.Tools => "TOOLS",
        _ => "ACTIONS",
    };

    private static void SetCopyEffect(DragEventArgs e)
    {
        // Only file drops show the copy cursor; any other payload shows none.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void SetHint(string hint)
    {
        _hintText.Text = hint;
        // An empty hint collapses the line so the hub stack stays vertically centred.
        _hintText.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Ellipse Disc(double radius, Brush fill, Brush? stroke = null, double thickness = 0,
        Effect? effect = null) => new()
    {
        Width = radius * 2, Height = radius * 2, Fill = fill,
        Stroke = stroke, StrokeThickness = thickness, Effect = effect, IsHitTestVisible = false,
    };

    private static Ellipse Disc(double radius, Brush fill, Brush? stroke, Effect? effect) =>
        Disc(radius, fill, stroke, 0, effect);

    /// <summary>An annular sector between two angles. The outer radius extends past the glass
    /// perimeter, so the drop's own shadow stays hoverable.</summary>
    private static Geometry WedgeGeometry(double c, double r0, double r1, double a0, double a1)
    {
        Point At(double r, double a) => new(c + r * Math.Cos(a), c + r * Math.Sin(a));
        // A wedge spanning almost a full turn (a one-item menu) cannot be one arc pair: the arc's
        // start and end points coincide. Ring subtraction in geometry instead.
        if (a1 - a0 > 2 * Math.PI - 0.01)
        {
            var ring = Geometry.Combine(
                new EllipseGeometry(new Point(c, c), r1, r1),
                new EllipseGeometry(new Point(c, c), r0, r0), GeometryCombineMode.Exclude, null);
            ring.Freeze();
            return ring;
        }
        var figure = new PathFigure { StartPoint = At(r1, a0), IsClosed = true };
        // The large-arc flag is needed once a slice spans more than half a turn, e.g. with two
        // items.
        figure.Segments.Add(new ArcSegment(At(r1, a1), new Size(r1, r1), 0, a1 - a0 > Math.PI,
            SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(At(r0, a1), true));
        // The inner arc runs counterclockwise back to the start angle so the figure closes as one
        // annular sector.
        figure.Segments.Add(new ArcSegment(At(r0, a0), new Size(r0, r0), 0, a1 - a0 > Math.PI,
            SweepDirection.Counterclockwise, true));
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        return geometry;
    }

    private static void Place(Canvas canvas, UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        canvas.Children.Add(element);
    }
}
