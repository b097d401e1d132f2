using System.Windows;
using System.Windows.Controls;

using Wheel.Conversion;

namespace Wheel.Tools.Editors;

/// <summary>
/// Asks how fast a video should play (and whether to keep its sound), then hands it to the
/// tool. Probes the first file to say how long the result will run.
/// </summary>
public partial class SpeedWindow
{
    readonly IReadOnlyList<string> _files;
    readonly Action<double, bool> _apply;
    MediaInfo? _info;
    /// <summary>
    /// Only the speed button equal to this value starts checked, and it is what OnApply sends if no
    /// button is clicked.
    /// </summary>
    double _speed = 2;

    public SpeedWindow(IReadOnlyList<string> files, Action<double, bool> apply)
    {
        InitializeComponent();
        _files = files;
        _apply = apply;

        Header.Text = files.Count == 1 ? "Speed up video" : $"Speed up {files.Count} videos";
        ApplyButton.Content = files.Count == 1 ? "Speed up" : $"Speed up {files.Count}";

        foreach (var speed in MediaTools.Speeds)
        {
            var button = new RadioButton
            {
                Content = MediaTools.SpeedLabel(speed),
                GroupName = "Speed",
                Style = (Style)FindResource("Segment"),
                IsChecked = speed == _speed,
            };
            // Each handler captures its own speed value, so checking a button sets exactly that
            // speed.
            button.Checked += (_, _) => { _speed = speed; UpdateEstimate(); };
            Speeds.Children.Add(button);
        }

        // The probe runs after the window shows, so opening the dialog doesn't wait on reading the
        // file.
        Loaded += async (_, _) =>
        {
            try
            {
                var info = await FFmpeg.ProbeAsync(files[0]);
                _info = info;

                // Nothing to hear, nothing to keep — and the checkbox said otherwise. Only the
                // first file is probed, so a batch keeps the box: SpeedUpAsync drops the sound
                // of each file that has none.
                if (_info.AudioCodec is null && _files.Count == 1)
                {
                    KeepSound.IsChecked = false;
                    KeepSound.IsEnabled = false;
                }

                UpdateEstimate();
            }
            catch (Exception ex)
            {
                // The estimate text shows the error instead. _info stays null, so UpdateEstimate
                // writes nothing over it.
                Estimate.Text = "Couldn't read the video: " + ex.Message;
            }
        };
    }

    void UpdateEstimate()
    {
        // Before the probe finishes, or if it failed, the estimate is left as it is.
        if (_info is null) return;
        // Example: 90 seconds at speed 2 gives 45, shown as 1:30 → 0:45.
        var fast = _info.DurationSeconds / _speed;
        Estimate.Text = $"{Path.GetFileName(_files[0])}: {Clock(_info.DurationSeconds)} → {Clock(fast)} long"
            + (_files.Count > 1 ? $" (and {_files.Count - 1} more)" : "");
    }

    static string Clock(double seconds)
    {
        // Rounded to whole seconds and kept from going below zero before formatting.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        // Hours appear only from an hour upward: 3725 seconds shows as 1:02:05, and 125 seconds as
        // 2:05.
        return t.ToString(t.TotalSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    void OnApply(object sender, RoutedEventArgs e)
    {
        _apply(_speed, KeepSound.IsChecked == true);
        Close();
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();
}
