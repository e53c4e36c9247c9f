/*
 * Exercises how bots react to monsters and damage in a simulated game world built by Bots.World:
 * being seen and hunted, hiding, getting hurt, dying and being revived, carrying a dead human's
 * head, and healing the human. Each test drives the world with console commands through Run, chat
 * through Say, key presses, and simulated time through Wait and WaitUntil. It then checks bot
 * state, game singletons and what the bot said. Tests that change a BotConfig value restore it in
 * a finally block, because these settings are static and outlive the test.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class HealthTests
{
    [Fact]
    public void MonstersLearnOfBotsAndAHuntedBotDropsItsLoadAndFlees()
    {
        var world = Bots.World(botCount: 2);
        // With the cart off, a bot has to grab a valuable by hand. The first wait looks for such a
        // grab, and the test later expects the bot to drop it.
        BotConfig.UseCart.Value = false;
        try
        {
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.Any(b => b.Avatar.physGrabber.grabbed), 60f));
            var bot = BotRegistry.Bots.First(b => b.Avatar.physGrabber.grabbed);
            // The monster is placed 1.5 units to the bot's right, so it starts well inside the
            // safe radius; the last wait shows the bot got clear of it.
            var at = bot.Avatar.transform.position + Vector3.right * 1.5f;
            world.Run($"monster Huntsman {at.x} {at.z}");
            world.Run("hunt " + bot.Name);
            var monster = Object.FindObjectOfType<Enemy>();
            world.Wait(1.5f);
            // Both sides are sorted, so this checks that the monster's vision holds exactly the
            // set of bot view IDs, in any order.
            Assert.Equal(BotRegistry.Bots.Select(b => b.ViewId).OrderBy(i => i), monster.GetComponent<EnemyVision>().playersAdded.OrderBy(i => i));
            Assert.False(bot.Avatar.physGrabber.grabbed);
            // The accepted warnings are each named line formatted with "Huntsman", plus every
            // generic line.
            var calls = BotLines.MonsterNamed.Select(l => string.Format(l, "Huntsman")).Concat(BotLines.MonsterGeneric);
            Assert.Contains(world.Said(bot), l => calls.Contains(l));
            Assert.True(world.WaitUntil(() => Vector3.Distance(bot.Avatar.transform.position, monster.transform.position) > BotConfig.SafeRadius.Value, 20f));
        }
        finally { BotConfig.UseCart.Value = true; }
    }

    [Fact]
    public void AMonsterThatCannotSeeTheBotMakesItHide()
    {
        var world = Bots.World(botCount: 1, autoSpawn: false);
        world.Press(KeyCode.F6);
        world.Wait(1f);
        var bot = BotRegistry.Bots.Single();
        var from = bot.Avatar.transform.position;
        var wall = new GameObject("Wall");
        wall.transform.SetParent(world.Level.transform);
        // The wall stands 3 units ahead and 8 units wide, between the bot and a monster placed 7
        // units ahead, so the monster is near but has no line of sight.
        wall.transform.position = from + new Vector3(0f, 1.5f, 3f);
        wall.AddComponent<BoxCollider>().size = new Vector3(8f, 3f, 0.3f);
        world.Monster("Huntsman", from + new Vector3(0f, 0f, 7f));
        Assert.True(world.WaitUntil(() => bot.Brain.Current == BotBrain.Task.Hide, 5f));
        Assert.StartsWith("hiding", bot.Brain.Note);
    }

    [Fact]
    public void HitsHurtTumbleAndKillABotThatComesBackRevived()
    {
        var world = Bots.World(botCount: 1);
        world.Wait(8f);
        var bot = BotRegistry.Bots.Single();
        var health = bot.Avatar.playerHealth;

        // Health starts at 100. A hit of 30 leaves 70, and the same value must appear in
        // StatsManager under the bot's SteamId. A further 45 leaves 25 and makes the bot tumble,
        // and 200 is more than its remaining health.
        world.Run($"hit {bot.Name} 30");
        Assert.Equal(70, health.health);
        Assert.Equal(70, StatsManager.instance.playerHealth[bot.SteamId]);
        Assert.Contains(world.Said(bot), l => BotLines.Hurt.Contains(l));
        Assert.False(bot.Avatar.isTumbling);

        world.Run($"hit {bot.Name} 45");
        Assert.Equal(25, health.health);
        Assert.True(bot.Avatar.isTumbling);
        Assert.Contains(world.Said(bot), l => BotLines.HurtBad.Contains(l));
        // The tumble must end within 12 seconds before the killing hit is applied.
        Assert.True(world.WaitUntil(() => !bot.Avatar.isTumbling, 12f));

        world.Run($"hit {bot.Name} 200");
        Assert.True(bot.Avatar.deadSet && bot.Avatar.isDisabled);
        Assert.False(bot.Alive);
        Assert.True(bot.Avatar.playerDeathHead.triggered);

        world.Run("revive " + bot.Name);
        Assert.True(bot.Alive);
        Assert.Equal(BotConfig.ReviveHealth.Value, health.health);
        Assert.Contains("I'm back! Thanks!", world.Said(bot));
    }

    [Fact]
    public void ABotCarriesADeadHumansHeadToExtraction()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(40f);
        // "me" targets the human, and 200 damage kills, leaving the death head the bots are
        // expected to carry out.
        world.Run("hit me 200");
        Assert.True(world.Me.isDisabled);
        var head = world.Me.playerDeathHead;
        Assert.True(head.triggered);
        Assert.True(world.WaitUntil(() => head.inExtractionPoint, 180f));
    }

    [Fact]
    public void AskedToHealABotGivesItsHealthUntilTheHumanIsFull()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(8f);
        // 60 damage takes the human from 100 to 40. Filling back up means the medic gives 60, so
        // the medic is expected to end at 40 as well.
        world.Run("hit me 60");
        Assert.Equal(40, world.Me.playerHealth.health);
        world.Say("heal me");
        var medic = BotRegistry.Bots.Single(b => b.Brain.IsHealing);
        Assert.True(world.WaitUntil(() => world.Me.playerHealth.health == world.Me.playerHealth.maxHealth, 20f));
        Assert.Equal(40, medic.Avatar.playerHealth.health);
    }

    [Fact]
    public void ABotThatCannotGrabTheHealthHandleHealsByHand()
    {
        var world = Bots.World(botCount: 1);
        world.Wait(8f);
        // Without the PhotonView on the human's health handle, the bot cannot grab it and has to
        // heal another way.
        Object.Destroy(world.Me.healthGrab.GetComponent<Photon.Pun.PhotonView>());
        world.Run("hit me 60");
        world.Say("heal me");
        Assert.True(world.WaitUntil(() => world.Me.playerHealth.health == world.Me.playerHealth.maxHealth, 20f));
    }
}
