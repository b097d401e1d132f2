/*
 * Fills the about window with the logo, version line, credits list and current update state, and
 * wires its buttons. The update text comes from Updates: ShowUpdateState gives the state at open
 * time, and OnCheck replaces it with the result of a check and download. Other handlers open the
 * notices file or web links through the shell, restart to apply an update, or close the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Wheel.Core;

namespace Wheel.UI;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // Keeps the window within the screen's work area, for example a 1040 px work area gives a
        // 977.6 px limit.
        MaxHeight = SystemParameters.WorkArea.Height * 0.94;
        Logo.Source = LogoImage.Create(112);
        VersionText.Text = "Version " + Updates.CurrentVersion + " · Drag a file, tap a key.";
        Credits.ItemsSource = AllCredits;
        ShowUpdateState();
    }

    private void ShowUpdateState()
    {
        // The not-installed case is tested first, so a ready update is never offered without an
        // installer.
        if (!Updates.IsInstalled)
        {
            UpdateText.Text = "Automatic updates work once Braremex is installed with its installer.";
            CheckButton.IsEnabled = false;
            return;
        }
        // The check button stays enabled here, so the user can still check for a newer version.
        if (Updates.HasUpdateReady)
        {
            UpdateText.Text = "A new version has been downloaded and is ready to install.";
            RestartButton.Visibility = Visibility.Visible;
            return;
        }
        UpdateText.Text = "Braremex checks for updates automatically and installs them the next time it starts.";
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        // Disabled while the await runs, so repeated clicks cannot start overlapping checks.
        CheckButton.IsEnabled = false;
        UpdateText.Text = "Checking for updates…";
        var result = await Updates.CheckAndDownloadAsync();
        // Any status not handled here, NotInstalled included, shows the not-installed text.
        UpdateText.Text = result.Status switch
        {
            UpdateStatus.UpToDate => "You have the latest version (" + Updates.CurrentVersion + ").",
            UpdateStatus.Ready => "Version " + result.Version + " is ready. Restart Braremex to start using it.",
            UpdateStatus.Failed => result.Error,
            _ => "Automatic updates work once Braremex is installed with its installer."
        };
        // Collapsed on every other result, which also hides a button that ShowUpdateState made
        // visible.
        RestartButton.Visibility = result.Status == UpdateStatus.Ready
            ? Visibility.Visible : Visibility.Collapsed;
        // Only NotInstalled keeps the button off; after an up-to-date, ready or failed result the
        // user can check again.
        CheckButton.IsEnabled = result.Status != UpdateStatus.NotInstalled;
    }

    private void OnRestart(object sender, RoutedEventArgs e) => Updates.RestartToUpdate();

    private void OnNotices(object sender, RoutedEventArgs e)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        // If the file is missing, the click does nothing.
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void OnFFmpegSource(object sender, RoutedEventArgs e) => Open("https://ffmpeg.org/download.html");

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink does not also try to navigate by itself.
        e.Handled = true;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Bound to the Credits list in the constructor, and each entry carries a name, purpose,
    /// licence and link.
    /// </summary>
    public static Credit[] AllCredits { get; } =
    {
        new("FFmpeg", "Video and audio conversion", "LGPL 3.0", "https://ffmpeg.org/legal.html"),
        new("Syncfusion file-format libraries", "Word, Excel, PowerPoint and PDF conversion", "Community License", "https://www.syncfusion.com/products/communitylicense"),
        new("SkiaSharp", "Image encoding, WebP, glass effects", "MIT", "https://github.com/mono/SkiaSharp"),
        new("PDFsharp", "Merging PDFs", "MIT", "https://www.pdfsharp.com"),
        new("Velopack", "Installer and automatic updates", "MIT", "https://velopack.io"),
        new(".NET and WPF", "The app platform", "MIT", "https://dotnet.microsoft.com")
    };

    public sealed record Credit(string Name, string Purpose, string Licence, string Url);
}
