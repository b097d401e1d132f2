using Wheel.Core;
using Wheel.Wheels;

namespace Wheel.Tests;

/// <summary>The filter as the watcher drives it, with the keys of an AppSettings (Shift, Ctrl, Alt by default).</summary>
public class TriggerKeyFilterTests
{
    const int LeftShift = 0xA0, RightCtrl = 0xA3, Space = 0x20, Tab = 0x09, LetterA = 0x41;

    readonly AppSettings _settings = new();
    readonly TriggerKeyFilter _filter = new();

    KeyDecision Down(int vk, uint time = 1000, bool dragging = true) => _filter.Handle(vk, true, time, dragging, _settings);
    KeyDecision Up(int vk) => _filter.Handle(vk, false, 1000, true, _settings);

    [Fact]
    public void TheSetKeyOpensItsWheelAndIsSwallowedWithItsKeyUp()
    {
        _settings.ToolsKey = TriggerKey.Space;

        Assert.Equal(new KeyDecision(true, WheelKind.Tools), Down(Space));
        // The key's repeats are swallowed without opening it again.
        Assert.Equal(new KeyDecision(true), Down(Space));
        Assert.True(Up(Space).Swallow);
        // A key-up whose key-down wasn't swallowed belongs to someone else.
        Assert.False(Up(Space).Swallow);
        Assert.Equal(new KeyDecision(false), Down(LetterA));
        Assert.Equal(new KeyDecision(true, WheelKind.Convert), Down(LeftShift));
    }

    [Fact]
    public void WhenWheelsShareAKeyConvertWinsThenTools()
    {
        _settings.ConvertKey = _settings.ToolsKey = _settings.ActionsKey = TriggerKey.Tab;
        Assert.Equal(WheelKind.Convert, Down(Tab).Open);

        Assert.True(Up(Tab).Swallow);
        _settings.ConvertKey = TriggerKey.Shift;
        Assert.Equal(WheelKind.Tools, Down(Tab).Open);
    }

    [Fact]
    public void ALeftCtrlWaitsAndYieldsItsWheelOnce()
    {
        Assert.Equal(new KeyDecision(true, WaitForAltGr: true), Down(Keys.VK_LCONTROL));
        // A right Alt after the grace window is a key of its own, and opens nothing (it is AltGr).
        Assert.Equal(new KeyDecision(false), Down(Keys.VK_RMENU, 1000 + TriggerKeyFilter.AltGrWindowMs + 1));
        Assert.Equal(WheelKind.Tools, _filter.TakePending());
        Assert.Null(_filter.TakePending());
        // The right Ctrl never begins AltGr, so it opens at once.
        Assert.Equal(new KeyDecision(true, WheelKind.Tools), Down(RightCtrl));
    }

    [Fact]
    public void ARightAltInsideTheGraceWindowCancelsThePendingCtrl()
    {
        Down(Keys.VK_LCONTROL);
        Assert.Equal(new KeyDecision(false), Down(Keys.VK_RMENU, 1000 + TriggerKeyFilter.AltGrWindowMs));
        Assert.Null(_filter.TakePending());
        // The Ctrl's key-up is still swallowed, as its key-down was.
        Assert.True(Up(Keys.VK_LCONTROL).Swallow);
    }

    [Fact]
    public void EscapePassesThroughAndClosesTheWheel()
    {
        Assert.Equal(new KeyDecision(false, Escape: true), Down(Keys.VK_ESCAPE));
        Assert.Equal(new KeyDecision(false, Escape: true), Down(Keys.VK_ESCAPE, dragging: false));
    }

    [Fact]
    public void NothingOpensWhilePausedOrWithNoButtonDown()
    {
        Assert.Equal(new KeyDecision(false), Down(LeftShift, dragging: false));
        Assert.False(Up(LeftShift).Swallow);

        _settings.Paused = true;
        Assert.Equal(new KeyDecision(false), Down(LeftShift));
        Assert.Equal(new KeyDecision(false), Down(Keys.VK_LCONTROL));
        Assert.Null(_filter.TakePending());
    }
}
