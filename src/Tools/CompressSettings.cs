namespace Wheel.Tools;

// What the compress stage needs beyond the picked files: quality, an optional longest
// side to scale down to, and the output format.
public sealed record CompressSettings(int Quality, int? MaxSide, CompressFormat Format);
