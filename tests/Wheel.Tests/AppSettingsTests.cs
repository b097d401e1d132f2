using Wheel.Core;

namespace Wheel.Tests;

/// <summary>Settings kept in the temporary profile that TestProfile sets up.</summary>
public class AppSettingsTests
{
    static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Braremex", "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        Assert.StartsWith(TestProfile.Root, SettingsFile);
        new AppSettings
        {
            Paused = true, WelcomeShown = true, ConvertKey = TriggerKey.Tab, ToolsKey = TriggerKey.Space,
            ActionsKey = TriggerKey.Backtick, Theme = ThemeChoice.Dark, Output = OutputLocation.Folder,
            OutputFolder = "/data/out", SoundVolume = 30, PlaySounds = true,
        }.Save();

        var loaded = AppSettings.Load();
        Assert.True(loaded.Paused);
        Assert.True(loaded.WelcomeShown);
        Assert.Equal((TriggerKey.Tab, TriggerKey.Space, TriggerKey.Backtick), (loaded.ConvertKey, loaded.ToolsKey, loaded.ActionsKey));
        Assert.Equal(ThemeChoice.Dark, loaded.Theme);
        Assert.Equal("/data/out", loaded.ResolvedOutputFolder);
        Assert.Equal(30, loaded.EffectiveSoundVolume);

        // A damaged file gives the defaults rather than stopping the program.
        File.WriteAllText(SettingsFile, "{ not json");
        var fallback = AppSettings.Load();
        Assert.False(fallback.WelcomeShown);
        Assert.Equal(TriggerKey.Shift, fallback.ConvertKey);
    }

    [Fact]
    public void ResultsGoToTheChosenFolderOnlyWhenFolderIsChosen()
    {
        var settings = new AppSettings { OutputFolder = "/data/out" };
        Assert.Null(settings.ResolvedOutputFolder);
        settings.Output = OutputLocation.Folder;
        Assert.Equal("/data/out", settings.ResolvedOutputFolder);
        settings.OutputFolder = "";
        Assert.Null(settings.ResolvedOutputFolder);
    }

    [Fact]
    public void SoundsOffMeansSilence()
    {
        var settings = new AppSettings { SoundVolume = 80, PlaySounds = false };
        Assert.Equal(0, settings.EffectiveSoundVolume);
    }
}
