using System.Collections.Specialized;
using System.IO;
using System.Windows;
using Wheel.Core;
using Wheel.Interop;
using Wheel.UI;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace Wheel.Actions;

/// <summary>One-shot file operations triggered from the pill and the shelf.</summary>
public static class FileActions
{
    /// <summary>
    /// Puts real file references on the clipboard, so a paste into another app
    /// or Explorer attaches/copies the files rather than their text.  Retried
    /// briefly: the clipboard is a shared resource and can be transiently held
    /// open by another app.
    /// </summary>
    public static async Task CopyToClipboard(IReadOnlyList<string> paths)
    {
        // Empty paths puts an empty drop list on the clipboard.
        var set = new StringCollection();
        set.AddRange(paths.ToArray());
        await WithClipboardRetry(() => Clipboard.SetFileDropList(set));
    }

    public static Task CopyPaths(IReadOnlyList<string> paths) =>
        WithClipboardRetry(() => Clipboard.SetText(string.Join(Environment.NewLine, paths)));

    /// <summary>
    /// Prompts for a destination folder, then moves the files there, returning
    /// that destination — so a worker can let its progress pill follow the
    /// files to their new home instead of vanishing.
    /// </summary>
    public static async Task<string?> MoveTo(IReadOnlyList<string> paths)
    {
        // paths must hold at least one entry; the dialog starts in the first file's folder.
        string? destination = PickFolder(
            "Move to", Path.GetDirectoryName(paths[0].TrimEnd('\\')));
        if (destination == null)
            return null;

        await Sta.Run(() =>
        {
            foreach (string source in paths)
            {
                var target = Path.Combine(destination, Path.GetFileName(source.TrimEnd('\\')));
                // Moving an item onto its own path is skipped; comparison ignores case, as Windows
                // paths do.
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Directory.Exists(source))
                    FileSystem.MoveDirectory(source, target, UIOption.AllDialogs, UICancelOption.DoNothing);
                else
                    FileSystem.MoveFile(source, target, UIOption.AllDialogs, UICancelOption.DoNothing);
            }
        });
        return destination;
    }

    public static void OpenTerminal(string path)
    {
        // A file path opens the terminal in its containing folder.
        string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        // Windows Terminal's execution alias (wt.exe) accepts -d for the
        // starting folder.  Fall back to PowerShell — always present on
        // Windows 10/11 — running in that folder.
        string wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "wt.exe");
        // UseShellExecute is false so ArgumentList passes the folder as one quoted argument,
        // spaces included.
        if (File.Exists(wt))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(wt)
            { ArgumentList = { "-d", dir }, UseShellExecute = false });
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
            { WorkingDirectory = dir, UseShellExecute = true });
    }

    // A throwaway top-level window owns the folder dialog, so the dialog
    // opens on the cursor's monitor and in front of other windows.
    private static string? PickFolder(string title, string? startIn)
    {
        var owner = HelperWindow.Create();
        try
        {
            // OpenFolderDialog is the modern common folder dialog, which also
            // browses UNC paths.
            var dialog = new OpenFolderDialog { Title = title, InitialDirectory = startIn ?? "" };
            // ShowDialog returns null or false on cancel, both reported as null.
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        }
        finally { owner.Close(); }
    }

    // Up to six attempts, 80 ms apart.  Awaited, not blocked on, so the
    // calling (UI) thread stays responsive between attempts.
    private static async Task WithClipboardRetry(Action action)
    {
        // The sixth failure is not caught, so its exception reaches the caller.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (Exception) when (attempt < 6) { await Task.Delay(80); }
        }
    }
}

/// <summary>
/// A tiny transparent, top-most window placed at the cursor that exists only to
/// own a modal dialog, so the dialog opens on the monitor the user is working on.
/// </summary>
internal static class HelperWindow
{
    public static Window Create()
    {
        var cursor = Native.CursorPosition();
        // Cursor coordinates are physical pixels; dividing by the monitor scale gives WPF
        // device-independent units.
        double s = Native.ScaleAt(cursor);
        var owner = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            Width = 1, Height = 1,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        owner.Left = cursor.X / s;
        owner.Top = cursor.Y / s;
        owner.Show();
        // Shown first because a window handle exists only after Show.
        Native.ForceForeground(new System.Windows.Interop.WindowInteropHelper(owner).Handle); // a dialog owned by a background window opens behind everything
        return owner;
    }
}
