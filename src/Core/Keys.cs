namespace Wheel.Core;

/// <summary>The Windows virtual-key codes the key filter tests for.</summary>
public static class Keys
{
    public const int VK_ESCAPE = 0x1B;
    public const int VK_LCONTROL = 0xA2;
    public const int VK_RMENU = 0xA5;
}
