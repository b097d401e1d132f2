namespace Wheel.UI;

/// <summary>Santra --marketing: the store pictures, made from screens of the program.</summary>
public static class Marketing
{
    public static void Render(string input, string shots, string output, string? platformsJson)
        => throw new NotImplementedException("issue 7");
}
