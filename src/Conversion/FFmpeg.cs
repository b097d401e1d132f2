using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wheel.Conversion;

/// <summary>Runs the ffmpeg and ffprobe that ship beside the program.</summary>
public static class FFmpeg
{
    /// <summary>
    /// No banner, no keyboard and only errors on standard error, so its last line is the reason a
    /// run failed.
    /// </summary>
    private static readonly string[] Quiet = ["-hide_banner", "-nostdin", "-v", "error"];

    /// <summary>The ffmpeg or ffprobe that ships beside the program.</summary>
    internal static string Tool(string name) =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>Both ffmpeg and ffprobe sit next to the program.</summary>
    public static bool IsAvailable => File.Exists(Tool("ffmpeg")) && File.Exists(Tool("ffprobe"));

    /// <summary>
    /// Reads ffprobe's JSON: the first video stream that isn't a cover picture, the first audio
    /// stream, and the container's duration and bitrate (0 when it doesn't say). A video stored on its
    /// side gets the size it shows, since ffmpeg turns its frames upright.
    /// </summary>
    public static async Task<MediaInfo> ProbeAsync(string path, CancellationToken cancel = default)
    {
        var output = new MemoryStream();
        await RunAsync("ffprobe", ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path],
            s => s.CopyToAsync(output), cancel);
        using var json = JsonDocument.Parse(output.ToArray());
        var streams = Property(json.RootElement, "streams") is { ValueKind: JsonValueKind.Array } list
            ? list.EnumerateArray().ToList() : [];
        var video = streams.FirstOrDefault(s => Text(s, "codec_type") == "video"
            && Int(Property(s, "disposition"), "attached_pic") != 1);
        var audio = streams.FirstOrDefault(s => Text(s, "codec_type") == "audio");
        var format = Property(json.RootElement, "format");
        bool sideways = Math.Abs(Rotation(video)) % 180 == 90;
        return new MediaInfo(Number(Text(format, "duration")), (long)Number(Text(format, "bit_rate")),
            video.ValueKind == JsonValueKind.Undefined ? null : new VideoStreamInfo(Text(video, "codec_name") ?? "",
                Int(video, sideways ? "height" : "width"), Int(video, sideways ? "width" : "height"),
                Rate(Text(video, "avg_frame_rate")) is > 0 and var rate ? rate : Rate(Text(video, "r_frame_rate"))),
            Text(audio, "codec_name"));
    }

    /// <summary>
    /// Runs ffmpeg, reporting 0..1 from the output time it writes to <c>-progress</c> against the
    /// duration given.
    /// </summary>
    public static Task ConvertAsync(IReadOnlyList<string> args, double durationSeconds, Action<double> progress,
        CancellationToken cancel) => RunAsync("ffmpeg", [.. Quiet, "-progress", "pipe:1", .. args], async output =>
        {
            using var reader = new StreamReader(output);
            while (await reader.ReadLineAsync() is { } line)
                // out_time_ms holds microseconds too, despite its name; it reads N/A before the first frame.
                if ((line.StartsWith("out_time_us=") || line.StartsWith("out_time_ms=")) && durationSeconds > 0
                    && long.TryParse(line.AsSpan(12), out long micro))
                    progress(Math.Clamp(micro / 1e6 / durationSeconds, 0, 1));
        }, cancel);

    /// <summary>Runs ffmpeg and returns what it wrote to standard output.</summary>
    public static async Task<byte[]> CaptureAsync(IReadOnlyList<string> args, CancellationToken cancel)
    {
        var output = new MemoryStream();
        await RunAsync("ffmpeg", [.. Quiet, .. args], s => s.CopyToAsync(output), cancel);
        return output.ToArray();
    }

    /// <summary>
    /// A still's pixels as BGRA, null when ffmpeg can't read it. The PAM that ffmpeg writes states its
    /// own size, so a picture ffmpeg turns upright still comes out the right shape.
    /// </summary>
    public static (int Width, int Height, byte[] Bgra)? DecodeImage(string path)
    {
        byte[] pam;
        // Task.Run keeps the wait off the caller's synchronization context.
        try { pam = Task.Run(() => CaptureAsync(["-i", path, "-frames:v", "1", "-pix_fmt", "rgba",
            "-c:v", "pam", "-f", "image2pipe", "pipe:1"], CancellationToken.None)).GetAwaiter().GetResult(); }
        catch (FFmpegException) { return null; }
        var header = Regex.Match(Encoding.ASCII.GetString(pam, 0, Math.Min(pam.Length, 120)),
            @"^P7\nWIDTH (\d{1,5})\nHEIGHT (\d{1,5})\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n");
        if (!header.Success) return null;
        int width = int.Parse(header.Groups[1].Value), height = int.Parse(header.Groups[2].Value);
        var pixels = pam[header.Length..];
        if (pixels.Length != width * height * 4) return null;
        // RGBA becomes BGRA by swapping red and blue.
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        return (width, height, pixels);
    }

    /// <summary>
    /// Runs one of the tools with <paramref name="readOutput"/> draining its standard output. A cancel
    /// ends the process tree, then raises OperationCanceledException once the process is gone, so the
    /// caller can delete what it wrote; a failed run raises FFmpegException with its last error line.
    /// </summary>
    private static async Task RunAsync(string tool, IReadOnlyList<string> args, Func<Stream, Task> readOutput,
        CancellationToken cancel)
    {
        string path = Tool(tool);
        if (!File.Exists(path)) throw new FFmpegException($"FFmpeg wasn't found next to the program ({tool} is missing)");
        var start = new ProcessStartInfo(path)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string errors;
        using (cancel.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }))
        {
            var error = process.StandardError.ReadToEndAsync();
            await readOutput(process.StandardOutput.BaseStream);
            await process.WaitForExitAsync();
            errors = await error;
        }
        cancel.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new FFmpegException(errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault() ?? $"{tool} stopped with code {process.ExitCode}");
    }

    private static JsonElement Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    private static string? Text(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static int Int(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out int number) ? number : 0;

    /// <summary>The display matrix's rotation in degrees, else the older rotate tag's.</summary>
    private static int Rotation(JsonElement video) =>
        Property(video, "side_data_list") is { ValueKind: JsonValueKind.Array } list
            && list.EnumerateArray().Select(data => Int(data, "rotation")).FirstOrDefault(r => r != 0) is not 0 and var r
            ? r : (int)Number(Text(Property(video, "tags"), "rotate"));

    private static double Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;

    /// <summary>"30000/1001" gives 29.97; a missing or zero denominator gives 0.</summary>
    private static double Rate(string? fraction) =>
        fraction?.Split('/') is [var top, var bottom] && Number(bottom) is > 0 and var below ? Number(top) / below : 0;
}
