namespace Wheel.Conversion;

/// <summary>A format that images can be converted to.</summary>
public sealed record ImageTarget(string Label, string Extension);
