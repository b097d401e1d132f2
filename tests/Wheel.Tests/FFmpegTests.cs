using System.Buffers.Binary;
using Wheel.Conversion;

namespace Wheel.Tests;

/// <summary>
/// What callers that hold WPF pictures take from ffmpeg: the background window's frame and the heic/avif
/// fallback's pixels.
/// </summary>
public class FFmpegTests
{
    readonly string _folder = TestProfile.NewFolder();

    [Fact]
    public async Task TheBackgroundPreviewsFrameComesBackAsAPng()
    {
        var clip = await Clips.Make(_folder, "clip.mp4");

        // The arguments MediaTools.FrameAtAsync gives for the preview, 1100 px wide.
        var png = await FFmpeg.CaptureAsync(["-ss", "0", "-i", clip, "-frames:v", "1", "-vf", "scale=1100:-2",
            "-f", "image2pipe", "-c:v", "png", "pipe:1"], default);

        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        Assert.Equal((1100, 826), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    [Fact]
    public async Task AnAvifStillDecodesToBgraPixelsAndAnythingElseToNull()
    {
        var avif = Path.Combine(_folder, "red.avif");
        await FFmpeg.ConvertAsync(["-f", "lavfi", "-i", "color=c=red:size=16x8", "-frames:v", "1",
            "-c:v", "libaom-av1", "-still-picture", "1", "-y", avif], 0, _ => { }, default);
        var text = Path.Combine(_folder, "notes.avif");
        File.WriteAllText(text, "not a picture");

        var (width, height, bgra) = FFmpeg.DecodeImage(avif)!.Value;

        Assert.Equal((16, 8, 16 * 8 * 4), (width, height, bgra.Length));
        // Blue, green, red, alpha; the colour comes back from AV1 within a few steps.
        Assert.InRange(bgra[0], 0, 10);
        Assert.InRange(bgra[2], 245, 255);
        Assert.Equal(255, bgra[3]);
        Assert.Null(FFmpeg.DecodeImage(text));
    }
}
