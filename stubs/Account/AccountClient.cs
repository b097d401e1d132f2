// Stand-in for the account and licence service, which isn't part of this build. It signs nobody in,
// and the plan it reports for any account is Free.
namespace AccountService;

/// <summary>What an account has bought.</summary>
public enum Plan { Free, Pro }

/// <summary>This PC's session with the account service: who is signed in, and their plan.</summary>
public static class AccountClient
{
    /// <summary>The signed-in account's email, or null while signed out.</summary>
    public static string? Email { get; private set; }

    /// <summary>The signed-in account's plan as last reported; Free while signed out.</summary>
    public static Plan Plan { get; private set; }

    /// <summary>Signs in through the browser: an error text, or null once signed in. The stand-in signs nobody in.</summary>
    public static Task<string?> SignInAsync() =>
        Task.FromResult<string?>("Signing in isn't available in this build: it has no account service.");

    public static Task SignOutAsync()
    {
        Email = null;
        Plan = Plan.Free;
        return Task.CompletedTask;
    }

    /// <summary>Asks again for the signed-in account's plan, which is Free for every account; true when it changed.</summary>
    public static Task<bool> RefreshAsync()
    {
        var was = Plan;
        if (Email is not null) Plan = Plan.Free;
        return Task.FromResult(Plan != was);
    }

    /// <summary>For tests only: signs an account in with the plan given. Nothing in the program calls it.</summary>
    internal static void SignInForTests(string email, Plan plan) => (Email, Plan) = (email, plan);
}
