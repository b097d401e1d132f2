using System.Windows;
using System.Windows.Threading;
using Velopack;
using Wheel.Core;
using Wheel.UI;
using Wheel.Wheels;
using MessageBox = System.Windows.MessageBox;
using TimeSpan = System.TimeSpan;

namespace Wheel;

/// <summary>
/// Santra is entirely a background app: no main window, just the keyboard watcher and a tray icon.
/// Pressing the trigger key over a file opens the wheel right there; clicking an item acts on it.
/// </summary>
public partial class App : System.Windows.Application
{
    private Mutex? _singleInstance;

    private AppSettings _settings = new();
    private DragKeyWatcher? _watcher;
    private TrayIcon? _tray;
    private WheelMenus? _menus;
    private WheelWindow? _wheel;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _aboutWindow;
    private readonly DispatcherTimer _updateTimer = new();
    private ThemeChoice _appliedTheme = ThemeChoice.System;
    private readonly DispatcherTimer _accountTimer = new() { Interval = TimeSpan.FromSeconds(20) };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;
        // A screen capture of a wheel or window: Santra --preview <wheel or window>
        if (e.Args.Length == 2 && e.Args[0] == "--preview")
        {
            Previews.Render(e.Args[1]);
            Shutdown();
            return;
        }
        // Pre-rendered wallpapers for the settings picker: Santra --wallpapers <directory>
        if (e.Args.Length == 2 && e.Args[0] == "--wallpapers")
        {
            Bench.SaveWallpapers(e.Args[1]);
            Shutdown();
            return;
        }
        // Timing the wheel's own picture, on this machine's hardware: Santra --bench <report file>
        if (e.Args.Length == 2 && e.Args[0] == "--bench")
        {
            Bench.Run(e.Args[1]);
            Shutdown();
            return;
        }
        // Making the store pictures, with the screens they show: Santra --marketing <in> <shots> <out> [platforms.json]
        if (e.Args.Length is 4 or 5 && e.Args[0] == "--marketing")
        {
            Marketing.Render(e.Args[1], e.Args[2], e.Args[3], e.Args.Length == 5 ? e.Args[4] : null);
            Shutdown();
            return;
        }
        // The mutex is held for the whole run and released in OnExit; a second copy that fails to
        // take it shows a message and quits.
        _singleInstance = new Mutex(true, @"Local\Wheel.SingleInstance", out bool first);
        if (!first)
        {
            MessageBox.Show("Santra is already running. Look for its icon by the clock.", "Santra");
            Shutdown();
            return;
        }
        // Settings are loaded only after the single-instance check, so a second copy never reads
        // or saves them.
        _settings = AppSettings.Load();
        ApplyTheme();
        // EffectiveSoundVolume runs from 0 to 100, so 50 gives a volume of 0.5.
        Sounds.Volume = _settings.EffectiveSoundVolume / 100.0;

        _menus = new WheelMenus(() => _settings, CurrentPalette);

        // Opening the wheel must be instant, so the menus are warmed up once in the background,
        // a few seconds in, before anyone has to wait for them.
        var warmUp = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        warmUp.Tick += (_, _) =>
        {
            warmUp.Stop();
            if (_menus is not null) Bench.WarmUp(_menus);
        };
        warmUp.Start();

        // If the keyboard watcher fails, Santra keeps running with only the tray, so settings and
        // quitting still work.
        try
        {
            _watcher = new DragKeyWatcher(() => _settings, Dispatcher);
            _watcher.Triggered += OpenWheel;
            _watcher.EscapePressed += () => _wheel?.CloseSmoothly();
        }
        catch (System.Exception ex)
        {
            Log.Write($"Keyboard watcher failed to start: {ex}");
            MessageBox.Show("Santra couldn't start watching the keyboard:\n" + ex.Message, "Santra");
        }

        _tray = new TrayIcon(_settings.Paused);
        _tray.SettingsRequested += ShowSettings;
        _tray.AboutRequested += ShowAbout;
        _tray.PauseChanged += paused => { _settings.Paused = paused; _settings.Save(); _settingsWindow?.Refresh(); };
        _tray.QuitRequested += Shutdown;

        _updateTimer.Interval = TimeSpan.FromMinutes(1);
        _updateTimer.Tick += async (_, _) =>
        {
            // The first check runs a minute after startup; every later one is twelve hours apart.
            _updateTimer.Interval = TimeSpan.FromHours(12);
            // Once an update is downloaded there is nothing more to fetch, so later ticks return
            // before checking.
            if (Updates.HasUpdateReady) return;
            UpdateResult result = await Updates.CheckAndDownloadAsync();
            if (result.Status != UpdateStatus.Ready) return;
            ToastWindow toast = ToastWindow.Show(CurrentPalette(), "Update ready", $"Santra {result.Version} will be used the next time Santra starts.", false);
            toast.AddAction("Restart now", Updates.RestartToUpdate);
            toast.Complete("Update ready", $"Santra {result.Version} will be used the next time Santra starts.", null, 15);
        };
        // The update check only runs for an installed copy.
        if (Updates.IsInstalled) _updateTimer.Start();

        // The first refresh comes twenty seconds in, and after that every fifteen minutes.
        _accountTimer.Tick += async (_, _) => { _accountTimer.Interval = TimeSpan.FromMinutes(15); await Account.RefreshAsync(); };
        _accountTimer.Start();

        // The settings window opens on the very first run only; the flag is saved before it shows,
        // so a crash won't show it again.
        if (!_settings.WelcomeShown)
        {
            _settings.WelcomeShown = true;
            _settings.Save();
            ShowSettings();
        }
        else
        {
            _tray.ShowBalloon("Santra is running", $"Drag a file and tap {TriggerKeys.DisplayName(_settings.ConvertKey)} to convert it.");
        }
    }

    /// <summary>The palette for the current theme, recomputed so the system choice follows the system.</summary>
    private Palette CurrentPalette() => Palette.For(_settings.Theme);

    private void OpenWheel(WheelKind kind)
    {
        if (_menus is null)
        {
            return;
        }
        // A wheel that is already closing counts as gone, and a fresh window is opened instead of
        // switching it.
        if (_wheel is not null && !_wheel.IsClosing)
        {
            // A key pressed while a wheel is open picks the wheel to change to.
            WheelKind pressed = kind;
            // Pressing the key of the wheel already asked for goes back to Convert; any other key
            // goes to that key's wheel. RequestedKind is compared rather than Kind, so a switch
            // still in flight counts as the open one.
            kind = WheelKinds.Next(_wheel.RequestedKind, kind);
            if (DragKeyWatcher.TestMode) Log.Write($"switch: open asked={_wheel.RequestedKind} showing={_wheel.Kind} pressed={pressed} -> {kind}");
            // Nothing changes when the wheel asked for is also the one on screen, so a repeated
            // press doesn't rebuild it.
            if (kind == _wheel.RequestedKind && _wheel.Kind == kind) return;
            // The menu is built lazily, only when the change asks for it.
            WheelKind target = kind;
            _wheel.SwitchTo(target, f => (target, _menus.For(target, f)));
            return;
        }

        var window = new WheelWindow(kind, CurrentPalette(), f => _menus.Resolve(kind, f), null);
        // Only clears the field if it still points at this window, so a newer wheel opened while
        // this one closed isn't forgotten.
        window.Closed += (_, _) => { if (ReferenceEquals(_wheel, window)) _wheel = null; };
        if (DragKeyWatcher.TestMode)
        {
            // Whether the wheel was drawn as the kind it was asked for.
            window.ContentRendered += (_, _) => Log.Write($"wheel shown: asked={kind} showing={window.Kind} files=not yet");
        }
        _wheel = window;
        window.Show();
    }

    private void ShowSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings, OnSettingsChanged);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    public void ShowAbout()
    {
        if (_aboutWindow is not null)
        {
            _aboutWindow.Activate();
            return;
        }
        _aboutWindow = new AboutWindow();
        _aboutWindow.Closed += (_, _) => _aboutWindow = null;
        _aboutWindow.Show();
        _aboutWindow.Activate();
    }

    private void OnSettingsChanged()
    {
        if (_settings.Theme != _appliedTheme)
        {
            ApplyTheme();
        }
        Sounds.Volume = _settings.EffectiveSoundVolume / 100.0;
        if (_tray is not null && _tray.Paused != _settings.Paused)
        {
            _tray.Paused = _settings.Paused;
        }
    }

    private void ApplyTheme()
    {
        // The applied theme is remembered so OnSettingsChanged only reapplies it when it has
        // really changed.
        _appliedTheme = _settings.Theme;
        ThemeMode = _settings.Theme switch
        {
            ThemeChoice.Light => ThemeMode.Light,
            ThemeChoice.Dark => ThemeMode.Dark,
            _ => ThemeMode.System
        };
        GlassTheme.Apply(Resources, CurrentPalette());
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write($"Unexpected error: {e.Exception}");
        // The error is marked handled, so the app keeps running after it has been logged.
        e.Handled = true;
        // The toast is wrapped because a failure while reporting an error must not raise another
        // unhandled exception.
        try { ToastWindow.Notify(CurrentPalette(), "Something went wrong", e.Exception.Message, true); } catch (System.Exception) { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // An update that was downloaded goes in on the way out, so it's what starts up next time.
        _updateTimer.Stop();
        // InstallOnExit is called before the windows close and the mutex is released.
        Updates.InstallOnExit();
        _watcher?.Dispose();
        _tray?.Dispose();
        // The list is copied first, because closing a window removes it from Windows while the
        // loop is going over it.
        foreach (var w in Windows.OfType<Window>().ToList()) w.Close();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>The entry point, so the command line can be handed over before any of Santra starts.</summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Installing, updating and uninstalling are Velopack commands; this hands them over before
        // any of Santra starts, and is also what makes an update restart into this application.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => { try { StartupRegistration.Set(false); } catch (System.Exception) { } }).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
