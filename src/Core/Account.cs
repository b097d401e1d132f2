namespace Wheel.Core;

/// <summary>The free allowance of files, and the account that lifts it.</summary>
public static class Account
{
    public static event Action? Changed;

    public static bool SignedIn => throw new NotImplementedException("issue 7");
    public static bool IsPro => throw new NotImplementedException("issue 7");
    public static string? Email => throw new NotImplementedException("issue 7");
    public static int FreeLeft => throw new NotImplementedException("issue 7");

    public static bool TryUse(int files) => throw new NotImplementedException("issue 7");
    public static void OpenPricing() => throw new NotImplementedException("issue 7");
    public static void OpenAccountPage() => throw new NotImplementedException("issue 7");
    public static Task<string?> SignInAsync() => throw new NotImplementedException("issue 7");
    public static Task SignOutAsync() => throw new NotImplementedException("issue 7");
    public static Task RefreshAsync() => throw new NotImplementedException("issue 7");
}
