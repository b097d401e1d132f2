using System.Windows;

namespace Wheel.Tools.Editors;

/// <summary>Chooses the area of a picture to keep, as 0–1 fractions of it.</summary>
public sealed class CropWindow : Window
{
    public CropWindow(IReadOnlyList<string> files, Action<Rect> apply) => throw new NotImplementedException("issue 6");
}
