using System.Text.Json;
using Wheel.Conversion;

namespace Wheel.Core;

public enum OutputLocation { NextToOriginal, Folder }
/// <summary>
/// Choices for the key that triggers the wheel.
/// </summary>
public enum TriggerKey { Shift, Ctrl, Alt, Space, Tab, Backtick }
public enum ThemeChoice { System, Light, Dark }
