namespace Wheel.UI;

/// <summary>Santra --preview: one wheel or window drawn offscreen into a PNG.</summary>
public static class Previews
{
    public static void Render(string what) => throw new NotImplementedException("issue 7");
}
