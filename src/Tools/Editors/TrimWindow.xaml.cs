using System.Windows;
using System.Windows.Threading;
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools.Editors;

/// <summary>
/// Chooses the part of a recording to keep: a start and an end, each on its own slider, with the
/// frame at the start shown for a video. Probes the file for its length first; the caller gets
/// the start and end in seconds.
/// </summary>
public partial class TrimWindow
{
    /// <summary>The shortest part that can be kept, so the end always comes after the start.</summary>
    const double MinLength = 0.1;

    readonly string _file;
    readonly bool _video;
    readonly Action<double, double> _apply;
    /// <summary>
    /// Restarted by every move of the start, so a drag asks ffmpeg for one frame once it pauses
    /// rather than one for each step.
    /// </summary>
    readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(200) };
    CancellationTokenSource? _frame;
    double _duration;

    public TrimWindow(string file, bool video, Action<double, double> apply)
    {
        InitializeComponent();
        _file = file;
        _video = video;
        _apply = apply;

        Title = Header.Text = video ? "Trim video" : "Trim audio";
        Estimate.Text = video ? "Reading the video…" : "Reading the recording…";
        if (video) FrameArea.Visibility = Visibility.Visible;

        // Each slider stops at the other, a tenth of a second away; setting the value back raises
        // ValueChanged again with the allowed value, which then updates the texts.
        StartSlider.ValueChanged += (_, _) =>
        {
            if (StartSlider.Value > EndSlider.Value - MinLength)
                StartSlider.Value = Math.Max(0, EndSlider.Value - MinLength);
            UpdateTimes();
            if (_video) { _debounce.Stop(); _debounce.Start(); }
        };
        EndSlider.ValueChanged += (_, _) =>
        {
            if (EndSlider.Value < StartSlider.Value + MinLength)
                EndSlider.Value = Math.Min(_duration, StartSlider.Value + MinLength);
            UpdateTimes();
        };
        // One-shot: stopped on tick so the frame is fetched once per burst of moves.
        _debounce.Tick += (_, _) => { _debounce.Stop(); ShowFrame(); };
        Closed += (_, _) => { _debounce.Stop(); _frame?.Cancel(); };

        // The probe runs after the window shows, so opening the dialog doesn't wait on reading the
        // file.
        Loaded += async (_, _) =>
        {
            try
            {
                var info = await FFmpeg.ProbeAsync(file);
                if (info.DurationSeconds <= 0) throw new FFmpegException("its length is unknown");
                _duration = info.DurationSeconds;
                // The end slider starts at its far end, so the whole recording is kept until a
                // slider moves.
                StartSlider.Maximum = EndSlider.Maximum = _duration;
                EndSlider.Value = _duration;
                EndSlider.LargeChange = StartSlider.LargeChange = Math.Max(1, _duration / 20);
                StartSlider.IsEnabled = EndSlider.IsEnabled = ApplyButton.IsEnabled = true;
                UpdateTimes();
                if (_video) ShowFrame();
            }
            catch (Exception ex)
            {
                // _duration stays 0 and the sliders and the button stay off, so nothing is applied.
                Estimate.Text = (video ? "Couldn't read the video: " : "Couldn't read the recording: ") + ex.Message;
            }
        };
    }

    void UpdateTimes()
    {
        // Before the probe finishes, or if it failed, the texts are left as they are.
        if (_duration <= 0) return;
        StartText.Text = Clock(StartSlider.Value);
        EndText.Text = Clock(EndSlider.Value);
        Estimate.Text = $"{Path.GetFileName(_file)}: keeps {Clock(EndSlider.Value - StartSlider.Value)} of {Clock(_duration)}";
    }

    /// <summary>Fetches the frame at the start; a newer request cancels the one still running.</summary>
    async void ShowFrame()
    {
        _frame?.Cancel();
        var cancel = _frame = new CancellationTokenSource();
        try
        {
            // 960 pixels wide is sharp enough for the 480-wide area, even on a 200% screen.
            var frame = await MediaTools.FrameAtAsync(_file, StartSlider.Value, 960, cancel.Token);
            if (!cancel.IsCancellationRequested) Still.Source = frame;
        }
        catch (OperationCanceledException) { }
        // A frame that can't be read leaves the last one shown; the trim itself may still work.
        catch (Exception ex) { Log.Write("Trim frame failed: " + ex.Message); }
    }

    static string Clock(double seconds)
    {
        // Rounded to tenths and kept from going below zero: 75.26 seconds shows as 1:15.3, and
        // hours appear only from an hour upward, so 3725 shows as 1:02:05.0.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds, 1)));
        return t.ToString(t.TotalSeconds >= 3600 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
    }

    void OnApply(object sender, RoutedEventArgs e)
    {
        _apply(StartSlider.Value, EndSlider.Value);
        Close();
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();
}
