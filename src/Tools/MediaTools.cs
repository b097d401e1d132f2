/*
 * Static helpers that drive ffmpeg to trim, speed up, compress, add a background to, join and
 * loudness-normalize media, and that grab PNG pictures of a file. Each method that writes a file
 * probes its input, reserves a unique output path, builds one or more argument lists and passes
 * them to MediaConverter.RunWithFallbacks with the expected output length and a progress callback.
 * If anything throws after reservation, the output is deleted before the exception propagates. The
 * speed-up, compress, background and join methods build one list per encoder, h264_mf first and
 * libopenh264 second. The picture helpers read PNG bytes from ffmpeg's stdout and decode them into
 * frozen bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools;

public static class MediaTools
{
    /// <summary>
    /// Every preset here is above 1 and at most 100, so all of them pass the range check in
    /// SpeedUpAsync.
    /// </summary>
    public static readonly double[] Speeds = [1.5, 2, 3, 4, 8];

    /// <summary>
    /// Formats with up to three decimals and a dot separator whatever the user's locale, which
    /// ffmpeg arguments need: 2 gives "2", 7.5 gives "7.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string Seconds(double s) => s.ToString("0.###", CultureInfo.InvariantCulture);

    public static async Task<string> TrimAsync(
        string input, double start, double end, string outputFolder,
        Action<double>? progress, CancellationToken cancel)
    {
        // Equal start and end are rejected as well, so the length passed on is always positive.
        if (end <= start) throw new ArgumentException("The end must come after the start");
        var media = await FFmpeg.ProbeAsync(input, cancel);
        var target = MediaFormats.SameAs(input);
        // The output keeps the input's own format, and the suffix marks it as a trimmed copy.
        var output = OutputPaths.ReserveUnique(input, target.Extension, outputFolder, " trimmed");
        try
        {
            // The cut is given as a start offset and a length rather than an end: start 12.5 and
            // end 20 give "-ss 12.5" and "-t 7.5".
            var plans = MediaConverter.Plans(input, output, media, target,
                ["-ss", Seconds(start)], ["-t", Seconds(end - start)], false);
            // Progress is measured against the trimmed length, not the source's full duration.
            await MediaConverter.RunWithFallbacks(plans, end - start, f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
    }

    /// <summary>
    /// Used in output names, so 2 gives "2x" and 1.333 gives "1.33x".
    /// </summary>
    public static string SpeedLabel(double speed) =>
        speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";

    public static async Task<string> SpeedUpAsync(
        string input, double speed, bool keepSound, string outputFolder,
        Action<double>? progress, CancellationToken cancel)
    {
        // Speeds at or below 1 would slow the clip or leave it unchanged, so they are refused
        // along with anything above 100.
        if (speed <= 1 || speed > 100) throw new ArgumentOutOfRangeException(nameof(speed));
        var media = await FFmpeg.ProbeAsync(input, cancel);
        // The result is always a video, so inputs with only sound are refused.
        if (media.Video == null) throw new FFmpegException("it has no picture");

        var video = media.Video;
        // Always MP4 whatever the input was; a speed of 2 adds the suffix " 2x".
        var output = OutputPaths.ReserveUnique(input, "mp4", outputFolder, " " + SpeedLabel(speed));
        try
        {
            // Drop frames before scaling so the output file follows the stream's own
            // rate instead of being padded up to a fixed one.
            var rate = video.FramesPerSecond is > 1 and < 121 ? video.FramesPerSecond : 30d;
            // Roughly 0.08 bits per pixel per frame: 1920x1080 at 30 fps gives 4,976,640 bits/s,
            // while 640x360 at 30 fps gives 552,960 and is raised to the 1,000,000 floor.
            var bitrate = (long)Math.Clamp(video.Width * (double)video.Height * rate * 0.08,
                1_000_000, 40_000_000);
            // setpts divides every timestamp by the speed, so at 2x a frame at 10 s lands at 5 s.
            // fps then holds the source rate and drops the surplus frames. scale rounds both sides
            // down to even numbers, for example 1281x721 to 1280x720, as yuv420p requires.
            var picture = $"setpts=PTS/{Seconds(speed)},fps={Seconds(rate)},scale=trunc(iw/2)*2:trunc(ih/2)*2";

            // Sound is kept only when the caller asks for it and the probe found an audio codec;
            // otherwise "-an" drops it.
            var keepAudio = keepSound && media.AudioCodec != null;
            // The two argument lists differ only in the video encoder.
            var plans = new[] { "h264_mf", "libopenh264" }.Select(encoder =>
            {
                // Only the first video stream is mapped, and subtitle and data streams are
                // dropped.
                var arguments = new List<string>
                {
                    "-i", input,
                    "-map", "0:v:0", "-sn", "-dn",
                    "-vf", picture,
                    "-c:v", encoder, "-b:v", bitrate.ToString(CultureInfo.InvariantCulture),
                    "-pix_fmt", "yuv420p",
                };
                // atempo speeds up the sound by the same factor as setpts speeds up the picture,
                // so the two stay in sync; only the first audio stream is used.
                if (keepAudio)
                    arguments.AddRange(["-map", "0:a:0", "-af", "atempo=" + Seconds(speed),
                        "-c:a", "aac", "-b:a", "160k"]);
                else
                    arguments.Add("-an");
                // faststart moves the index to the front of the file, and -y stops ffmpeg from
                // pausing to ask if a file already sits at the reserved path.
                arguments.AddRange(["-movflags", "+faststart", "-y", output]);
                return arguments;
            }).ToList();

            // The expected output length is the source length divided by the speed, so 60 s at 3x
            // gives 20 s.
            await MediaConverter.RunWithFallbacks(plans, media.DurationSeconds / speed,
                f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
    }

    public static async Task<string> CompressVideoAsync(
        string input, VideoCompressSettings settings, string outputFolder,
        Action<double>? progress, CancellationToken cancel)
    {
        var media = await FFmpeg.ProbeAsync(input, cancel);
        if (media.Video == null) throw new FFmpegException("it has no picture");
        var output = OutputPaths.ReserveUnique(input, "mp4", outputFolder, " compressed");
        try
        {
            // CompressPlan is shared with EstimateCompressedSize, so the estimate uses the same
            // video bitrate as the real run.
            var (scale, bitrate) = CompressPlan(media, settings);
            // "0:a?" maps every audio stream, and the question mark keeps inputs without sound
            // from failing. Sound is always 128k AAC, the figure the estimate adds to the video
            // bitrate.
            var plans = new[] { "h264_mf", "libopenh264" }.Select(encoder => new List<string>
            {
                "-i", input,
                "-map", "0:v:0", "-map", "0:a?", "-sn", "-dn",
                "-vf", scale,
                "-c:v", encoder, "-b:v", bitrate.ToString(CultureInfo.InvariantCulture),
                "-pix_fmt", "yuv420p",
                "-c:a", "aac", "-b:a", "128k",
                "-movflags", "+faststart", "-y", output,
            }).ToList();
            await MediaConverter.RunWithFallbacks(plans, media.DurationSeconds,
                f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
    }

    /// <summary>Bytes a compression would come to, without doing it.</summary>
    public static long EstimateCompressedSize(MediaInfo info, VideoCompressSettings settings)
        => (long)((CompressPlan(info, settings).bitrate + 128_000) * info.DurationSeconds / 8);

    /// <summary>
    /// info.Video must be set. CompressVideoAsync checks this before calling, but
    /// EstimateCompressedSize relies on its caller to do so.
    /// </summary>
    private static (string scale, long bitrate) CompressPlan(MediaInfo info, VideoCompressSettings s)
    {
        var video = info.Video!;
        var width = video.Width;
        var height = video.Height;
        var scale = "scale=trunc(iw/2)*2:trunc(ih/2)*2";
        // The video is downscaled only when it is taller than the cap. The width is recomputed
        // only for the bitrate: 3840x2160 with a cap of 1080 gives round(3840*1080/2160) = 1920.
        // "-2" lets ffmpeg choose an even width that keeps the aspect ratio.
        if (s.MaxHeight is { } max && height > max)
        {
            width = (int)Math.Round(width * (double)max / height);
            height = max;
            scale = $"scale=-2:{max}";
        }
        // Frame rates not strictly between 1 and 121, such as 0, are treated as 30; the other
        // methods use the same rule.
        var rate = video.FramesPerSecond is > 1 and < 121 ? video.FramesPerSecond : 30d;
        // With Balanced, 1920x1080 at 30 fps comes to 1920*1080*30*0.060 = 3,732,480 bits/s.
        var bitrate = width * (double)height * rate * s.BitsPerPixel;
        // Asking for more than the source had achieves nothing and inflates the
        // estimate players and uploads budget against.
        if (info.BitRate > 0) bitrate = Math.Min(bitrate, info.BitRate * 0.8);
        // The floor is applied after the source cap, so it can exceed 80% of the source. A source
        // at 2,000,000 bits/s caps the figure above to 1,600,000, and any result under 250,000 is
        // raised to 250,000.
        return (scale, (long)Math.Max(250_000, bitrate));
    }

    /// <summary>
    /// Puts the video on top of a rounded card and composites it with the
    /// background in one pass. The card is rendered once and sized to the video,
    /// so a vertical recording is not letterboxed into landscape first.
    /// </summary>
    public static async Task<string> AddBackgroundAsync(
        string input, BackgroundSettings settings, string outputFolder,
        Action<double>? progress, CancellationToken cancel)
    {
        var info = await FFmpeg.ProbeAsync(input, cancel);
        if (info.Video == null) throw new FFmpegException("it has no picture");
        var video = info.Video;

        // The layers are rendered on an STA thread through Sta.Run because they are WPF bitmaps.
        var layers = await Sta.Run(() => ImageTools.RenderRecordingLayers(
            video.Width, video.Height, settings, 3840));

        var output = OutputPaths.ReserveUnique(input, "mp4", outputFolder, " with background");
        // GUID names keep runs that overlap from sharing temporary files; both files are removed
        // in the finally block.
        var backgroundPng = Path.Combine(Path.GetTempPath(), $"braremex-bg-{Guid.NewGuid():N}.png");
        var cornersPng = Path.Combine(Path.GetTempPath(), $"braremex-corners-{Guid.NewGuid():N}.png");
        try
        {
            // Encoding also runs through Sta.Run; its true result is ignored.
            await Sta.Run(() =>
            {
                SavePng(layers.Background, backgroundPng);
                SavePng(layers.Corners, cornersPng);
                return true;
            });

            var rate = video.FramesPerSecond is > 1 and < 121 ? video.FramesPerSecond : 30d;
            // Given to -framerate so the looped stills produce frames at the video's own rate.
            var timeBase = rate.ToString("0.###", CultureInfo.InvariantCulture);

            // Both images must share the video's timing - the card is meant to be
            // there the whole time - and a still picture is one frame by default.
            // They are inputs rather than looped filters so ending the video is
            // all it takes to end the output.
            var bitrate = (long)Math.Clamp(layers.Width * (double)layers.Height * rate * 0.07,
                1_500_000, 40_000_000);
            // The video is scaled to its slot on the card, placed over the background (input 1) at
            // X,Y, and the corners image (input 2) is laid over the result at 0,0. shortest=1 ends
            // each overlay when the video ends, since the looped stills never end.
            var graph = $"[0:v]scale={layers.VideoWidth}:{layers.VideoHeight},setsar=1[v];" +
                        $"[1:v][v]overlay={layers.X}:{layers.Y}:shortest=1[a];" +
                        "[a][2:v]overlay=0:0:shortest=1,format=yuv420p[out]";
            // The input order must match the graph's indices: 0 is the video, 1 the background and
            // 2 the corners.
            var plans = new[] { "h264_mf", "libopenh264" }.Select(encoder => new List<string>
            {
                "-i", input, "-loop", "1", "-framerate", timeBase, "-i", backgroundPng,
                "-loop", "1", "-framerate", timeBase, "-i", cornersPng,
                "-filter_complex", graph,
                "-map", "[out]", "-map", "0:a?", "-sn", "-dn",
                "-c:v", encoder, "-b:v", bitrate.ToString(CultureInfo.InvariantCulture),
                "-c:a", "aac", "-b:a", "160k",
                "-shortest", "-movflags", "+faststart", "-y", output,
            }).ToList();
            await MediaConverter.RunWithFallbacks(plans, info.DurationSeconds,
                f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
        finally
        {
            // The temporary PNGs are removed whether the run succeeds or fails, after the catch
            // has deleted a failed output.
            TryDelete(backgroundPng);
            TryDelete(cornersPng);
        }
    }

    /// <summary>
    /// Writes a single-frame PNG; File.Create replaces any file already at the path.
    /// </summary>
    private static void SavePng(BitmapSource picture, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(picture));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Joins videos end to end. They are re-encoded through one filter rather than
    /// copied as streams, so pictures of different sizes and sound of different
    /// rates still become one timeline.
    /// </summary>
    public static async Task<string> JoinAsync(
        IReadOnlyList<string> inputs, string outputFolder, Action<double>? progress, CancellationToken cancel)
    {
        // Joining fewer than two files is refused.
        if (inputs.Count < 2) throw new ArgumentException("Choose at least two videos");
        var infos = new List<MediaInfo>();
        // Every input is probed in turn before any filter is built.
        foreach (var path in inputs) infos.Add(await FFmpeg.ProbeAsync(path, cancel));
        // The first input sets the canvas size and frame rate that every other input is fitted to.
        var video0 = infos[0].Video ?? throw new FFmpegException(Path.GetFileName(inputs[0]) + " has no picture");
        // Integer division rounds down to even, so 1281 becomes 1280.
        var width = video0.Width / 2 * 2;
        var height = video0.Height / 2 * 2;
        var rate = video0.FramesPerSecond is > 1 and < 121 ? video0.FramesPerSecond : 30d;

        var filter = new System.Text.StringBuilder();
        // Each picture is shrunk to fit inside the canvas without changing its shape, centred with
        // padding, and brought to the same frame rate and pixel format, so concat receives
        // identical streams.
        for (var i = 0; i < inputs.Count; i++)
        {
            if (infos[i].Video == null)
                throw new FFmpegException(Path.GetFileName(inputs[i]) + " has no picture");
            filter.Append(CultureInfo.InvariantCulture,
                $"[{i}:v:0]scale={width}:{height}:force_original_aspect_ratio=decrease," +
                $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={Seconds(rate)},format=yuv420p[v{i}];");
            // Sound is resampled to 48 kHz stereo. Inputs without sound get silence trimmed to
            // their own duration, so every segment still has an audio pair for concat.
            if (infos[i].AudioCodec != null)
                filter.Append(CultureInfo.InvariantCulture,
                    $"[{i}:a:0]aresample=48000,aformat=channel_layouts=stereo[a{i}];");
            else
                filter.Append(CultureInfo.InvariantCulture,
                    $"anullsrc=channel_layout=stereo:sample_rate=48000,atrim=duration={Seconds(infos[i].DurationSeconds)}[a{i}];");
        }
        // concat takes its inputs grouped by segment: [v0][a0][v1][a1] and so on.
        for (var i = 0; i < inputs.Count; i++) filter.Append(CultureInfo.InvariantCulture, $"[v{i}][a{i}]");
        // With three inputs, the tail reads "[v0][a0][v1][a1][v2][a2]concat=n=3:v=1:a=1[v][a]".
        filter.Append(CultureInfo.InvariantCulture, $"concat=n={inputs.Count}:v=1:a=1[v][a]");

        // The output is named after the first input.
        var output = OutputPaths.ReserveUnique(inputs[0], "mp4", outputFolder, " joined");
        try
        {
            // The with expression copies the first input's info with BitRate set to 0 before the
            // rate is chosen; infos[0] itself is left unchanged.
            var bitrate = MediaConverter.VideoBitrate(infos[0] with { BitRate = 0 });
            var plans = new[] { "h264_mf", "libopenh264" }.Select(encoder =>
            {
                var arguments = new List<string>();
                // There is one "-i" per input, in list order, so index i in the filter refers to
                // inputs[i].
                arguments.AddRange(inputs.SelectMany(i => new[] { "-i", i }));
                arguments.AddRange(["-filter_complex", filter.ToString(),
                    "-map", "[v]", "-map", "[a]",
                    "-c:v", encoder, "-b:v", bitrate,
                    "-c:a", "aac", "-b:a", "192k",
                    "-movflags", "+faststart", "-y", output]);
                return arguments;
            }).ToList();
            // Progress runs against the sum of all input durations.
            await MediaConverter.RunWithFallbacks(plans, infos.Sum(i => i.DurationSeconds),
                f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
    }

    /// <summary>
    /// Evens out the loudness of conversation and music so neither is unusable -
    /// the same correction streaming services apply on playback.
    /// </summary>
    public static async Task<string> NormalizeAsync(
        string input, string outputFolder, Action<double>? progress, CancellationToken cancel)
    {
        var media = await FFmpeg.ProbeAsync(input, cancel);
        // Files without sound are refused, since there is nothing to normalize.
        if (media.AudioCodec == null) throw new FFmpegException("it has no sound");
        var target = MediaFormats.SameAs(input);
        var output = OutputPaths.ReserveUnique(input, target.Extension, outputFolder, " normalized");
        try
        {
            // The targets are -16 LUFS integrated, -1.5 dBTP true peak and a loudness range of 11.
            // loudnorm works at 192 kHz internally, so "-ar 48000" brings the output back down.
            var plans = MediaConverter.Plans(input, output, media, target, null,
                ["-af", "loudnorm=I=-16:TP=-1.5:LRA=11", "-ar", "48000"], false);
            await MediaConverter.RunWithFallbacks(plans, media.DurationSeconds,
                f => progress?.Invoke(f), cancel);
            return output;
        }
        catch { TryDelete(output); throw; }
    }

    /// <summary>Several frames placed side by side, so a caption can be placed
    /// against moving footage rather than over just the opening one.
    /// </summary>
    public static async Task<BitmapSource> FilmstripAsync(
        string input, double duration, int count, int height, CancellationToken cancel)
    {
        // Sampling at count/duration frames per second spreads the frames over the clip: 10 frames
        // over 50 s gives fps 0.2, one every 5 s. The 0.1 floor avoids dividing by zero.
        var rate = Seconds(count / Math.Max(duration, 0.1));
        // tile joins the frames into one row, and "-frames:v 1" emits that single combined picture
        // as PNG.
        var bytes = await FFmpeg.CaptureAsync(
            ["-i", input, "-an", "-vf", $"fps={rate},scale=-2:{height},tile={count}x1",
             "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "pipe:1"], cancel);
        return Decode(bytes);
    }

    /// <summary>The recording's own sound, drawn as a waveform picture,
    /// for lining captions up with what is being said.</summary>
    public static async Task<BitmapSource> WaveformAsync(
        string input, int width, int height, string colorHex, CancellationToken cancel)
    {
        // Downmixing to mono draws one wave instead of one per channel, and colorHex is appended
        // after "0x".
        var bytes = await FFmpeg.CaptureAsync(
            ["-i", input, "-filter_complex",
             $"aformat=channel_layouts=mono,showwavespic=s={width}x{height}:colors=0x{colorHex}:scale=sqrt",
             "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "pipe:1"], cancel);
        return Decode(bytes);
    }

    /// <summary>One frame of the video, for choosing a background over a real picture.</summary>
    public static async Task<BitmapSource> FrameAtAsync(
        string input, double seconds, int width, CancellationToken cancel)
    {
        // -ss comes before -i, so ffmpeg seeks in the input; negative times are clamped to 0, and
        // "-2" keeps the height even.
        var bytes = await FFmpeg.CaptureAsync(
            ["-ss", Seconds(Math.Max(0, seconds)), "-i", input,
             "-frames:v", "1", "-vf", $"scale={width}:-2",
             "-f", "image2pipe", "-c:v", "png", "pipe:1"], cancel);
        return Decode(bytes);
    }

    /// <summary>
    /// OnLoad reads all the pixels before the stream is disposed, and Freeze lets the bitmap be
    /// used from any thread.
    /// </summary>
    private static BitmapSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// A null path or missing file does nothing, and I/O and permission errors are swallowed so
    /// cleanup never replaces the exception being rethrown.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
