using System.Text.Json;
using Wheel.Conversion;

namespace Wheel.Core;

public enum OutputLocation { NextToOriginal, Folder }
/// <summary>
/// Choices for the key that triggers the wheel.
/// </summary>
public enum TriggerKey { Shift, Ctrl, Alt, Space, Tab, Backtick }
public enum ThemeChoice { System, Light, Dark }

/// <summary>
/// What the user chose in Settings, kept as JSON in the user's application-data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Where the settings, the log and the free-file count are kept.</summary>
    internal static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Braremex");

    static string FilePath => Path.Combine(Folder, "settings.json");

    public bool Paused { get; set; }
    public bool WelcomeShown { get; set; }
    public TriggerKey ConvertKey { get; set; } = TriggerKey.Shift;
    public TriggerKey ToolsKey { get; set; } = TriggerKey.Ctrl;
    public TriggerKey ActionsKey { get; set; } = TriggerKey.Alt;
    public ThemeChoice Theme { get; set; } = ThemeChoice.System;
    public OutputLocation Output { get; set; } = OutputLocation.NextToOriginal;
    public string? OutputFolder { get; set; }
    /// <summary>0 to 100.</summary>
    public int SoundVolume { get; set; } = 50;
    public bool PlaySounds { get; set; } = true;

    /// <summary>The volume to play at, 0 to 100: nothing while sounds are off.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectiveSoundVolume => PlaySounds ? Math.Clamp(SoundVolume, 0, 100) : 0;

    /// <summary>The folder results go to, or null for next to each original.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ResolvedOutputFolder =>
        Output == OutputLocation.Folder && !string.IsNullOrEmpty(OutputFolder) ? OutputFolder : null;

    /// <summary>The saved settings; a first run, or a file that can't be read, gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            if (File.Exists(FilePath)) Log.Write($"Settings couldn't be read, using the defaults: {e.Message}");
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
