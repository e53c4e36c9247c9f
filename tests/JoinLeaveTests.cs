/*
 * Covers how bots enter and leave a hosted level: the delayed roster fill, the refusal in
 * singleplayer, the F6 spawn key with its limit of six, the F7 removal key, and the F5 overlay
 * with its timed toasts. A bot is checked in the game's own lists as well as in BotRegistry, and
 * removal is verified in each of those places. Names set for a test are cleared again in finally.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class JoinLeaveTests
{
    [Fact]
    public void HostLevelFillsTheRosterAfterTheDelay()
    {
        var world = Bots.World(botCount: 2);
        // Names are given as a comma-separated list, and the bots are expected to take them in
        // that order.
        BotConfig.BotNames.Value = "Ada, Bob";
        try
        {
            // There is no bot after 2 seconds and both exist after 6 in total, so the spawn delay
            // falls between those two points.
            world.Wait(2f);
            Assert.Empty(BotRegistry.Bots);
            world.Wait(4f);
            Assert.Equal(new[] { "Ada", "Bob" }, BotRegistry.Bots.Select(b => b.Name));
            var truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
            foreach (var bot in BotRegistry.Bots)
            {
                Assert.Contains(bot.Avatar, GameDirector.instance.PlayerList);
                Assert.Equal(bot.Name, StatsManager.instance.playerNames[bot.SteamId]);
                Assert.Equal(100, bot.Avatar.playerHealth.health);
                Assert.Equal(bot.ColorIndex, bot.Avatar.playerColorIndex);
                // Bots appear near the truck, within 8 units of the level's truck anchor.
                Assert.True(Vector3.Distance(bot.Avatar.transform.position, truck) < 8f);
                Assert.True(bot.Brain && bot.Brain.enabled);
                Assert.False(bot.Avatar.isLocal);
            }
        }
        finally { BotConfig.BotNames.Value = ""; }
    }

    [Fact]
    public void SingleplayerWarnsAndSpawnsNothing()
    {
        var world = Bots.World(multiplayer: false);
        world.Wait(6f);
        Assert.True(world.Logged("bots need a hosted lobby"));
        Assert.True(world.Logged("[gui] RepoBots: host a lobby to play with bots"));
        world.Press(KeyCode.F6);
        Assert.True(world.Logged("[gui] RepoBots: host a lobby to add bots"));
        world.Wait(2f);
        Assert.Empty(BotRegistry.Bots);
    }

    [Fact]
    public void SpawnKeyAddsABotAndRefusesPastSixOrBeforeTheLevelIsReady()
    {
        var world = Bots.World(autoSpawn: false);
        // With the level marked as not generated, F6 refuses. After it is restored, each of the
        // next six presses adds exactly one bot.
        LevelGenerator.Instance.Generated = false;
        world.Press(KeyCode.F6);
        Assert.True(world.Logged("[gui] RepoBots: Level isn't ready yet."));
        LevelGenerator.Instance.Generated = true;
        for (int i = 1; i <= 6; i++)
        {
            world.Press(KeyCode.F6);
            Assert.Equal(i, BotRegistry.Bots.Count);
            world.Wait(2f);
        }
        world.Press(KeyCode.F6);
        Assert.True(world.Logged("Already 6 bots - remove one first (F7)."));
        Assert.Equal(6, BotRegistry.Bots.Count);
    }

    [Fact]
    public void DespawnKeyRemovesTheNewestBotEverywhere()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(7f);
        var newest = BotRegistry.Bots.Last();
        world.Press(KeyCode.F7);
        // One frame passes before the checks, because Unity destroys objects at the end of a
        // frame.
        world.Frame();
        Assert.True(world.Logged($"Removed bot '{newest.Name}'."));
        Assert.Single(BotRegistry.Bots);
        // A destroyed Unity object compares as false, so this checks that the avatar is gone.
        Assert.False(newest.Avatar);
        Assert.DoesNotContain(GameDirector.instance.PlayerList, p => p && p.playerName == newest.Name);
        Assert.False(StatsManager.instance.playerNames.ContainsKey(newest.SteamId));
        Assert.Null(PhotonNetwork.GetPhotonView(newest.ViewId));
        Assert.DoesNotContain(BotSpawner.Roster, r => r.SteamId == newest.SteamId);
    }

    [Fact]
    public void OverlayListsEveryBotAndToastsLastSixSeconds()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(7f);
        world.Press(KeyCode.F5);
        // The overlay is the single drawn string that starts with the mod name and version. With
        // two bots it has three lines: the header and one line per bot.
        var overlay = GUI.Drawn.Single(l => l.StartsWith("RepoBots 0.7.2"));
        // Only the first space-separated word of each bot's debug line is looked for.
        foreach (var bot in BotRegistry.Bots) Assert.Contains(bot.Brain.DebugLine().Split(' ')[0], overlay);
        Assert.Equal(3, overlay.Trim().Split('\n').Length);
        world.Press(KeyCode.F5);
        Assert.Empty(GUI.Drawn);

        BotManager.Instance.Toast("hello");
        // The toast still shows at 5.9 seconds and is gone by 6.1, which brackets its six-second
        // life.
        world.Wait(5.9f);
        Assert.Contains("hello", GUI.Drawn);
        world.Wait(0.2f);
        Assert.Empty(GUI.Drawn);
    }
}
