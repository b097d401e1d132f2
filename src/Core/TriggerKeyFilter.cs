namespace Wheel.Core;

/// <summary>
/// What to do with one key-down while the wheel is on screen: let it through,
/// or swallow it, and possibly open a wheel or close the one on screen.
/// </summary>
public readonly record struct KeyDecision(
    bool Swallow,
    Wheels.WheelKind? Open = null,
    bool Escape = false,
    bool WaitForAltGr = false);

/// <summary>
/// Swallows the active wheel's trigger key, so it never reaches the focused app.
///
/// The only extra state is the AltGr guard. On Windows an AltGr press arrives as
/// "left Ctrl, then right Alt, back to back". If Ctrl is the configured trigger,
/// its keydown must NOT open a wheel at once: stealing it would make AltGr unusable.
/// So a Ctrl keydown is held as pending, and the wheel only opens (see
/// <see cref="TakePending"/>) once the grace window has passed with no AltGr;
/// a lone Ctrl press opens it up to 50ms late.
/// </summary>
public sealed class TriggerKeyFilter
{
    /// <summary>How long after a Ctrl keydown to wait before opening the wheel. Real AltGr arrives within ~5ms.</summary>
    public const uint AltGrWindowMs = 50;

    /// <summary>
    /// The keys we swallowed on key-down for the current hold, so their key-up can
    /// be swallowed too. A key-up with no recorded key-down belongs to someone
    /// else and passes through untouched.
    /// </summary>
    readonly HashSet<int> _swallowed = new();

    bool _pending;
    uint _pendingTime;
    Wheels.WheelKind _pendingKind;

    /// <param name="dragging">Whether the mouse button is currently down.</param>
    public KeyDecision Handle(int vk, bool down, uint time, bool dragging, AppSettings settings)
    {
        // A key-up is swallowed only when its key-down was, and removing it ends that key's hold.
        if (!down) return new(_swallowed.Remove(vk));
        // Checked before Escape and the pause test, so repeats of a held trigger stay swallowed
        // even after dragging stops.
        if (_swallowed.Contains(vk)) return new(true); // OS key-repeat of a swallowed trigger

        // Escape closes the wheel and still reaches the app (it may cancel a
        // text rename, or close a menu): swallowing it would strand the user.
        if (vk == Keys.VK_ESCAPE) return new(false, Escape: true);

        // AltGr within the grace window shows the pending Ctrl was its first half, so that press opens nothing.
        if (vk == Keys.VK_RMENU && _pending && time - _pendingTime <= AltGrWindowMs) _pending = false;

        // Runs after the AltGr check, so a right Alt still clears a pending Ctrl while paused or
        // not dragging.
        if (settings.Paused || !dragging) return new(false);

        // Order sets priority: if two settings match the same key, Convert wins, then Tools, then
        // Actions.
        var open = TriggerKeys.Matches(settings.ConvertKey, vk) ? Wheels.WheelKind.Convert
            : TriggerKeys.Matches(settings.ToolsKey, vk) ? Wheels.WheelKind.Tools
            : TriggerKeys.Matches(settings.ActionsKey, vk) ? Wheels.WheelKind.Actions
            : (Wheels.WheelKind?)null;
        if (open is not { } kind) return new(false);

        // Recorded before the Ctrl branch too, so a pending Ctrl's key-up is swallowed even when
        // AltGr cancels it.
        _swallowed.Add(vk);

        // Ctrl may be AltGr's first half: hold it until the grace window shows
        // whether AltGr follows.
        if (vk == Keys.VK_LCONTROL)
        {
            // Only left Ctrl is held; right Ctrl never begins AltGr, so it opens at once below.
            _pending = true;
            _pendingTime = time;
            _pendingKind = kind;
            return new(true, WaitForAltGr: true);
        }

        return new(true, kind);
    }

    /// <summary>The wheel a lone Ctrl press now wants open, once its AltGr grace has passed.</summary>
    public Wheels.WheelKind? TakePending()
    {
        // Clears the pending state, so a single Ctrl press yields its wheel at most once.
        if (!_pending) return null;
        _pending = false;
        return _pendingKind;
    }
}
