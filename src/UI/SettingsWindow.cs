/*
 * Shows the current AppSettings in a settings window and writes each user change back through
 * Save, which persists the settings and then calls the owner's callback. Save and the volume
 * handler do nothing while _loading is true, which lasts until the constructor has filled and
 * wired every control. Volume plays at once but is stored only after a 350 ms pause, and Closed
 * flushes a pending store. The account panel is redrawn by ShowAccount on the UI thread whenever
 * Account reports a change. LogoImage draws the round logo into a frozen bitmap.
 */
using Microsoft.Win32;
using Wheel.Core;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Wheel.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared settings object, changed in place and saved by this window; the owner sees the same
    /// instance.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Called after every saved change so the owner can apply it.
    /// </summary>
    private readonly Action _changed;
    private bool _loading = true;

    /// <summary>
    /// Debounce for the volume: each slider move restarts it, so the settings file is written once
    /// movement has stopped for 350 ms.
    /// </summary>
    private readonly DispatcherTimer _saveVolume = new()
        { Interval = TimeSpan.FromMilliseconds(350) };

    public SettingsWindow(AppSettings settings, Action changed)
    {
        InitializeComponent();
        _settings = settings;
        _changed = changed;

        Logo.Source = LogoImage.Create(80);
        VersionText.Text = $"Version {System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3)} · prototype build";
        // never taller than the screen
        MaxHeight = SystemParameters.WorkArea.Height * 0.94;

        // three triggers, each with its own key
        foreach (var box in new[] { ConvertKeyBox, ToolsKeyBox, ActionsKeyBox })
        {
            // Each box gets its own list of KeyChoice wrappers, and DisplayMemberPath shows their
            // Name.
            box.ItemsSource = TriggerKeys.All.Select(k => new KeyChoice(k)).ToList();
            box.DisplayMemberPath = nameof(KeyChoice.Name);
        }
        // IndexOf gives -1 for a stored key not in TriggerKeys.All, leaving the box unselected;
        // OnKeysChanged then keeps the stored key.
        ConvertKeyBox.SelectedIndex = Array.IndexOf(TriggerKeys.All, settings.ConvertKey);
        ToolsKeyBox.SelectedIndex = Array.IndexOf(TriggerKeys.All, settings.ToolsKey);
        ActionsKeyBox.SelectedIndex = Array.IndexOf(TriggerKeys.All, settings.ActionsKey);

        ThemeBox.ItemsSource = new[] { "Same as Windows", "Light", "Dark" };
        ThemeBox.SelectedIndex = (int)settings.Theme;

        NextToOriginal.IsChecked = settings.Output == OutputLocation.NextToOriginal;
        InFolder.IsChecked = settings.Output == OutputLocation.Folder;
        FolderBox.Text = settings.OutputFolder ?? "";
        // Start-with-Windows is read from StartupRegistration, not from the settings.
        StartWithWindows.IsChecked = StartupRegistration.IsEnabled;
        PauseBox.IsChecked = settings.Paused;

        VolumeSlider.Value = settings.EffectiveSoundVolume;
        ShowVolume();

        UpdateHowTo();

        ConvertKeyBox.SelectionChanged += OnKeysChanged;
        ToolsKeyBox.SelectionChanged += OnKeysChanged;
        ActionsKeyBox.SelectionChanged += OnKeysChanged;

        ThemeBox.SelectionChanged += (_, _) => Save(() => _settings.Theme = (ThemeChoice)ThemeBox.SelectedIndex);

        NextToOriginal.Checked += (_, _) => Save(() => _settings.Output = OutputLocation.NextToOriginal);
        InFolder.Checked += (_, _) =>
        {
            // Choosing a folder with none stored opens the browser first; if that is cancelled the
            // folder is still empty, so the choice falls back to NextToOriginal, whose own handler
            // saves it.
            if (string.IsNullOrEmpty(_settings.OutputFolder)) OnBrowse(this, new());
            if (string.IsNullOrEmpty(_settings.OutputFolder)) NextToOriginal.IsChecked = true;
            else Save(() => _settings.Output = OutputLocation.Folder);
        };

        // Goes straight to StartupRegistration, bypassing Save, so neither the settings file nor
        // the changed callback is involved.
        StartWithWindows.Click += (_, _) => StartupRegistration.Set(StartWithWindows.IsChecked == true);
        PauseBox.Click += (_, _) => Save(() => _settings.Paused = PauseBox.IsChecked == true);
        VolumeSlider.ValueChanged += (_, _) =>
        {
            ShowVolume();
            if (_loading) return;
            // Slider runs 0 to 100, the player 0 to 1: 42.6 rounds to 43 and plays at 0.43.
            Sounds.Volume = Math.Round(VolumeSlider.Value) / 100;
            // Stop then Start restarts the full interval rather than letting an earlier one
            // finish.
            _saveVolume.Stop();
            _saveVolume.Start();
        };
        _saveVolume.Tick += (_, _) =>
        {
            // Stopped first so one pause stores the value once, not every 350 ms.
            _saveVolume.Stop();
            _settings.SoundVolume = (int)Math.Round(VolumeSlider.Value);
            _settings.PlaySounds = true;       // a user turning this up wants to hear it
            _settings.Save();
        };
        Closed += (_, _) =>
        {
            // An enabled timer means a store is still pending; doing it here keeps the last move
            // when the window closes inside the 350 ms.
            if (_saveVolume.IsEnabled)
            {
                _saveVolume.Stop();
                _settings.SoundVolume = (int)Math.Round(VolumeSlider.Value);
                _settings.PlaySounds = true;
                _settings.Save();
            }
        };
        // a preview only on release, not on every tick while dragging
        VolumeSlider.PreviewMouseLeftButtonUp += (_, _) => Sounds.Clink(2);
        // Keyboard changes get the same preview, on key release.
        VolumeSlider.KeyUp += (_, _) => Sounds.Clink(2);
        _loading = false;

        // Pro status, right where you go to manage the thing
        ShowAccount();
        Wheel.Core.Account.Changed += OnAccountChanged;
        // Account.Changed is static, so without this the closed window would stay subscribed and
        // keep being redrawn.
        Closed += (_, _) => Wheel.Core.Account.Changed -= OnAccountChanged;
        // Not awaited; the panel shows the values already known until a refresh changes them.
        Wheel.Core.Account.RefreshAsync();
        // coming back from the browser is when someone has just paid
        Activated += (_, _) => Wheel.Core.Account.RefreshAsync();
    }

    /// <summary>
    /// BeginInvoke runs ShowAccount on this window's dispatcher, whichever thread raised Changed.
    /// </summary>
    private void OnAccountChanged()
        => Dispatcher.BeginInvoke(new Action(ShowAccount));

    /// <summary>
    /// With FreeLeft 0 the detail reads "None of 25 free files left…", with 7 it reads "7 of 25…";
    /// the buttons follow the Pro and signed-in flags.
    /// </summary>
    private void ShowAccount()
    {
        var pro = Wheel.Core.Account.IsPro;
        var signed = Wheel.Core.Account.SignedIn;
        PlanText.Text = pro ? "Braremex Pro" : "Free";
        PlanDetail.Text = pro
            ? "Signed in as " + Wheel.Core.Account.Email + ". Unlimited files on up to 3 PCs."
            : (Wheel.Core.Account.FreeLeft == 0 ? "None of " : $"{Wheel.Core.Account.FreeLeft} of ")
                + "25 free files left. File actions are always free."
                + (signed ? " Signed in as " + Wheel.Core.Account.Email + "."
                          : " Bought Pro? Sign in with the same account.");
        GetProButton.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        SignInButton.Visibility = signed ? Visibility.Collapsed : Visibility.Visible;
        ManageButton.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnGetPro(object sender, RoutedEventArgs e) => Wheel.Core.Account.OpenPricing();

    private void OnManage(object sender, RoutedEventArgs e) => Wheel.Core.Account.OpenAccountPage();

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // Disabled while waiting so a second click can't start another sign-in.
        SignInButton.IsEnabled = false;
        PlanDetail.Text = "Finish signing in in your browser…";
        var error = await Wheel.Core.Account.SignInAsync();
        SignInButton.IsEnabled = true;
        // ShowAccount replaces the waiting text; an error then replaces the detail, and Activate
        // brings the window back from the browser.
        ShowAccount();
        if (error != null) PlanDetail.Text = error;
        Activate();
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        await Wheel.Core.Account.SignOutAsync();
        SignOutButton.IsEnabled = true;
    }

    /// <summary>
    /// Below 0.5 shows Off, otherwise the rounded percent, so 42.6 shows 43%.
    /// </summary>
    private void ShowVolume() => VolumeText.Text = VolumeSlider.Value < 0.5
        ? "Off"
        : $"{Math.Round(VolumeSlider.Value)}%";

    /// <summary>
    /// Lets the owner resync the pause box after pausing changed elsewhere; setting IsChecked
    /// doesn't raise Click, so nothing is saved.
    /// </summary>
    public void Refresh() => PauseBox.IsChecked = _settings.Paused;

    private sealed record KeyChoice(TriggerKey Key)
    {
        public string Name => TriggerKeys.DisplayName(Key);
    }

    private void OnKeysChanged(object sender, SelectionChangedEventArgs e)
    {
        // The boxes were filled with KeyChoice items; a box left without a selection (a stored
        // key that isn't in the list) keeps its stored key.
        var convert = (ConvertKeyBox.SelectedItem as KeyChoice)?.Key ?? _settings.ConvertKey;
        var tools = (ToolsKeyBox.SelectedItem as KeyChoice)?.Key ?? _settings.ToolsKey;
        var actions = (ActionsKeyBox.SelectedItem as KeyChoice)?.Key ?? _settings.ActionsKey;

        // Any two equal keys show the error and save nothing, leaving the stored keys as they
        // were.
        var duplicate = convert == actions || convert == tools || tools == actions;
        KeyError.Visibility = duplicate ? Visibility.Visible : Visibility.Collapsed;
        if (duplicate) return;

        Save(() =>
        {
            _settings.ConvertKey = convert;
            _settings.ToolsKey = tools;
            _settings.ActionsKey = actions;
        });
        // Reads the saved keys back, so the how-to text only changes once a set without clashes is
        // stored.
        UpdateHowTo();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Save converted files in",
            InitialDirectory = _settings.OutputFolder ?? "",
        };
        // Cancelling leaves the folder, the text box and the output choice untouched.
        if (dialog.ShowDialog(this) != true) return;
        FolderBox.Text = dialog.FolderName;
        Save(() =>
        {
            _settings.OutputFolder = dialog.FolderName;
            _settings.Output = OutputLocation.Folder;
        });
        // If InFolder wasn't checked this raises its Checked handler, which finds the folder set
        // and saves Folder again.
        InFolder.IsChecked = true;
    }

    private void OnDone(object sender, RoutedEventArgs e) => Close();
    private void OnAbout(object sender, RoutedEventArgs e)
        => (Application.Current as App)?.ShowAbout();

    private void UpdateHowTo()
    {
        // Built from the stored settings, not the boxes, so a clashing choice never shows here.
        ConvertKeyRun.Text = TriggerKeys.DisplayName(_settings.ConvertKey);
        ToolsKeyRun.Text = TriggerKeys.DisplayName(_settings.ToolsKey);
        ActionsKeyRun.Text = TriggerKeys.DisplayName(_settings.ActionsKey);
    }

    // nothing changes from here while the window is simply being opened on the state it has
    private void Save(Action change)
    {
        // Changes raised while the window is still being filled are dropped, neither applied nor
        // saved.
        if (_loading) return;
        change();
        // Persisted before the callback runs, so the owner acts on settings already on disk.
        _settings.Save();
        _changed();
    }
}

public static class LogoImage
{
    // the logo, drawn the same at any size
    public static BitmapSource Create(int size)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // c is the centre; a radius of c - 1 keeps the circle one pixel inside the bitmap
            // edge.
            var c = size / 2.0;
            var circle = new LinearGradientBrush(
                Color.FromRgb(0x5A, 0xB4, 0xFF), Color.FromRgb(0x1E, 0x6F, 0xF0), 45);
            dc.DrawEllipse(circle, null, new Point(c, c), c - 1, c - 1);

            // Stroke width is a tenth of the size, so the arcs scale with the logo.
            var pen = new Pen(Brushes.White, size * 0.100)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            // six short arcs around the middle
            var r = size * 0.28;
            for (var i = 0; i < 6; i++)
            {
                // In degrees, arc i runs from i·60 − 73 to 26 degrees later, with y pointing down
                // so −90 is the top: arc 0 spans −73 to −47, leaving 34-degree gaps between arcs.
                var start = (i * 60 - 90 + 17) * Math.PI / 180;
                var end = start + 26 * Math.PI / 180;
                var figure = new System.Windows.Media.PathGeometry(new[]
                {
                    new System.Windows.Media.PathFigure(
                        new Point(c + r * Math.Cos(start), c + r * Math.Sin(start)),
                        new[]
                        {
                            new System.Windows.Media.ArcSegment(
                                new Point(c + r * Math.Cos(end), c + r * Math.Sin(end)),
                                new Size(r, r), 0, false,
                                System.Windows.Media.SweepDirection.Clockwise, true),
                        }, false),
                });
                dc.DrawGeometry(null, pen, figure);
            }
        }
        // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly size by
        // size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen, the bitmap is read-only and can be used from any thread.
        bitmap.Freeze();
        return bitmap;
    }
}
