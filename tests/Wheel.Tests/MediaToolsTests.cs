/*
 * Runs each MediaTools job on clips made by Clips.Make, then probes what it writes: file name,
 * codecs, duration and frame size. Each job takes its inputs and options, an output folder, a
 * progress argument (null in every test here) and a cancellation token. It returns the path it
 * wrote. Output names add a word for the job to the first input's base name, as in clip
 * trimmed.mp4.
 */
using Wheel.Conversion;
using Wheel.Tools;

namespace Wheel.Tests;

/// <summary>The tools wheel's video and audio jobs, run through the ffmpeg stand-in.</summary>
public class MediaToolsTests
{
    readonly string _folder = TestProfile.NewFolder();
    readonly string _output = TestProfile.NewFolder();

    static Task<MediaInfo> Probe(string path) => FFmpeg.ProbeAsync(path);

    [Fact]
    public async Task TrimKeepsThePartBetweenStartAndEnd()
    {
        var clip = await Clips.Make(_folder, "clip.mp4", seconds: 3);
        var tone = await Clips.Make(_folder, "tone.wav", size: null, seconds: 3);

        // Start and end are given in seconds. Cutting 1 to 2.5 keeps 1.5 s of the 3 s clip, and
        // 0.5 to 1.5 keeps 1 s of the tone.
        var trimmed = await MediaTools.TrimAsync(clip, 1, 2.5, _output, null, default);
        var trimmedTone = await MediaTools.TrimAsync(tone, 0.5, 1.5, _output, null, default);

        Assert.Equal(Path.Combine(_output, "clip trimmed.mp4"), trimmed);
        var video = await Probe(trimmed);
        // The trimmed video comes out as H.264 with AAC, while the trimmed WAV stays 16-bit PCM
        // with no picture.
        Assert.Equal(("h264", "aac"), (video.Video?.Codec, video.AudioCodec));
        Assert.InRange(video.DurationSeconds, 1.4, 1.7);
        var audio = await Probe(trimmedTone);
        Assert.Equal((null, "pcm_s16le"), (audio.Video, audio.AudioCodec));
        Assert.InRange(audio.DurationSeconds, 0.95, 1.05);
    }

    [Fact]
    public async Task CompressScalesDownToTheCapAndLandsNearItsEstimate()
    {
        var clip = await Clips.Make(_folder, "clip.mp4");
        // A cap of 60 lines on a 160x120 clip gives 80x60.
        var settings = new VideoCompressSettings(0.1, 60);

        var compressed = await MediaTools.CompressVideoAsync(clip, settings, _output, null, default);

        var info = await Probe(compressed);
        Assert.Equal(("h264", "aac", 80, 60), (info.Video?.Codec, info.AudioCodec, info.Video?.Width, info.Video?.Height));
        var estimate = MediaTools.EstimateCompressedSize(await Probe(clip), settings);
        // The file size must land between half and one and a half times the estimate made from the
        // source's probe with the same settings. An estimate of 100000 bytes, for example, allows
        // 50000 to 150000.
        Assert.InRange(new FileInfo(compressed).Length, estimate / 2, estimate * 3 / 2);
    }

    [Fact]
    public async Task SpeedUpShortensTheClipWithOrWithoutItsSound()
    {
        var clip = await Clips.Make(_folder, "clip.mp4", seconds: 4);

        // A factor of 2 halves the 4-second clip to about 2 seconds. The bool chooses whether the
        // sound is kept.
        var withSound = await Probe(await MediaTools.SpeedUpAsync(clip, 2, true, _output, null, default));
        var silent = await Probe(await MediaTools.SpeedUpAsync(clip, 2, false, _output, null, default));

        Assert.Equal(("h264", "aac"), (withSound.Video?.Codec, withSound.AudioCodec));
        Assert.InRange(withSound.DurationSeconds, 1.9, 2.2);
        // Without sound the output has no audio stream at all, rather than a silent one.
        Assert.Null(silent.AudioCodec);
        Assert.InRange(silent.DurationSeconds, 1.9, 2.2);
    }

    [Fact]
    public async Task JoinFitsEveryClipIntoTheFirstsSizeAndGivesASilentOneSilence()
    {
        var first = await Clips.Make(_folder, "first.mp4");
        // The second clip differs in size and has no sound, so the join must scale it and give it
        // audio.
        var wide = await Clips.Make(_folder, "wide.mp4", size: "320x180", sound: false, seconds: 1);

        var joined = await MediaTools.JoinAsync([first, wide], _output, null, default);

        // The joined file is named after the first input.
        Assert.Equal(Path.Combine(_output, "first joined.mp4"), joined);
        var info = await Probe(joined);
        // The result keeps the first clip's 160x120, has AAC even though the second clip was
        // silent, and lasts about 3 seconds, so both clips are in it in full.
        Assert.Equal(("h264", "aac", 160, 120), (info.Video?.Codec, info.AudioCodec, info.Video?.Width, info.Video?.Height));
        Assert.InRange(info.DurationSeconds, 2.9, 3.2);
    }

    [Fact]
    public async Task AVideoStoredOnItsSideIsProbedAndJoinedUpright()
    {
        var clip = await Clips.Make(_folder, "clip.mp4");
        // A phone's portrait recording: landscape frames with a rotation in the display matrix.
        var sideways = Path.Combine(_folder, "portrait.mp4");
        // Copies the streams unchanged and only tags the video with a 90-degree rotation, so the
        // stored frames stay 160x120.
        await FFmpeg.ConvertAsync(["-i", clip, "-c", "copy", "-metadata:s:v:0", "rotate=90", "-y", sideways], 2, _ => { }, default);

        var info = await Probe(sideways);
        var joined = await MediaTools.JoinAsync([sideways, clip], _output, null, default);

        // The probe reports the displayed size, with width and height swapped from the stored
        // frames.
        Assert.Equal((120, 160), (info.Video?.Width, info.Video?.Height));
        var output = (await Probe(joined)).Video;
        // Join takes its size from the first, rotated input, so the result is upright at 120x160
        // and the landscape clip is fitted into it.
        Assert.Equal((120, 160), (output?.Width, output?.Height));
    }

    [Fact]
    public async Task NormalizeKeepsTheFormatAndLength()
    {
        var tone = await Clips.Make(_folder, "tone.flac", size: null);

        var normalized = await MediaTools.NormalizeAsync(tone, _output, null, default);

        // Normalize keeps the FLAC extension and codec of its input.
        Assert.Equal(Path.Combine(_output, "tone normalized.flac"), normalized);
        var info = await Probe(normalized);
        Assert.Equal("flac", info.AudioCodec);
        Assert.InRange(info.DurationSeconds, 1.9, 2.2);
    }
}
