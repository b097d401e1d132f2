/*
 * Lets the user pick a layout, background colour, output width, spacing and corner rounding for a
 * collage of the given files, reorder those files, and see a live preview before the final order
 * and settings go to the caller's callback. When the window loads, every picture is decoded
 * through Sta.Run and scaled down into _thumbs, which stays index-aligned with _files. Previews
 * are skipped until that has finished. Each control change goes through Changed, which restarts a
 * 60 ms timer, so a burst of slider moves produces a single RenderPreview. The preview is drawn
 * from the thumbnails at a fixed width, while Apply passes the width the user chose.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wheel.Core;
using Wheel.UI;

namespace Wheel.Tools.Editors
{
    public partial class CollageWindow
    {
        /// <summary>
        /// Width the preview is always rendered at, so the cost of a preview doesn't grow with the
        /// output width the user picks.
        /// </summary>
        private const double PreviewWidth = 900;

        /// <summary>The backdrop colours you can choose from.</summary>
        private static readonly Color[] BackgroundColors =
        {
            Colors.White,
            Color.FromRgb(241, 241, 244),
            Color.FromRgb(28, 28, 34),
            Colors.Black,
            Color.FromRgb(91, 71, 224),
            Color.FromRgb(246, 231, 242),
            Color.FromRgb(255, 244, 224),
        };

        /// <summary>
        /// Settings looks up this array by WidthBox.SelectedIndex, so it must stay in the same
        /// order as the box's items; the default index 1 gives 2048 px.
        /// </summary>
        private static readonly int[] Widths = { 1080, 2048, 3000, 4096 };

        /// <summary>
        /// Receives the final file order and the settings when Apply is pressed.
        /// </summary>
        private readonly Action<IReadOnlyList<string>, CollageSettings> _apply;

        /// <summary>Working copies of the user's files, in the order they'll go into the collage.</summary>
        private readonly List<string> _files;

        /// <summary>The scaled-down pictures, one per file and in the same order.</summary>
        private readonly List<BitmapSource> _thumbs = new();

        /// <summary>
        /// Outer borders of the colour swatches, indexed like BackgroundColors, which is how
        /// SelectColor finds the one to highlight.
        /// </summary>
        private readonly List<Border> _colorRings = new();
        /// <summary>
        /// Each change restarts this timer, so it fires only after 60 ms with no further changes;
        /// the tick handler then stops it.
        /// </summary>
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// Starts at the enum's default value, and the constructor pre-checks the layout button
        /// that matches it.
        /// </summary>
        private CollageLayout _layout;
        private Color _background = BackgroundColors[0];

        public CollageWindow(IReadOnlyList<string> files, Action<IReadOnlyList<string>, CollageSettings> apply)
        {
            InitializeComponent();
            _apply = apply;
            // A private copy, so Move can reorder it without changing the caller's list.
            _files = files.ToList();

            Header.Text = $"Collage of {files.Count}";

            // One radio button per enum value, all in one group, so checking one unchecks the
            // others.
            foreach (var layout in Enum.GetValues<CollageLayout>())
            {
                var item = new RadioButton
                {
                    Content = layout.ToString(),
                    GroupName = "Layout",
                    Style = (Style)FindResource("Segment"),
                    IsChecked = layout == _layout,
                };
                // The handler is attached after IsChecked is set, so checking the initial layout
                // doesn't schedule a preview.
                item.Checked += (_, _) =>
                {
                    _layout = layout;
                    Changed();
                };
                Layouts.Children.Add(item);
            }

            foreach (var color in BackgroundColors)
            {
                // Read before the ring is added, so the index matches its slot in both _colorRings
                // and BackgroundColors.
                var index = _colorRings.Count;
                var ring = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Margin = new Thickness(0, 2, 6, 2), Padding = new Thickness(3),
                    BorderThickness = new Thickness(2), Cursor = Cursors.Hand,
                    Child = new Border
                    {
                        CornerRadius = new CornerRadius(12),
                        Background = new SolidColorBrush(color),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)),
                        BorderThickness = new Thickness(1),
                    },
                };
                ring.MouseLeftButtonUp += (_, _) =>
                {
                    _background = color;
                    SelectColor(index);
                    Changed();
                };
                _colorRings.Add(ring);
                ColorChoices.Children.Add(ring);
            }

            // Highlights the first swatch to match _background's starting value.
            SelectColor(0);

            foreach (var width in Widths) WidthBox.Items.Add($"{width} px");
            WidthBox.SelectedIndex = 1;

            SpacingSlider.ValueChanged += (_, _) => Changed();
            CornersSlider.ValueChanged += (_, _) => Changed();

            _debounce.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per burst of changes instead of every
                // 60 ms.
                _debounce.Stop();
                RenderPreview();
            };

            RefreshOrderList();
            Loaded += async (_, _) =>
            {
                try
                {
                    // Decode the pictures on a background thread, scaled down to at most 700 px a side, since the preview never needs more.
                    var paths = _files.ToList();
                    // Works on a snapshot of the list, so the background work never reads the list
                    // that Move swaps while the pictures are loading.
                    var thumbs = await Sta.Run(() => paths.Select(p =>
                    {
                        var image = Conversion.ImageConverter.Load(p);
                        // For example, a 2800×1400 image gives min(1, 700/2800) = 0.25 and becomes
                        // 700×350; an image already within 700 px gets scale 1 and is returned as
                        // loaded.
                        var scale = Math.Min(1, 700.0 / Math.Max(image.PixelWidth, image.PixelHeight));
                        return scale >= 1 ? image : ImageTools.Resize(image, (int)(image.PixelWidth * scale), (int)(image.PixelHeight * scale));
                    }).ToList());
                    // Thumbnails come back in load order; files reordered meanwhile take theirs
                    // in the current order.
                    _thumbs.AddRange(_files.Select(f => thumbs[paths.IndexOf(f)]));
                    Loading.Visibility = Visibility.Collapsed;
                    RenderPreview();
                }
                catch (Exception ex)
                {
                    // After a failure _thumbs stays empty, so RenderPreview keeps returning early,
                    // but Apply still works because it only needs the file list.
                    Loading.Text = "Couldn't open the images: " + ex.Message;
                }
            };
        }

        /// <summary>
        /// Built fresh from the controls on every read, so it always reflects the current choices.
        /// </summary>
        private CollageSettings Settings => new(_layout, Widths[WidthBox.SelectedIndex], SpacingSlider.Value, CornersSlider.Value, _background);

        private void SelectColor(int index)
        {
            for (var i = 0; i < _colorRings.Count; i++)
            {
                _colorRings[i].BorderBrush = i == index ? new SolidColorBrush(Palette.AccentLight) : Brushes.Transparent;
            }
        }

        private void Changed()
        {
            // Stop followed by Start restarts the countdown, so the preview renders 60 ms after
            // the last change rather than the first.
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>Re-renders the preview from the scaled-down pictures.</summary>
        private void RenderPreview()
        {
            // Rendering needs one thumbnail per file, so this does nothing until loading has
            // succeeded.
            if (_thumbs.Count != _files.Count) return;
            try
            {
                // The `with` copy replaces only Width, so the preview uses the chosen layout,
                // spacing, corners and colour but not the chosen width.
                Preview.Source = ImageTools.RenderCollage(_thumbs, Settings with { Width = (int)PreviewWidth });
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the last successful preview stays on screen.
                Log.Write("Collage preview failed: " + ex.Message);
            }
        }

        private void RefreshOrderList(int select = 0)
        {
            // Rebuilds the numbered labels from scratch, so after a swap every number matches the
            // file's new position, e.g. "1. a.jpg", "2. b.jpg".
            OrderList.ItemsSource = _files.Select((f, i) => $"{i + 1}. {Path.GetFileName(f)}").ToList();
            OrderList.SelectedIndex = select;
        }

        private void Move(int by)
        {
            var i = OrderList.SelectedIndex;
            var j = i + by;
            // i is -1 when nothing is selected, and the bounds on j stop the first file moving up
            // and the last file moving down.
            if (i < 0 || j < 0 || j >= _files.Count) return;

            (_files[i], _files[j]) = (_files[j], _files[i]);
            // Thumbnails are swapped only once they have all loaded; before that, the load handler
            // puts them in the current order itself.
            if (_thumbs.Count == _files.Count)
            {
                (_thumbs[i], _thumbs[j]) = (_thumbs[j], _thumbs[i]);
            }
            // Keeps the moved file selected, so pressing the button again keeps moving the same
            // file.
            RefreshOrderList(j);
            Changed();
        }

        private void OnMoveUp(object sender, RoutedEventArgs e) => Move(-1);
        private void OnMoveDown(object sender, RoutedEventArgs e) => Move(1);

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Hands over a copy of the current order along with the settings read at this moment.
            _apply(_files.ToList(), Settings);
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
