using AccountService;
using Wheel.Core;

namespace Wheel.Tests;

/// <summary>The free allowance, counted in the temporary profile that TestProfile sets up.</summary>
public class AccountTests
{
    static string CountFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Braremex", "free-files-used");

    // Every test starts as a first run, with no count kept yet.
    public AccountTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CountFile)!);
        File.Delete(CountFile);
    }

    [Fact]
    public void TwentyFiveFilesAreFreeAndTheNextIsRefused()
    {
        for (int i = 0; i < 25; i++) Assert.True(Account.TryUse(1));
        Assert.Equal(0, Account.FreeLeft);
        Assert.False(Account.TryUse(1));
    }

    [Fact]
    public void ABatchLargerThanWhatIsLeftIsRefusedWholeAndChargesNothing()
    {
        Assert.True(Account.TryUse(20));
        Assert.False(Account.TryUse(6));
        Assert.Equal(5, Account.FreeLeft);
        Assert.True(Account.TryUse(5));
    }

    [Fact]
    public async Task AProAccountIsNeverCharged()
    {
        AccountClient.SignInForTests("pro@example.com", Plan.Pro);
        try
        {
            Assert.True(Account.TryUse(100));
            Assert.Equal(25, Account.FreeLeft);
        }
        finally { await Account.SignOutAsync(); }
        Assert.False(Account.IsPro);
    }

    [Fact]
    public void AnEditedCountGivesNoMoreThanTheAllowance()
    {
        File.WriteAllText(CountFile, "-1000");
        Assert.Equal(25, Account.FreeLeft);
        Assert.False(Account.TryUse(26));

        // A count past the largest number must not wrap round to a free batch.
        File.WriteAllText(CountFile, int.MaxValue.ToString());
        Assert.False(Account.TryUse(1));
    }
}
