namespace Wheel.Conversion;

/// <summary>Runs the ffmpeg and ffprobe that ship beside the program.</summary>
public static class FFmpeg
{
    public static bool IsAvailable => throw new NotImplementedException("issue 3");

    public static Task<MediaInfo> ProbeAsync(string path, CancellationToken cancel = default)
        => throw new NotImplementedException("issue 3");

    public static Task ConvertAsync(IReadOnlyList<string> args, double durationSeconds, Action<double> progress,
        CancellationToken cancel) => throw new NotImplementedException("issue 3");

    public static Task<byte[]> CaptureAsync(IReadOnlyList<string> args, CancellationToken cancel)
        => throw new NotImplementedException("issue 3");

    public static (int Width, int Height, byte[] Bgra)? DecodeImage(string path)
        => throw new NotImplementedException("issue 3");
}
