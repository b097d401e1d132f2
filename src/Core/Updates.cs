using Velopack;
using Velopack.Sources;

namespace Wheel.Core;

/// <summary>What the user-driven update check found.</summary>
public sealed record UpdateResult(UpdateStatus Status, string? Version = null, string? Error = null);

/// <summary>
/// Quick, friendly updates over Velopack. A check runs on demand from the tray
/// menu; when something new is waiting, the next restart installs it
/// (<see cref="InstallOnExit"/>), and only "Restart to update" installs right
/// away. The release feed is plain static files on the website, so there's no
/// GitHub API limit to run into.
/// </summary>
public static class Updates
{
    public const string ReleasesUrl = "https://downloads.braremex.example";

    /// <summary>
    /// Set only after a download finishes, and never reset here, so a restart or exit always
    /// applies the last completed download.
    /// </summary>
    static UpdateInfo? _ready;

    /// <summary>
    /// A new manager per call; nothing is cached between checks.
    /// </summary>
    static UpdateManager Manager() => new(new SimpleWebSource(ReleasesUrl), null, null);

    /// <summary>Velopack sits next to the .exe in a real install; false when running from source or a zip.</summary>
    public static bool IsInstalled { get { try { return Manager().IsInstalled; } catch (Exception) { return false; } } }

    public static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    /// <summary>True once an update has downloaded and is waiting for a restart.</summary>
    public static bool HasUpdateReady => _ready is not null;

    /// <summary>Check for a newer release and, if there is one, download it ready to install.</summary>
    public static async Task<UpdateResult> CheckAndDownloadAsync()
    {
        try
        {
            var mgr = Manager();
            // Checked first, so a copy run from source or a zip reports NotInstalled instead of
            // reaching the feed.
            if (!mgr.IsInstalled) return new(UpdateStatus.NotInstalled);
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return new(UpdateStatus.UpToDate);
            await mgr.DownloadUpdatesAsync(info);
            _ready = info;
            // Marked ready only after the download completes, so a failed download leaves the
            // earlier state as it was.
            return new(UpdateStatus.Ready, info.TargetFullRelease.Version.ToString());
        }
        catch (Exception ex)
        {
            // The real message goes only to the log; the user always sees the same connection
            // hint, whatever the cause.
            Log.Write("Update check failed: " + ex.Message);
            return new(UpdateStatus.Failed,
                Error: "Couldn't reach the update server. Check your internet connection and try again later.");
        }
    }

    /// <summary>Install the downloaded update now and restart onto it.</summary>
    public static void RestartToUpdate()
    {
        // Does nothing if no update has downloaded.
        if (_ready is not null) Manager().ApplyUpdatesAndRestart(_ready);
    }

    /// <summary>If an update is waiting, install it silently the next time Wheel quits.</summary>
    public static void InstallOnExit()
    {
        // Failures are logged, not thrown, so quitting is never blocked by update scheduling.
        try { if (_ready is not null) Manager().WaitExitThenApplyUpdates(_ready, true, false); }
        catch (Exception ex) { Log.Write("Couldn't schedule the update: " + ex.Message); }
    }
}
