/*
 * Offers three video compression presets and passes the chosen one to the caller's callback on
 * Apply. After the window loads, ffprobe's stream details for the first file are read once into
 * _info. Each preset change then recomputes the estimated output size from those details without
 * running another process.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Wheel.Conversion;

namespace Wheel.Tools.Editors
{
    public partial class CompressVideoWindow
    {
        private readonly IReadOnlyList<string> _files;
        private readonly Action<VideoCompressSettings> _apply;
        /// <summary>
        /// Null until probing succeeds, and UpdateEstimate does nothing while it is null.
        /// </summary>
        private MediaInfo? _info;

        public CompressVideoWindow(IReadOnlyList<string> files, Action<VideoCompressSettings> apply)
        {
            InitializeComponent();
            _files = files;
            _apply = apply;

            Header.Text = files.Count == 1 ? "Compress video" : $"Compress {files.Count} videos";
            ApplyButton.Content = files.Count == 1 ? "Compress" : $"Compress {files.Count}";

            // These handlers can fire before probing finishes, and UpdateEstimate simply returns
            // in that case.
            Smaller.Checked += (_, _) => UpdateEstimate();
            Balanced.Checked += (_, _) => UpdateEstimate();
            High.Checked += (_, _) => UpdateEstimate();

            // ffprobe reads the streams the estimate is based on. It runs a process, so the options appear first and the estimate fills in
            // behind them.
            Loaded += async (_, _) =>
            {
                try
                {
                    _info = await FFmpeg.ProbeAsync(files[0], CancellationToken.None);
                    UpdateEstimate();
                }
                catch (Exception ex)
                {
                    Estimate.Text = "Couldn't read the video: " + ex.Message;
                }
            };
        }

        /// <summary>
        /// Balanced is used whenever neither Smaller nor High is checked.
        /// </summary>
        private VideoCompressSettings Settings => Smaller.IsChecked == true
            ? VideoCompressSettings.Smaller : High.IsChecked == true ? VideoCompressSettings.HighQuality : VideoCompressSettings.Balanced;

        /// <summary>An estimate, not a promise: the actual bitrate depends on how much the picture moves.</summary>
        private void UpdateEstimate()
        {
            // Also returns for a file that has no video stream, so the estimate text is left as it
            // is.
            if (_info?.Video is null) return;
            var before = new FileInfo(_files[0]).Length;
            var after = MediaTools.EstimateCompressedSize(_info, Settings);
            // The percentage is appended only when the result is smaller; for example, 100 MB down
            // to 60 MB shows "(-40%)".
            Estimate.Text = $"{Path.GetFileName(_files[0])}: {Editor.FormatSize(before)} → about {Editor.FormatSize(after)}"
                + (after < before ? $" ({(after - before) * 100.0 / before:0}%)" : "");
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            _apply(Settings);
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
