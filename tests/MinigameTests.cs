/*
 * Runs bots through the levels other than looting: the lobby, where bots leave and are replaced,
 * the arena brawl, and the vehicle race. Each test waits on simulated time for log lines or for
 * state held by level singletons such as Arena.instance and ArenaRace.instance.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class MinigameTests
{
    [Fact]
    public void InTheLobbyBotsJoinAndNowAndThenOneLeavesAndANewOneComes()
    {
        var world = Bots.World(botCount: 2, level: "lobby");
        // A leave chance of 1 makes sure a bot leaves during the wait; finally resets it to 0.2.
        BotConfig.LobbyLeaveChance.Value = 1f;
        try
        {
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.Count == 2, 10f));
            var first = BotRegistry.Bots.Select(b => b.Name).ToList();
            Assert.True(world.WaitUntil(() => world.Logged("RepoBots: a new bot joined the lobby."), 120f));
            // Single requires exactly one of the first two names to have a "left the lobby" line
            // logged.
            var gone = first.Single(n => world.Logged($"RepoBots: '{n}' left the lobby."));
            // The bot that left must have posted one of the farewell lines in chat under its own
            // name.
            Assert.Contains(world.Lines, l => BotLines.Farewell.Any(f => l == $"[chat] {gone}: {f}"));
            Assert.Equal(2, BotRegistry.Bots.Count);
            Assert.DoesNotContain(gone, BotRegistry.Bots.Select(b => b.Name));
        }
        finally { BotConfig.LobbyLeaveChance.Value = 0.2f; }
    }

    [Fact]
    public void InTheArenaBotsArmThemselvesFightAndTheLastOneGetsTheCrown()
    {
        var world = Bots.World(botCount: 3, level: "arena");
        Assert.True(world.WaitUntil(() => BotRegistry.Bots.Count == 3, 10f));
        Assert.Equal(3, Arena.instance.numberOfPlayers);
        // Killing the human leaves the fight to the three bots.
        world.Run("hit me 200");
        // At least one bot must be holding an object that has an ItemMelee component.
        Assert.True(world.WaitUntil(() => BotRegistry.Bots.Any(b => b.Avatar.physGrabber.grabbedPhysGrabObject && b.Avatar.physGrabber.grabbedPhysGrabObject.GetComponent<ItemMelee>()), 10f));
        Assert.True(world.WaitUntil(() => Arena.instance.winnerPlayer, 120f));
        var king = BotRegistry.Get(Arena.instance.winnerPlayer);
        Assert.True(king.Alive);
        // Besides the winner, no bot is still alive.
        Assert.Single(BotRegistry.Bots, b => b.Alive);
        Assert.True(world.Logged($"RepoBots: '{king.Name}' is the KING OF THE LOSERS."));
    }

    [Fact]
    public void InARaceTheStartWaitsForTheBotsWhoDriveTheCourseToTheEnd()
    {
        var world = Bots.World(botCount: 4);
        world.Wait(7f);
        world.Run("level arena race");
        var race = ArenaRace.instance;
        world.Wait(2f);
        Assert.Equal(ArenaRace.States.WaitForPlayers, race.currentState);   // held while the bots join, one by one
        // While players are being waited for, one to three vehicles are tracked; all four are
        // tracked once the race is active.
        Assert.InRange(race.vehicleCurrentPiece.Count, 1, 3);
        Assert.True(world.WaitUntil(() => race.currentState == ArenaRace.States.RaceActive, 20f));
        Assert.Equal(4, race.vehicleCurrentPiece.Count);
        Assert.All(BotRegistry.Bots, b => Assert.NotNull(ItemVehicle.GetVehicleForPlayer(b.Avatar)));
        // A piece index of 2 or more shows a vehicle has moved along the course.
        Assert.True(world.WaitUntil(() => race.vehicleCurrentPiece.Values.Any(p => p >= 2), 60f));
        Assert.True(world.WaitUntil(() => race.currentState == ArenaRace.States.Winner, 120f));
        Assert.True(BotRegistry.IsBot(race.winnerPlayer));
    }
}
