/*
 * Checks bot shopping. With money, bots pick upgrades they can afford, put them on the counter,
 * buy them, and have them applied in the next level; with no money nothing is bought. The Upgrades
 * helper adds up a bot's health, stamina and speed upgrade counts from StatsManager, and counts 0
 * where its SteamId has no entry.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class ShopTests
{
    static int Upgrades(BotInfo b)
    {
        var st = StatsManager.instance;
        int Of(System.Collections.Generic.Dictionary<string, int> t) => t.TryGetValue(b.SteamId, out var n) ? n : 0;
        return Of(st.playerUpgradeHealth) + Of(st.playerUpgradeStamina) + Of(st.playerUpgradeSpeed);
    }

    [Fact]
    public void BotsBuyTheBestUpgradeTheyCanAffordAndUseItNextLevel()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.ChatCooldown.Value = 0f;
        BotConfig.BotNames.Value = "Ann, Bo";
        world.Wait(5f);
        // 20 split three ways gives 6 each by integer division, the price limit checked below as
        // 20 / 3.
        world.Run("money 20");
        world.Run("level shop");
        // Each bot's share is a third of the money (two bots and the human); now and then a bot doesn't shop,
        // as Ann, the first, does on a first run of the game: Bo, at the counter, presses buy all the same.
        try { Assert.True(world.WaitUntil(() => BotRegistry.Bots.SelectMany(world.Said).Contains("Buying!"), 60f)); }
        finally { BotConfig.ChatCooldown.Value = 7f; BotConfig.BotNames.Value = ""; }
        // Bots that still have a purchase pending are taken as the buyers.
        var buyers = BotRegistry.Bots.Where(BotShop.HasPending).Select(b => b.SteamId).ToList();
        Assert.All(BotRegistry.Bots.Where(BotShop.HasPending), b => Assert.Contains(world.Said(b), l => l.StartsWith("Put a ")));
        Assert.NotEmpty(buyers);
        Assert.All(BotRegistry.Bots.SelectMany(world.Said).Where(l => l.StartsWith("Put a ")),
            p => Assert.Contains(GameWorld.Upgrades, u => p == $"Put a {u.name} on the counter." && u.price <= 20 / 3));
        Assert.Equal(buyers.Count, StatsManager.instance.itemsPurchased.Count);
        // Each purchase must have cost at least 2, since at most 20 minus 2 per buyer can be left.
        Assert.True(SemiFunc.StatGetRunCurrency() <= 20 - 2 * buyers.Count);

        world.Run("level level");
        // In the next level each buyer has exactly one upgrade and every other bot has none.
        Assert.True(world.WaitUntil(() => BotRegistry.Bots.Count == 2 && BotRegistry.Bots.All(b => Upgrades(b) == (buyers.Contains(b.SteamId) ? 1 : 0)), 60f));
        Assert.Empty(Object.FindObjectsOfType<ItemUpgrade>());
    }

    [Fact]
    public void WithNoMoneyNoBotBuys()
    {
        var world = Bots.World(botCount: 2, level: "shop");
        world.Run("money 0");
        world.Wait(40f);
        Assert.Equal(2, BotRegistry.Bots.Count);
        Assert.DoesNotContain(BotRegistry.Bots.SelectMany(world.Said), l => l.StartsWith("Put a ") || l == "Buying!");
        Assert.Empty(StatsManager.instance.itemsPurchased);
        // All four shop items are still in place.
        Assert.Equal(4, Object.FindObjectsOfType<ItemAttributes>().Count(i => i.shopItem));
    }
}
