/*
 * Tests how bots behave at the end of a round in a simulated game world. They cover gathering in
 * the truck after extraction, counting down and self-destructing outside when the truck leaves,
 * giving up on an unreachable quota and being talked out of it, destructing once every human is
 * dead, and splitting up then regrouping while looting. Each test builds a world with Bots.World,
 * advances game time with Wait or WaitUntil, and issues chat through Run and Say. It then asserts
 * on bot speech, truck screen lines and log output. Tests that change a BotConfig value put it
 * back in a finally block so the change does not carry into other tests.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, which matters because these tests share
/// statics such as RoundDirector.instance, BotRegistry and BotConfig.
/// </summary>
[Collection("Game")]
public class TruckTests
{
    /// <summary>
    /// A bot counts as in the truck by its avatar's room volume check, not by its distance to the
    /// truck.
    /// </summary>
    static bool InTruck(BotInfo b) => b.Avatar.RoomVolumeCheck.inTruck;

    [Fact]
    public void WhenExtractionIsDoneBotsWaitInTheTruckAndTheFirstUsesTheScreen()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.TruckWaitTime.Value = 20f;
        try
        {
            world.Wait(8f);
            world.Me.transform.position = new Vector3(-9f, 0f, -9f);   // the human stays outside
            world.Run("extract");
            // Two extractions complete every extraction point in this world, as the next assertion
            // checks.
            world.Run("extract");
            Assert.True(RoundDirector.instance.allExtractionPointsCompleted);
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.All(InTruck), 40f));
            var first = BotRegistry.Bots.First();
            Assert.True(world.WaitUntil(() => TruckScreenText.instance.lines.Contains(first.Name + ": let's go!"), 60f));
            Assert.Contains(world.Said(first), l => BotLines.TruckLeaving.Contains(l));
            // Only the first bot may post to the screen, so the second bot's arrival must not add
            // a line.
            Assert.Single(TruckScreenText.instance.lines);
        }
        finally { BotConfig.TruckWaitTime.Value = 120f; }
    }

    [Fact]
    public void WhenTheTruckLeavesABotOutsideCountsDownAndDestructsWhileOneInsideIsSpared()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(8f);
        world.Run("extract");
        world.Run("extract");
        Assert.True(world.WaitUntil(() => BotRegistry.Bots.All(InTruck), 40f));
        var inside = BotRegistry.Bots[0];
        var outside = BotRegistry.Bots[1];
        // Respawning one bot at (25, 0, 25) puts it outside the truck volume after all bots were
        // confirmed inside.
        outside.Avatar.Spawn(new Vector3(25f, 0f, 25f), Quaternion.identity);
        world.Wait(0.5f);
        world.Run("slackers");
        world.Wait(1f);
        const string ten = "I need to get to the truck in... ten...";
        Assert.Contains(ten, world.Said(outside));
        Assert.Contains(TruckScreenText.instance.lines, l => l == outside.Name + ": " + ten);
        // A "no" stops that countdown; the truck, still destroying slackers, starts another one.
        world.Say("no");
        // After "no" cancels the first countdown, 10.5 seconds lets the truck start a fresh "ten"
        // while the bot is still alive.
        world.Wait(10.5f);
        // Screen lines read "Name: text", so the prefix is the name plus two characters; for a
        // name "Bot1" the text starts at index 6.
        Assert.Equal(new[] { ten, "SELF DESTRUCT SEQUENCE CANCELLED!", ten }, TruckScreenText.instance.lines.Where(l => l.StartsWith(outside.Name + ": ")).Select(l => l.Substring(outside.Name.Length + 2)));
        Assert.True(outside.Alive);
        Assert.True(world.WaitUntil(() => !outside.Alive, 20f));
        Assert.True(world.Logged($"RepoBots: '{outside.Name}' didn't make it - self-destructed."));
        Assert.True(inside.Alive);
        Assert.True(inside.Avatar.selfDestructPrevented);
    }

    [Fact]
    public void BotsGiveUpOnAHopelessQuotaAndANoTalksThemOutOfIt()
    {
        var world = Bots.World(botCount: 2);
        // A goal of 100000 cannot be hauled, so morale eventually gives up.
        RoundDirector.instance.haulGoal = 100000;
        Assert.True(world.WaitUntil(() => BotMorale.GaveUp, 240f));
        Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => BotLines.GiveUpLoot.Contains(l));
        Assert.True(world.WaitUntil(() => BotSelfDestruct.AnyPending, 20f));
        world.Say("no");
        // The "no" takes effect at once, with no wait before these checks.
        Assert.False(BotSelfDestruct.AnyPending);
        Assert.False(BotMorale.GaveUp);
        // 25 seconds outlasts the 20-second window in which a countdown appeared, so a live bot
        // means none restarted.
        world.Wait(25f);
        Assert.All(BotRegistry.Bots, b => Assert.True(b.Alive));
        Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => l == "SELF DESTRUCT SEQUENCE CANCELLED!");
    }

    [Fact]
    public void AnOrderWhileTheBotsAnnounceGivingUpKeepsTheOthersFromGivingUp()
    {
        var world = Bots.World(botCount: 3);
        RoundDirector.instance.haulGoal = 100000;
        Assert.True(world.WaitUntil(() => BotMorale.GaveUp, 240f));
        // The order arrives while bots announce giving up, and no other bot answers with a give-up
        // reply.
        world.Say("bots loot");
        world.Wait(30f);
        Assert.All(BotRegistry.Bots, b => Assert.True(b.Alive));
        Assert.DoesNotContain(BotRegistry.Bots.SelectMany(world.Said), l => BotLines.GiveUpReply.Contains(l));
    }

    [Fact]
    public void AHaulHeldAtTheActiveExtractionKeepsTheBotsFromGivingUp()
    {
        var world = Bots.World(botCount: 2);
        // With the normal goal, a haul held at the active extraction keeps morale from giving up
        // for the full 180 seconds.
        Assert.False(world.WaitUntil(() => BotMorale.GaveUp, 180f));
        Assert.True(RoundDirector.instance.extractionPointActive);
        Assert.True(RoundDirector.instance.currentHaul >= RoundDirector.instance.haulGoal);
    }

    [Fact]
    public void WithEveryHumanDeadBotsSayTheyCannotGoOnAndDestruct()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.SelfDestructWhenHumansDeadAfter.Value = 10f;
        try
        {
            world.Wait(8f);
            world.Run("hit me 200");
            // Nine seconds is under the 10-second setting, so the bots must still be alive here.
            world.Wait(9f);
            Assert.All(BotRegistry.Bots, b => Assert.True(b.Alive));
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.All(b => !b.Alive), 20f));
            Assert.All(BotRegistry.Bots, b => Assert.Contains("I can't do this alone...", world.Said(b)));
        }
        finally { BotConfig.SelfDestructWhenHumansDeadAfter.Value = 0f; }
    }

    [Fact]
    public void LootingBotsSplitUpAndLaterRegroup()
    {
        var world = Bots.World(botCount: 2);
        // A split chance of 1 forces a split, and turning GiveUp off keeps morale from ending the
        // looting under the unreachable goal.
        BotConfig.SplitChance.Value = 1f;
        RoundDirector.instance.haulGoal = 100000;
        BotConfig.GiveUp.Value = false;
        try
        {
            Assert.True(world.WaitUntil(() => BotSquad.Split, 60f));
            Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => BotLines.SplitCall.Contains(l));
            // The regroup call is awaited rather than the split's end: the next split may start in the same frame.
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.SelectMany(world.Said).Any(l => BotLines.Regroup.Contains(l)), 220f));
        }
        finally { BotConfig.SplitChance.Value = 0.5f; BotConfig.GiveUp.Value = true; }
    }
}
