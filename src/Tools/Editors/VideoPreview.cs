using System.Windows.Media;

namespace Wheel.Tools.Editors;

/// <summary>Plays a recording's frames, decoded by ffmpeg, into one picture.</summary>
public sealed class VideoPreview : IDisposable
{
    public VideoPreview(string path, int width, int height, double duration) => throw new NotImplementedException("issue 6");

    public ImageSource Frame => throw new NotImplementedException("issue 6");
    public bool IsPlaying => throw new NotImplementedException("issue 6");
    public double Position => throw new NotImplementedException("issue 6");
    public double Duration => throw new NotImplementedException("issue 6");

    public void Toggle() => throw new NotImplementedException("issue 6");
    public void Dispose() => throw new NotImplementedException("issue 6");
}
