/*
 * Collects a quality, a maximum side length and an output format for compressing one or more
 * images, and hands them to the caller's callback on Apply. Each control change runs Changed,
 * which shows or hides the PNG note, enables or disables the quality slider, and restarts a 300 ms
 * timer. When the timer fires, UpdateEstimate encodes only the first file through Sta.Run and
 * shows its size before and after. A version counter throws away any estimate that finishes after
 * a newer one has started.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools.Editors
{
    public partial class CompressImageWindow
    {
        /// <summary>
        /// A MaxSide of null means no resizing; the order must match ResizeBox's items, because
        /// Settings looks entries up by SelectedIndex.
        /// </summary>
        private static readonly (string Label, int? MaxSide)[] Sizes =
        {
            ("Keep original size", null),
            ("Up to 3840 px (4K)", 3840),
            ("Up to 2560 px", 2560),
            ("Up to 1920 px (Full HD)", 1920),
            ("Up to 1280 px", 1280),
            ("Up to 800 px", 800),
        };

        /// <summary>
        /// The order must match FormatBox's items; the PNG default in the constructor depends on
        /// WEBP being at index 2.
        /// </summary>
        private static readonly (string Label, CompressFormat Format)[] Formats =
        {
            ("Same format as the original", CompressFormat.Same),
            ("JPG", CompressFormat.Jpg),
            ("WEBP (smallest)", CompressFormat.Webp),
        };

        private readonly IReadOnlyList<string> _files;
        private readonly Action<CompressSettings> _apply;
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Incremented by each estimate, so a result whose number no longer matches was computed
        /// for settings that have since changed.
        /// </summary>
        private int _estimateVersion;

        public CompressImageWindow(IReadOnlyList<string> files, Action<CompressSettings> apply)
        {
            InitializeComponent();
            _files = files;
            _apply = apply;

            Header.Text = files.Count == 1 ? "Compress image" : $"Compress {files.Count} images";
            ApplyButton.Content = files.Count == 1 ? "Compress" : $"Compress {files.Count}";

            foreach (var size in Sizes) ResizeBox.Items.Add(size.Label);
            foreach (var format in Formats) FormatBox.Items.Add(format.Label);
            ResizeBox.SelectedIndex = 0;

            // PNG has no quality setting to turn down, so a PNG starts out as WEBP.
            FormatBox.SelectedIndex = ImageFormats.FormatOf(files[0]) == "png" ? 2 : 0;

            // Presets are starting points, not state: they only set the slider.
            Light.Checked += (_, _) => QualitySlider.Value = 85;
            // Presets don't call Changed themselves; moving the slider does that through its
            // ValueChanged handler.
            Balanced.Checked += (_, _) => QualitySlider.Value = 72;
            Strong.Checked += (_, _) => QualitySlider.Value = 45;
            QualitySlider.ValueChanged += (_, _) =>
            {
                QualityText.Text = $"{QualitySlider.Value:0}%";
                Changed();
            };
            ResizeBox.SelectionChanged += (_, _) => Changed();
            FormatBox.SelectionChanged += (_, _) => Changed();

            _debounce.Tick += (_, _) =>
            {
                _debounce.Stop();
                UpdateEstimate();
            };
            // Set here because ValueChanged only fires when the value changes, not for the
            // starting value.
            QualityText.Text = $"{QualitySlider.Value:0}%";
            // The first estimate is scheduled once the window has loaded, not while it is being
            // constructed.
            Loaded += (_, _) => Changed();
        }

        private CompressSettings Settings => new(
            (int)QualitySlider.Value, Sizes[ResizeBox.SelectedIndex].MaxSide, Formats[FormatBox.SelectedIndex].Format);

        private void Changed()
        {
            // Quality doesn't mean anything for PNG, so it's greyed out rather than left as a control that does nothing.
            var png = ImageFormats.FormatOf(_files[0]) == "png" && Settings.Format == CompressFormat.Same;
            // The check uses only the first file's format, just like the estimate does.
            PngNote.Visibility = png ? Visibility.Visible : Visibility.Collapsed;
            QualitySlider.IsEnabled = !png;

            // Shown straight away, so the previous figure isn't left up while the new estimate is
            // pending.
            Estimate.Text = "Working out the new size…";
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>Encodes the first file with the current settings, to show the size it'd come out at without promising all of them.</summary>
        private async void UpdateEstimate()
        {
            // The version, settings and file are captured before the await, so the result
            // describes exactly what was encoded.
            var version = ++_estimateVersion;
            var settings = Settings;
            var file = _files[0];
            try
            {
                var before = new FileInfo(file).Length;
                var (bytes, extension) = await Sta.Run(() => ImageTools.CompressToBytes(file, settings));
                // A newer call has bumped the counter if settings changed during encoding;
                // returning here keeps an older result from overwriting a newer one.
                if (version != _estimateVersion) return;

                // For example, 2,000,000 bytes before and 1,400,000 after gives -600,000 × 100 /
                // 2,000,000 = -30, shown as "-30%"; the figure is used only when the result is
                // smaller than a non-empty original.
                var change = (bytes.Length - before) * 100.0 / before;
                var name = Path.GetFileName(file);
                // An empty original, or a result that is no smaller, gets advice text instead of a
                // percentage.
                Estimate.Text = before == 0 || bytes.Length >= before
                    ? $"{name}: {Editor.FormatSize(before)} → about {Editor.FormatSize(bytes.Length)}. These settings won't make it smaller; try a lower quality or a smaller size."
                    : $"{name}: {Editor.FormatSize(before)} → about {Editor.FormatSize(bytes.Length)} ({change:0}%) as {extension.ToUpperInvariant()}";
            }
            catch (Exception ex)
            {
                // A stale failure is ignored for the same reason as a stale result.
                if (version != _estimateVersion) return;
                Estimate.Text = "Couldn't preview: " + ex.Message;
            }
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            _apply(Settings);
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
