using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools.Editors;

/// <summary>
/// Plays a recording's frames, decoded by ffmpeg, into one picture. ffmpeg writes raw BGRA frames
/// at a steady 30 a second to its standard output; each is copied into <see cref="Frame"/> on the
/// UI thread when its time comes. Pausing ends ffmpeg, and playing starts a new one from
/// <see cref="Position"/>. No sound: this is for seeing the recording on its background.
/// </summary>
public sealed class VideoPreview : IDisposable
{
    /// <summary>Frames a second, made steady by ffmpeg's fps filter so the position is frames / Rate.</summary>
    const double Rate = 30;
    /// <summary>Longest side of the decoded frames; the layer is stretched to its place, and a
    /// 4K recording copied whole 30 times a second would only slow the window.</summary>
    const int MaxSide = 1280;

    readonly string _path;
    readonly WriteableBitmap _bitmap;
    readonly int _width, _height;   // the bitmap's, kept apart because only the UI thread may read it
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    Process? _ffmpeg;
    CancellationTokenSource? _run;
    double _from;   // where the current or last run started, in seconds
    int _shown;     // frames shown since then while playing

    /// <summary>Made on the UI thread; shows the first frame, paused.</summary>
    public VideoPreview(string path, int width, int height, double duration)
    {
        _path = path;
        Duration = duration;
        var scale = Math.Min(1, (double)MaxSide / Math.Max(width, height));
        _width = Math.Max(1, (int)(width * scale));
        _height = Math.Max(1, (int)(height * scale));
        _bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgra32, null);
        Start(play: false);
    }

    public ImageSource Frame => _bitmap;
    public bool IsPlaying { get; private set; }
    public double Duration { get; }
    public double Position => Math.Min(Duration, _from + _shown / Rate);

    /// <summary>Pauses where it is, or plays on from there; from the end, it plays from the start.</summary>
    public void Toggle()
    {
        _from = IsPlaying || Position < Duration - 0.25 ? Position : 0;
        _shown = 0;
        IsPlaying = !IsPlaying;
        // A pause just ends ffmpeg; the frame it last wrote stays in the picture.
        if (IsPlaying) Start(play: true);
        else Stop();
    }

    public void Dispose()
    {
        IsPlaying = false;
        Stop();
    }

    /// <summary>Starts ffmpeg at <see cref="_from"/>: every frame to the end when playing, or only the
    /// one there when paused.</summary>
    void Start(bool play)
    {
        Stop();
        var info = new ProcessStartInfo(FFmpeg.Tool("ffmpeg"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        // The seek comes before the input, so ffmpeg jumps there rather than decoding its way to it.
        foreach (var arg in new[] { "-nostdin", "-v", "error", "-ss", _from.ToString("0.###", CultureInfo.InvariantCulture),
                     "-i", _path, "-an", "-sn", "-vf", $"fps={Rate},scale={_width}:{_height}" })
            info.ArgumentList.Add(arg);
        if (!play) { info.ArgumentList.Add("-frames:v"); info.ArgumentList.Add("1"); }
        foreach (var arg in new[] { "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1" })
            info.ArgumentList.Add(arg);

        var run = _run = new CancellationTokenSource();
        try { _ffmpeg = Process.Start(info); }
        catch (Win32Exception ex)
        {
            // No ffmpeg beside the program: the layer stays empty and the play bar stays at the start.
            Log.Write("Video preview couldn't start ffmpeg: " + ex.Message);
            IsPlaying = false;
            return;
        }
        var output = _ffmpeg!.StandardOutput.BaseStream;
        _ = Task.Run(() => Pump(output, play, run.Token));
    }

    /// <summary>Reads whole frames off ffmpeg's output, holds each until its time, and hands it to
    /// the UI thread; a frame is copied before the next is read into the same buffer.</summary>
    async Task Pump(Stream output, bool play, CancellationToken cancel)
    {
        var stride = _width * 4;
        var buffer = new byte[stride * _height];
        var area = new Int32Rect(0, 0, _width, _height);
        Stopwatch? clock = null;
        try
        {
            for (var n = 0; ; n++)
            {
                await output.ReadExactlyAsync(buffer, cancel);
                // The clock starts at the first frame, so ffmpeg's start-up doesn't count as playing.
                clock ??= Stopwatch.StartNew();
                var wait = TimeSpan.FromSeconds(n / Rate) - clock.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel);
                await _dispatcher.InvokeAsync(() =>
                {
                    if (cancel.IsCancellationRequested) return;
                    _bitmap.WritePixels(area, buffer, stride, 0);
                    if (play) _shown++;
                });
            }
        }
        catch (OperationCanceledException) { return; }
        // The end of the recording, ffmpeg failing partway, or its output closed by Stop; either
        // way playing stops there.
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        await _dispatcher.InvokeAsync(() =>
        {
            if (cancel.IsCancellationRequested) return;
            IsPlaying = false;
            _from = Position;
            _shown = 0;
        });
    }

    /// <summary>Ends the running ffmpeg, if any; its pump sees the cancel and stops writing.</summary>
    void Stop()
    {
        _run?.Cancel();
        if (_ffmpeg == null) return;
        try { _ffmpeg.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { } // already gone
        _ffmpeg.Dispose();
        _ffmpeg = null;
    }
}
