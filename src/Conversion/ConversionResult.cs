namespace Wheel.Conversion;

/// <summary>
/// The outcome of converting a batch. <see cref="Outputs"/> are the files that were written;
/// <see cref="Failures"/> name each input that wasn't, and why, as a plain line.
/// </summary>
public sealed record ConversionResult(
    IReadOnlyList<string> Outputs,
    IReadOnlyList<string> Failures,
    // Optional remarks about the outputs, null when there is nothing to add.
    IReadOnlyList<string>? Notes = null);
