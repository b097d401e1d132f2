using System;
using System.Text.Json;

namespace Wheel.Conversion;

/// <summary>One video stream's probed properties.</summary>
public sealed record VideoStreamInfo(string Codec, int Width, int Height, double FramesPerSecond);

/// <summary>What a media file contains: its duration, overall bitrate, and whichever of a video or
/// audio stream it has. Either stream may be absent on an audio-only or picture-only file.</summary>
public sealed record MediaInfo(double DurationSeconds, long BitRate, VideoStreamInfo? Video, string? AudioCodec);

/// <summary>
/// Carries only a message, with no inner exception or exit code, so callers can catch
/// conversion-tool failures apart from other exceptions.
/// </summary>
public sealed class FFmpegException(string message) : Exception(message);
