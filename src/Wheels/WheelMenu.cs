namespace Wheel.Wheels;

/// <summary>
/// The lists Santra has, and the names they're switched between by.
/// </summary>
public static class WheelKinds
{
    /// <summary>The list to open, when the trigger key is pressed while another wheel is open.</summary>
    public static WheelKind Next(WheelKind open, WheelKind pressed) => pressed == open ? WheelKind.Convert : pressed;

    /// <summary>The name a list is shown under.</summary>
    public static string Describe(WheelKind kind) => kind switch { WheelKind.Convert => "conversions", WheelKind.Tools => "tools", _ => "file actions" };
}

/// <summary>One item in the wheel: its label, glyph, hint and what pressing it does.</summary>
public sealed record WheelItem(string Label, string Glyph, string Hint, System.Action Run);

/// <summary>
/// A list of wheel items, plus what to show when there's nothing to act on and an optional note.
/// </summary>
public sealed record WheelMenu(IReadOnlyList<WheelItem> Items, string? EmptyMessage = null, string? Note = null);
