using Wheel.Conversion;

namespace Wheel.Tests;

/// <summary>Short recordings made from ffmpeg's own test picture and tone, through the program's FFmpeg.</summary>
static class Clips
{
    /// <summary>
    /// A recording in the format its name gives: a test picture of <paramref name="size"/> (none when null)
    /// and, when asked, a tone, for <paramref name="seconds"/>, with the container's usual codecs unless
    /// <paramref name="codecs"/> says otherwise.
    /// </summary>
    public static async Task<string> Make(string folder, string name, string? size = "160x120", bool sound = true,
        int seconds = 2, params string[] codecs)
    {
        var path = Path.Combine(folder, name);
        List<string> args = [];
        if (size != null) args.AddRange(["-f", "lavfi", "-i", $"testsrc=size={size}:rate=15:duration={seconds}"]);
        if (sound) args.AddRange(["-f", "lavfi", "-i", $"sine=duration={seconds}"]);
        await FFmpeg.ConvertAsync([.. args, "-pix_fmt", "yuv420p", .. codecs, "-y", path], seconds, _ => { }, CancellationToken.None);
        return path;
    }
}
