using System.Runtime.CompilerServices;

namespace Wheel.Tests;

/// <summary>
/// Points the user's profile folders at a fresh temporary folder before any test runs, so the
/// settings and counts the tests write never reach the real ones.
/// </summary>
static class TestProfile
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "wheel-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        // A real profile has its configuration folder already; .NET reports none without it.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }

    /// <summary>A new empty folder for one test's files.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
