using Xunit;

namespace RepoBots.Tests;

public class CompatTests
{
    [Fact]
    public void EveryGameMemberTheModUsesResolvesAgainstTheGame()
    {
        Plugin.Log = new BepInEx.Logging.ManualLogSource("test");
        Assert.True(Compat.Check(), string.Join("\n", Compat.Problems));
        Assert.Empty(Compat.Problems);
        Assert.True(Compat.MembersChecked > 100);
    }
}
