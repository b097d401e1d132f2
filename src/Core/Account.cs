using System.Diagnostics;
using AccountService;

namespace Wheel.Core;

/// <summary>The free allowance of files, and the account that lifts it.</summary>
public static class Account
{
    /// <summary>How many files are free on this PC before Pro.</summary>
    const int Allowance = 25;

    const string Site = "https://braremex.example";

    /// <summary>How many of the free files are used, kept beside the settings so it lasts across runs.</summary>
    static string CountFile => Path.Combine(AppSettings.Folder, "free-files-used");

    public static event Action? Changed;

    public static bool SignedIn => AccountClient.Email is not null;
    public static bool IsPro => AccountClient.Plan == Plan.Pro;
    public static string? Email => AccountClient.Email;
    public static int FreeLeft => Allowance - Used();

    /// <summary>Charges a whole batch against the free files, or refuses it whole; Pro is never charged.</summary>
    public static bool TryUse(int files)
    {
        if (IsPro) return true;
        int used = Used();
        if (files > Allowance - used) return false;
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(CountFile, (used + files).ToString());
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The files used so far, held to 0 to 25 so no edit of the count gives more than the 25 free
    /// files. No count yet is a first run; a count that isn't a number gives no more than that.
    /// </summary>
    static int Used()
    {
        if (!File.Exists(CountFile)) return 0;
        return int.TryParse(File.ReadAllText(CountFile), out int used) ? Math.Clamp(used, 0, Allowance) : 0;
    }

    public static void OpenPricing() => Open(Site + "/pricing");
    public static void OpenAccountPage() => Open(Site + "/account");

    static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>An error text for the Plan box, or null once signed in.</summary>
    public static async Task<string?> SignInAsync()
    {
        var error = await AccountClient.SignInAsync();
        if (error is null) Changed?.Invoke();
        return error;
    }

    public static async Task SignOutAsync()
    {
        await AccountClient.SignOutAsync();
        Changed?.Invoke();
    }

    /// <summary>Asks the account service for the plan again; Changed fires only when it moved.</summary>
    public static async Task RefreshAsync()
    {
        if (await AccountClient.RefreshAsync()) Changed?.Invoke();
    }
}
