using System.IO;
using System.IO.Compression;

namespace Wheel.Conversion;

/// <summary>
/// Picks where a converted file should land without ever replacing an existing
/// one — a repeat conversion of the same file gets "name (2).ext". A conversion
/// that produces several files claims a fresh numbered folder for them.
/// </summary>
public static class OutputPaths
{
    /// <summary>
    /// The stream comes back open with exclusive write access; the caller owns it and must dispose
    /// it, and until then no other conversion can claim the same path.
    /// </summary>
    public static FileStream CreateUnique(
        string input, string extension, string? outputFolder, out string path, string suffix = "")
    {
        string folder = outputFolder ?? Path.GetDirectoryName(Path.GetFullPath(input))!;
        // TrimEnd lets a folder path with a trailing backslash still yield its own name rather
        // than an empty one.
        string baseName = Path.GetFileNameWithoutExtension(input.TrimEnd('\\')) + suffix;

        // A folder that refuses writes falls back to the user's Downloads.
        try
        {
            return CreateIn(folder, baseName, extension, out path);
        }
        catch (UnauthorizedAccessException)
        {
            // Only an access refusal falls back; any other failure propagates to the caller.
            return CreateIn(DownloadsFolder, baseName, extension, out path);
        }
    }

    /// <summary>
    /// Reserves a name without keeping a writable file open — for a worker
    /// that writes the path itself later.
    /// </summary>
    public static string ReserveUnique(
        string input, string extension, string? outputFolder, string suffix = "")
    {
        // Opening and at once closing the stream leaves an empty file on disk, which keeps the
        // name claimed for the later writer.
        using var guard = CreateUnique(input, extension, outputFolder, out string path, suffix);
        return path;
    }

    /// <summary>Claims a fresh folder for several outputs and returns its path.</summary>
    public static string CreateUniqueFolder(
        string input, string suffix, string? outputFolder)
    {
        string parent = outputFolder ?? Path.GetDirectoryName(Path.GetFullPath(input))!;
        string name = Path.GetFileNameWithoutExtension(input) + suffix;
        // Same fallback as CreateUnique.
        try { return CreateFolderIn(parent, name); }
        catch (UnauthorizedAccessException) { return CreateFolderIn(DownloadsFolder, name); }
    }

    /// <summary>
    /// Unlike files, a name is rejected if either a file or a folder holds it, so the folder never
    /// merges into existing content.
    /// </summary>
    private static string CreateFolderIn(string parent, string name)
    {
        int n = 1;
        // Creating a folder isn't exclusive as CreateNew is for files, so claims take turns:
        // two conversions running at once never get the same folder.
        lock (FolderClaim)
        {
            while (true)
            {
                // The first attempt uses the bare name; later ones give "name (2)", "name (3)" and so
                // on, with no "(1)".
                string path = Path.Combine(parent, n == 1 ? name : $"{name} ({n})");
                if (!Directory.Exists(path) && !File.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    return path;
                }
                n++;
            }
        }
    }

    private static readonly object FolderClaim = new();

    /// <summary>
    /// The Downloads folder under the user's profile — the last resort when the
    /// chosen folder refuses writes, so a conversion still lands somewhere
    /// discoverable.
    /// </summary>
    public static string DownloadsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private static FileStream CreateIn(string folder, string name, string extension, out string path)
    {
        // Creates the target folder when absent, so a chosen output folder need not exist
        // beforehand.
        Directory.CreateDirectory(folder);
        int n = 1;
        while (true)
        {
            path = Path.Combine(folder, n == 1 ? $"{name}.{extension}" : $"{name} ({n}).{extension}");
            if (!Directory.Exists(path)) // a directory squatting this name must not defeat creation
            {
                try
                {
                    // CreateNew is exclusive, so a name picked here cannot be
                    // taken between the existence check above and this write —
                    // two conversions launched the same second get distinct
                    // names instead of one silently overwriting the other.
                    return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Taken a moment ago — find the next free one.
                }
            }
            // The loop has no upper bound; it ends only on a successful create or an exception
            // other than a name collision.
            n++;
        }
    }
}
