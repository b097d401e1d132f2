using System.Windows;

namespace Wheel.Tools.Editors;

/// <summary>Chooses the start and end, in seconds, of the part of a recording to keep.</summary>
public sealed class TrimWindow : Window
{
    public TrimWindow(string file, bool video, Action<double, double> apply) => throw new NotImplementedException("issue 6");
}
