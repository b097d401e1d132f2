namespace Wheel.Tools
{
    /// <summary>One of the shipped wallpaper pictures.</summary>
    public sealed record Wallpaper(string Category, int Index)
    {
        /// <summary>The name it stores as.</summary>
        public string Id => $"{Category.ToLowerInvariant()}-{Index}";
    }
}
