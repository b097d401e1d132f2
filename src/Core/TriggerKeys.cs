namespace Wheel.Core;

/// <summary>The keys a wheel can be opened with, their names and the key codes each one covers.</summary>
public static class TriggerKeys
{
    public static readonly TriggerKey[] All = Enum.GetValues<TriggerKey>();

    public static string DisplayName(TriggerKey key) => key switch
    {
        TriggerKey.Backtick => "` (backtick)",
        _ => key.ToString(),
    };

    /// <summary>
    /// Whether a low-level key code is this trigger. Both Shift and both Ctrl keys count; only the
    /// left Alt does, because the right one is AltGr on many layouts.
    /// </summary>
    public static bool Matches(TriggerKey key, int vk) => key switch
    {
        TriggerKey.Shift => vk is 0x10 or 0xA0 or 0xA1,
        TriggerKey.Ctrl => vk is 0x11 or Keys.VK_LCONTROL or 0xA3,
        TriggerKey.Alt => vk is 0x12 or 0xA4,
        TriggerKey.Space => vk == 0x20,
        TriggerKey.Tab => vk == 0x09,
        TriggerKey.Backtick => vk == 0xC0,
        _ => false,
    };
}
