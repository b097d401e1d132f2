/*
 * Drives MediaConverter.ConvertAsync through a small Convert helper that always writes into one
 * output folder, then probes what came out with FFmpeg.ProbeAsync to check codec names, duration
 * and frame size. Input clips are made by Clips.Make in a separate folder, so an empty output
 * folder after a failed or cancelled run shows that nothing was left behind. A ConversionResult
 * holds Outputs, Failures and Notes together, so each test reads all three from one run. The last
 * test calls RunWithFallbacks directly to see which plan's error is thrown when every plan fails.
 */
using Wheel.Conversion;

namespace Wheel.Tests;

/// <summary>The convert wheel's video and audio targets, run through the ffmpeg stand-in.</summary>
public class MediaConverterTests
{
    /// <summary>
    /// Sources and results live in separate folders, so the checks that the output folder is empty
    /// are not confused by the inputs.
    /// </summary>
    readonly string _folder = TestProfile.NewFolder();
    readonly string _output = TestProfile.NewFolder();

    /// <summary>
    /// Wraps the batch API for one input. Without a reporter it passes a new Progress&lt;double&gt;
    /// with no handler, so callers may leave progress out.
    /// </summary>
    Task<ConversionResult> Convert(string input, MediaTarget target, IProgress<double>? progress = null,
        CancellationToken cancel = default) => MediaConverter.ConvertAsync([input], target, _output, progress ?? new Progress<double>(), cancel);

    [Fact]
    public async Task AClipBecomesEveryVideoTarget()
    {
        // HEVC with AAC fits MP4, MOV and MKV, so those keep the picture as it is; the rest are encoded.
        var clip = await Clips.Make(_folder, "clip.mp4", codecs: ["-c:v", "libx265", "-x265-params", "log-level=error"]);
        // The expected video and audio codec for each target extension, as ffprobe names them. A
        // null means the output has no such stream: a GIF has no audio and an MP3 has no picture.
        var expected = new Dictionary<string, (string? Video, string? Audio)>
        {
            ["mp4"] = ("hevc", "aac"), ["mov"] = ("hevc", "aac"), ["mkv"] = ("hevc", "aac"), ["webm"] = ("vp9", "opus"),
            ["gif"] = ("gif", null), ["mp3"] = (null, "mp3"), ["avi"] = ("mpeg4", "mp3"), ["wmv"] = ("wmv2", "wmav2"),
        };
        // Targets come from MediaFormats, so a target whose extension is missing from the
        // dictionary throws KeyNotFoundException instead of being skipped.
        foreach (var target in MediaFormats.VideoTargets)
        {
            var result = await Convert(clip, target);
            Assert.Empty(result.Failures);
            // Assert.Single checks that exactly one file came out and hands its path to the probe.
            var info = await FFmpeg.ProbeAsync(Assert.Single(result.Outputs));
            // The output keeps the input's base name with the target's extension and goes into the
            // output folder, so clip.mp4 to mp4 does not overwrite the source.
            Assert.Equal(Path.Combine(_output, "clip." + target.Extension), result.Outputs[0]);
            Assert.Equal(expected[target.Extension], (info.Video?.Codec, info.AudioCodec));
            Assert.InRange(info.DurationSeconds, 1.9, 2.2);
            // Only targets that have a picture are checked for size, and every one must keep
            // 160x120.
            if (info.Video != null) Assert.Equal((160, 120), (info.Video.Width, info.Video.Height));
        }
    }

    [Fact]
    public async Task AToneBecomesEveryAudioTarget()
    {
        var tone = await Clips.Make(_folder, "tone.wav", size: null);
        // Codecs listed in the same order as MediaFormats.AudioTargets. Zip pairs them by position
        // and stops at the shorter list, so an added target with no codec here would go untested.
        string[] codecs = ["mp3", "aac", "pcm_s16le", "flac", "vorbis", "opus", "pcm_s16be", "wmav2"];
        foreach (var (target, codec) in MediaFormats.AudioTargets.Zip(codecs))
        {
            var result = await Convert(tone, target);
            var info = await FFmpeg.ProbeAsync(Assert.Single(result.Outputs));
            // A null Video shows that no picture stream was added to audio output.
            Assert.Equal((null, codec), (info.Video, info.AudioCodec));
            Assert.InRange(info.DurationSeconds, 1.9, 2.2);
        }
    }

    [Fact]
    public async Task AClipThatDoesntFitMp4IsEncodedOnceH264MfFails()
    {
        // MPEG-4 Part 2 can't be copied into MP4; Windows' own encoder is missing here, so the next plan runs.
        var clip = await Clips.Make(_folder, "old.avi");
        // Converting to MP4 must still produce exactly one file, encoded to H.264 with AAC and
        // kept at 160x120.
        var info = await FFmpeg.ProbeAsync(Assert.Single((await Convert(clip, MediaFormats.Mp4)).Outputs));
        Assert.Equal(("h264", "aac", 160, 120), (info.Video?.Codec, info.AudioCodec, info.Video?.Width, info.Video?.Height));
    }

    [Fact]
    public async Task AGifStopsAtThirtySecondsWithANote()
    {
        // At 32 seconds the clip runs past the 30-second GIF limit. It is small and silent.
        var clip = await Clips.Make(_folder, "long.mp4", size: "64x48", sound: false, seconds: 32);
        var result = await Convert(clip, MediaFormats.Gif);
        // The cut is reported as a note, not as a failure. Notes is nullable, hence the !.
        Assert.Equal(["GIF made from the first 30 seconds"], result.Notes!);
        // A duration near 30 seconds shows the output was actually cut, not just labelled.
        Assert.InRange((await FFmpeg.ProbeAsync(result.Outputs[0])).DurationSeconds, 29.5, 30.5);
    }

    [Fact]
    public async Task WhatCantBeConvertedMakesNoFile()
    {
        // There are three ways to fail: an audio target from a silent video, a file that isn't
        // media, and a video target from sound alone.
        var silent = await Clips.Make(_folder, "silent.mp4", sound: false);
        var tone = await Clips.Make(_folder, "tone.wav", size: null);
        var broken = Path.Combine(_folder, "broken.mp4");
        File.WriteAllText(broken, "not a video");

        // Both bad inputs go into one batch. Their failures are listed in input order, each
        // starting with the file name and a colon.
        var toMp3 = await MediaConverter.ConvertAsync([silent, broken], MediaFormats.Mp3, _output, new Progress<double>(), default);
        var toMp4 = await Convert(tone, MediaFormats.Mp4);

        Assert.Empty(toMp3.Outputs);
        Assert.Equal("silent.mp4: it has no sound", toMp3.Failures[0]);
        // ffprobe's own words name what was wrong with the file.
        Assert.Equal($"broken.mp4: {broken}: Invalid data found when processing input", toMp3.Failures[1]);
        Assert.Equal(["tone.wav: it has no picture"], toMp4.Failures);
        // No file or folder is left in the output for any failure.
        Assert.Empty(Directory.GetFileSystemEntries(_output));
    }

    [Fact]
    public async Task CancellingEndsTheRunAndRemovesThePartialFile()
    {
        // A 60-second AVI re-encoded to WebM takes long enough that a progress report arrives
        // mid-run.
        var clip = await Clips.Make(_folder, "long.avi", sound: false, seconds: 60);
        using var cancel = new CancellationTokenSource();
        // The first report from ffmpeg's progress comes while it is still encoding.
        var progress = new Progress<double>(f => { if (f is > 0 and < 1) cancel.Cancel(); });

        // Cancelling surfaces as an exception rather than as a failure entry. ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert(clip, MediaFormats.Webm, progress, cancel.Token));
        // The half-written WebM must be deleted.
        Assert.Empty(Directory.GetFileSystemEntries(_output));
    }

    [Fact]
    public async Task WhenEveryPlanFailsTheLastOnesErrorReachesTheCaller()
    {
        var output = Path.Combine(_output, "out.mp4");
        // Each plan is a full ffmpeg argument list that makes a one-second test pattern with the
        // given encoder. All plans write to the same path.
        List<string> Plan(string encoder) => ["-f", "lavfi", "-i", "testsrc=duration=1", "-c:v", encoder, "-y", output];

        // Both plans fail: h264_mf is absent here, and the second encoder doesn't exist. The
        // thrown FFmpegException carries the second plan's message, in ffmpeg's own words.
        var error = await Assert.ThrowsAsync<FFmpegException>(
            () => MediaConverter.RunWithFallbacks([Plan("h264_mf"), Plan("no_such_encoder")], 1, _ => { }, default));
        Assert.Equal("Unknown encoder 'no_such_encoder'", error.Message);
    }
}
