/*
 * Converts a batch of media files to one target with FFmpeg. ConvertAsync probes each input and
 * checks it has the stream the target needs. It then reserves a unique output path and asks Plans
 * for an ordered list of FFmpeg argument lists. RunWithFallbacks tries these lists in order until
 * one succeeds. Errors on one file are collected and the batch goes on, while cancellation deletes
 * the partial output and stops the batch. MediaFormats maps input extensions to format names and
 * holds the target instances that callers and Plans compare against.
 */
using System.IO;
using System.Globalization;

namespace Wheel.Conversion;

/// <summary>Converts picked video/audio files with FFmpeg.</summary>
public static class MediaConverter
{
    /// <summary>
    /// Rounds width and height down to even numbers, so 1281x721 becomes 1280x720, which the
    /// yuv420p output needs.
    /// </summary>
    private const string EvenSize = "scale=trunc(iw/2)*2:trunc(ih/2)*2";

    /// <summary>
    /// Reports progress across the whole batch as (file index + fraction of current file) / file
    /// count.
    /// </summary>
    public static async Task<ConversionResult> ConvertAsync(
        IReadOnlyList<string> inputs, MediaTarget target, string outputFolder, IProgress<double> progress, CancellationToken cancel)
    {
        List<string> outputs = [], failures = [], notes = [];
        for (int index = 0; index < inputs.Count; index++)
        {
            string input = inputs[index];
            string? output = null;
            try
            {
                MediaInfo info = await FFmpeg.ProbeAsync(input, cancel);
                // The exception message becomes the text in the failures list, as in "clip.wav: it
                // has no picture".
                if (!target.SoundOnly && info.Video is null) throw new FFmpegException("it has no picture");
                if (target.SoundOnly && info.AudioCodec is null) throw new FFmpegException("it has no sound");
                // Disposes the returned object at once and keeps only the path written to output.
                using (OutputPaths.CreateUnique(input, target.Extension, outputFolder, out output)) { }
                double duration = info.DurationSeconds;
                // Caps the duration to match the -t limit Plans adds for GIFs, so the progress
                // fraction still reaches 1.
                if (target == MediaFormats.Gif && duration > MediaFormats.MaxGifSeconds)
                {
                    duration = MediaFormats.MaxGifSeconds;
                    notes.Add($"GIF made from the first {MediaFormats.MaxGifSeconds:0} seconds");
                }
                // Passes a copy to the lambda because the for variable is shared across
                // iterations. For file 2 of 4 at half done, the report is (1 + 0.5) / 4 = 0.375.
                int fileIndex = index;
                await RunWithFallbacks(Plans(input, output, info, target), duration,
                    fraction => progress?.Report((fileIndex + fraction) / inputs.Count), cancel);
                outputs.Add(output);
            }
            catch (OperationCanceledException)
            {
                // Removes the partial output, then rethrows so the whole batch stops.
                TryDelete(output);
                throw;
            }
            catch (Exception exception)
            {
                TryDelete(output);
                failures.Add(Path.GetFileName(input) + ": " + exception.Message);
            }
            // Reports this file as complete even when it failed, so the bar keeps advancing.
            progress?.Report((index + 1.0) / inputs.Count);
        }
        return new ConversionResult(outputs, failures, notes);
    }

    /// <summary>
    /// Any plan except the last that fails with FFmpegException is skipped. The last plan's
    /// exception and any other exception type propagate. An empty list fails on plans[0].
    /// </summary>
    public static async Task RunWithFallbacks(
        IReadOnlyList<List<string>> plans, double duration, Action<double> progress, CancellationToken cancel)
    {
        for (int index = 0; ; index++)
        {
            try { await FFmpeg.ConvertAsync(plans[index], duration, progress, cancel); return; }
            catch (FFmpegException) when (index < plans.Count - 1) { }
        }
    }

    /// <summary>
    /// Each command has the form: input options, -i input, target arguments, output options, -y
    /// output. Plans are listed from most to least preferred.
    /// </summary>
    public static IReadOnlyList<List<string>> Plans(
        string input, string output, MediaInfo info, MediaTarget target,
        string[]? inputOptions = null, string[]? outputOptions = null, bool allowCopy = true)
    {
        List<List<string>> plans = [];
        void Add(string[] middle)
        {
            List<string> command = [
                ..inputOptions ?? [],
                "-i", input,
                ..middle,
                ..outputOptions ?? [],
                "-y", output
            ];
            plans.Add(command);
        }

        string bitrate = VideoBitrate(info);
        string[] web = ["-movflags", "+faststart"];
        // Maps the first video stream and all audio streams; the '?' keeps inputs without audio
        // from failing. Subtitle and data streams are dropped.
        string[] mapAv = ["-map", "0:v:0", "-map", "0:a?", "-sn", "-dn"];

        switch (target.Extension)
        {
            case "mp4" or "mov" or "mkv":
                // faststart is applied to MP4 and MOV only; MKV gets no flags.
                string[] flags = target.Extension == "mkv" ? [] : web;
                // A stream copy is tried first when the codecs already fit the container.
                if (allowCopy && CanCopyStreams(info, target.Extension))
                {
                    // Tags HEVC as hvc1 when copying into MP4 or MOV.
                    string[] tag = info.Video?.Codec == "hevc" && target.Extension != "mkv" ? ["-tag:v", "hvc1"] : [];
                    Add([.. mapAv, "-c", "copy", .. tag, .. flags]);
                }
                // Offers two H.264 encoders as fallbacks, tried in this order.
                foreach (string encoder in new[] { "h264_mf", "libopenh264" })
                    Add([.. mapAv, "-vf", EvenSize, "-c:v", encoder, "-b:v", bitrate, "-pix_fmt", "yuv420p",
                        "-c:a", "aac", "-b:a", "192k", .. flags]);
                break;
            case "webm":
                // -b:v 0 with -crf 32 makes VP9 encode at constant quality instead of a target
                // bitrate.
                Add([.. mapAv, "-vf", EvenSize, "-c:v", "libvpx-vp9", "-b:v", "0", "-crf", "32", "-deadline", "good",
                    "-cpu-used", "4", "-row-mt", "1", "-pix_fmt", "yuv420p", "-c:a", "libopus", "-b:a", "128k"]);
                break;
            case "avi":
                Add([.. mapAv, "-vf", EvenSize, "-c:v", "mpeg4", "-vtag", "xvid", "-q:v", "3", "-c:a", "libmp3lame", "-q:a", "3"]);
                break;
            case "wmv":
                Add([.. mapAv, "-vf", EvenSize, "-c:v", "wmv2", "-b:v", bitrate, "-c:a", "wmav2", "-b:a", "192k"]);
                break;
            case "gif":
                // The invariant culture formats the limit as "30" whatever the system locale.
                string[] limit = info.DurationSeconds > MediaFormats.MaxGifSeconds
                    ? ["-t", MediaFormats.MaxGifSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)] : [];
                Add(["-map", "0:v:0", .. limit, "-vf",
                    "fps=12,scale='min(640,iw)':-2:flags=lanczos,split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=sierra2_4a",
                    "-loop", "0"]);
                break;
            default:
                // Sound-only targets take the first audio stream, drop video and keep the
                // metadata.
                Add(["-map", "0:a:0", "-vn", "-sn", "-map_metadata", "0", .. AudioCodec(target.Extension)]);
                break;
        }
        return plans;
    }

    /// <summary>
    /// An extension not listed here throws, and ConvertAsync records that as a failure for the
    /// file.
    /// </summary>
    private static string[] AudioCodec(string extension) => extension switch
    {
        "mp3" => ["-c:a", "libmp3lame", "-q:a", "2", "-id3v2_version", "3"],
        "m4a" => ["-c:a", "aac", "-b:a", "256k", "-movflags", "+faststart"],
        "wav" => ["-c:a", "pcm_s16le"],
        "flac" => ["-c:a", "flac"],
        "ogg" => ["-c:a", "libvorbis", "-q:a", "6"],
        "opus" => ["-c:a", "libopus", "-b:a", "160k"],
        "aiff" => ["-c:a", "pcm_s16be"],
        "wma" => ["-c:a", "wmav2", "-b:a", "192k"],
        _ => throw new ArgumentOutOfRangeException(nameof(extension), extension, null)
    };

    public static bool CanCopyStreams(MediaInfo info, string extension)
    {
        // A missing video codec never matches a pattern, so stream copy needs video. Missing audio
        // is allowed.
        string? video = info.Video?.Codec, audio = info.AudioCodec;
        return extension switch
        {
            "mkv" => video is "h264" or "hevc" or "vp8" or "vp9" or "av1" or "mpeg4"
                     && audio is null or "aac" or "mp3" or "ac3" or "opus" or "flac" or "eac3" or "alac" or "vorbis" or "pcm_s16le",
            "mp4" or "mov" => video is "h264" or "hevc" && audio is null or "aac" or "mp3" or "alac" or "ac3",
            _ => false
        };
    }

    /// <summary>
    /// Estimates 0.1 bit per pixel per frame, clamped to 0.6–40 Mbit/s, then capped at 110% of the
    /// source bitrate but not below 600k. For 1920×1080 at 30 fps the estimate is 6,220,800. A
    /// 4,000,000 source bitrate then gives 4,400,000.
    /// </summary>
    public static string VideoBitrate(MediaInfo info)
    {
        VideoStreamInfo? video = info.Video;
        // Frame rates outside the open range 1–121 fall back to 30, and a missing size falls back
        // to 1280×720.
        double frames = video is { FramesPerSecond: > 1 and < 121 } ? video.FramesPerSecond : 30;
        double perSecond = Math.Clamp(
            (video is { Width: > 0, Height: > 0 } ? (double)video.Width * video.Height : 1280.0 * 720) * frames * 0.1,
            600_000, 40_000_000);
        if (info.BitRate > 0) perSecond = Math.Max(600_000, Math.Min(perSecond, info.BitRate * 1.1));
        return ((long)perSecond).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Swallows IO and access errors so cleanup never replaces the exception already being handled.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>A video/audio target; Extension is the output format.</summary>
public sealed record MediaTarget(string Label, string Extension, bool SoundOnly);

/// <summary>Catalogue of recognised media inputs and shared target instances.</summary>
public static class MediaFormats
{
    /// <summary>
    /// Shared by Plans for the -t limit and by ConvertAsync for progress and the user note.
    /// </summary>
    public const double MaxGifSeconds = 30;
    /// <summary>
    /// Requires the file to exist. Extensions match case-insensitively.
    /// </summary>
    public static bool IsVideo(string path) => File.Exists(path) && VideoInputs.ContainsKey(Path.GetExtension(path));
    public static bool IsAudio(string path) => File.Exists(path) && AudioInputs.ContainsKey(Path.GetExtension(path));

    /// <summary>The target in the file's own format, else MP4 for video or M4A for audio.</summary>
    public static MediaTarget SameAs(string path)
    {
        string? format = FormatOf(path);
        // For video, only non-GIF picture targets match, so ".qt" gives Mov and ".flv" falls back
        // to Mp4. For audio, ".aac" has no target and gives M4a. A file that does not exist is
        // treated as audio.
        MediaTarget? match = (IsVideo(path) ? VideoTargets : AudioTargets).FirstOrDefault(
            t => t.Extension == format && (!IsVideo(path) || (!t.SoundOnly && t != Gif)));
        return match ?? (IsVideo(path) ? Mp4 : M4a);
    }

    /// <summary>
    /// Checks video extensions first and returns null for an unknown extension.
    /// </summary>
    public static string? FormatOf(string path) =>
        VideoInputs.TryGetValue(Path.GetExtension(path), out string? video) ? video
        : AudioInputs.TryGetValue(Path.GetExtension(path), out string? audio) ? audio : null;

    /// <summary>
    /// Targets are records, so comparisons such as target == Gif compare values.
    /// </summary>
    public static readonly MediaTarget Mp4 = new("MP4", "mp4", false);
    public static readonly MediaTarget Mov = new("MOV", "mov", false);
    public static readonly MediaTarget Mkv = new("MKV", "mkv", false);
    public static readonly MediaTarget Webm = new("WEBM", "webm", false);
    public static readonly MediaTarget Avi = new("AVI", "avi", false);
    public static readonly MediaTarget Wmv = new("WMV", "wmv", false);
    public static readonly MediaTarget Gif = new("GIF", "gif", false);
    public static readonly MediaTarget Mp3 = new("MP3", "mp3", true);
    public static readonly MediaTarget M4a = new("M4A", "m4a", true);
    public static readonly MediaTarget Wav = new("WAV", "wav", true);
    public static readonly MediaTarget Flac = new("FLAC", "flac", true);
    public static readonly MediaTarget Ogg = new("OGG", "ogg", true);
    public static readonly MediaTarget Opus = new("OPUS", "opus", true);
    public static readonly MediaTarget Aiff = new("AIFF", "aiff", true);
    public static readonly MediaTarget Wma = new("WMA", "wma", true);

    public static IReadOnlyList<MediaTarget> VideoTargets { get; } =
        [Mp4, Mov, Mkv, Webm, Gif, Mp3, Avi, Wmv];

    public static IReadOnlyList<MediaTarget> AudioTargets { get; } =
        [Mp3, M4a, Wav, Flac, Ogg, Opus, Aiff, Wma];

    /// <summary>
    /// Keys include the leading dot. Several extensions share one format name, for example ".m4v"
    /// maps to "mp4".
    /// </summary>
    private static readonly Dictionary<string, string> VideoInputs = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "mp4", [".m4v"] = "mp4", [".mov"] = "mov", [".qt"] = "mov", [".mkv"] = "mkv", [".webm"] = "webm",
        [".avi"] = "avi", [".wmv"] = "wmv", [".asf"] = "wmv", [".flv"] = "flv", [".mpg"] = "mpg", [".mpeg"] = "mpg",
        [".3gp"] = "3gp", [".ts"] = "ts", [".mts"] = "ts", [".m2ts"] = "ts", [".ogv"] = "ogv", [".vob"] = "vob"
    };

    private static readonly Dictionary<string, string> AudioInputs = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp3"] = "mp3", [".m4a"] = "m4a", [".aac"] = "aac", [".wav"] = "wav", [".flac"] = "flac", [".ogg"] = "ogg",
        [".oga"] = "ogg", [".opus"] = "opus", [".aif"] = "aiff", [".aiff"] = "aiff", [".wma"] = "wma", [".amr"] = "amr",
        [".ac3"] = "ac3", [".mka"] = "mka", [".caf"] = "caf"
    };
}
