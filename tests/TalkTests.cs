/*
 * Checks chat between the human and the bots: orders, replies, bot-to-bot conversations, trolling,
 * the speech bubble used when game chat is off, and each bot's colour, cosmetics and faces. An
 * order to "bot" reaches only the nearest bot, "bots" reaches all of them, and a name reaches that
 * bot alone.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class TalkTests
{
    [Fact]
    public void ChatOrdersReachTheBotsTheyAddress()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(7f);
        var near = Bots.Nearest(world.Me.transform.position);
        var far = BotRegistry.Bots.Single(b => b != near);

        // Only the nearest bot changes mode; the other stays in Loot.
        world.Say("bot follow");
        Assert.Equal(BotMode.Follow, near.Brain.Mode);
        Assert.Equal(BotMode.Loot, far.Brain.Mode);
        world.Me.transform.position = new Vector3(3f, 0f, -9f);
        world.Wait(6f);
        // After 6 seconds the following bot must be 1.5 to 3 units from the human.
        Assert.InRange(Vector3.Distance(near.Avatar.transform.position, world.Me.transform.position), 1.5f, 3f);

        world.Say(far.Name + " stay");
        var held = far.Avatar.transform.position;
        world.Wait(3f);
        Assert.Equal(BotMode.Stay, far.Brain.Mode);
        // A bot told to stay moves less than 0.5 units in 3 seconds.
        Assert.True(Vector3.Distance(held, far.Avatar.transform.position) < 0.5f);

        world.Say("bots loot");
        Assert.All(BotRegistry.Bots, b => Assert.Equal(BotMode.Loot, b.Brain.Mode));
        world.Say("bot truck");
        Assert.Equal(BotMode.Truck, Bots.Nearest(world.Me.transform.position).Brain.Mode);
        world.Say("come here bot");
        Assert.Contains("Coming!", world.Said(Bots.Nearest(world.Me.transform.position)));
        world.Say("bot drop");
        world.Say("bot status");
        // The status reply gives the haul and the goal in words, then free text, then health in
        // words.
        Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Haul zero of three thousand\. .+ Health one hundred\.$"));

        var modes = BotRegistry.Bots.Select(b => b.Brain.Mode).ToArray();
        // Neither empty text nor unrelated text changes any bot's mode.
        world.Say("");
        world.Say("nice weather");
        world.Wait(3f);
        Assert.Equal(modes, BotRegistry.Bots.Select(b => b.Brain.Mode));
    }

    [Fact]
    public void BotsReplyTalkAmongThemselvesAndTroll()
    {
        var world = Bots.World(botCount: 2, level: "lobby");
        // A troll chance of 1 makes trolling certain within the wait; finally resets it to 0.15.
        BotConfig.TrollChance.Value = 1f;
        try
        {
            world.Wait(12f);
            Assert.All(BotRegistry.Bots, b => Assert.NotEmpty(world.Said(b)));   // a greeting on arrival
            world.Lines.Clear();
            world.Say("hi bots");
            world.Wait(3f);
            Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => new[] { "Hey Host!", "Hi Host.", "Yo!", "Hello!" }.Contains(l));
            world.Wait(2f);
            world.Say("how are you bot?");
            world.Wait(3f);
            Assert.Contains(world.Said(Bots.Nearest(world.Me.transform.position)), l => BotLines.Shrug.Contains(l));

            bool Conversed()
            {
                // Bot lines are the chat lines not sent by Host, cut after the first ": ".
                var said = world.Lines.Where(l => l.StartsWith("[chat] ") && !l.StartsWith("[chat] Host:")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToList();
                // A conversation counts when a script's reply appears after its opening line;
                // IndexOf finds the first occurrence, and a missing reply gives -1, which never
                // counts.
                return BotLines.Conversations.Any(script => said.IndexOf(script[0]) >= 0 && said.IndexOf(script[1]) > said.IndexOf(script[0]));
            }
            Assert.True(world.WaitUntil(Conversed, 600f));
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.Any(b => b.Brain.Note.StartsWith("trolling Host")), 600f));
        }
        finally { BotConfig.TrollChance.Value = 0.15f; }
    }

    [Fact]
    public void WithoutTheGameVoiceABotSpeaksInABubbleThatIsSentToTheOthers()
    {
        var world = Bots.World(botCount: 1);
        BotConfig.UseGameChat.Value = false;
        try
        {
            world.Wait(7f);
            var bot = BotRegistry.Bots.Single();
            int sent = Photon.Pun.PhotonNetwork.SentEvents.Count;
            world.Say("bot status");
            // With game chat off, nothing goes to chat. The line goes to the single enabled
            // TextMesh bubble and to an event at the base code plus 1, holding the bot's view ID
            // and the text.
            Assert.Empty(world.Said(bot));
            var bubble = Object.FindObjectsOfType<TextMesh>().Single(t => t.GetComponent<MeshRenderer>().enabled);
            Assert.StartsWith("Haul zero of three", bubble.text);
            Assert.Contains(Photon.Pun.PhotonNetwork.SentEvents.Skip(sent), e => e.code == BotConfig.EventCodeBase.Value + 1
                && ((object[])e.content)[0] is int id && id == bot.ViewId && ((object[])e.content)[1] is string text && text.StartsWith("Haul zero"));
        }
        finally { BotConfig.UseGameChat.Value = true; }
    }

    [Fact]
    public void ABotGetsItsColourCosmeticsAndFaces()
    {
        var world = Bots.World(botCount: 3);
        var faces = new System.Collections.Generic.HashSet<string>();
        // Runs 3600 frames and collects the name of each active expression on every bot in each
        // frame.
        for (int i = 0; i < 60 * 60; i++)
        {
            world.Frame();
            foreach (var b in BotRegistry.Bots)
                foreach (var slot in b.Avatar.playerExpression.active.Keys) faces.Add(b.Avatar.playerExpression.expressions[slot].name);
        }
        Assert.Equal(3, BotRegistry.Bots.Count);
        var assets = MetaManager.instance.cosmeticAssets;
        foreach (var bot in BotRegistry.Bots)
        {
            Assert.Equal(bot.ColorIndex, bot.Avatar.playerColorIndex);
            // Colour indices start at 1, so index 0 is not given to a bot.
            Assert.InRange(bot.ColorIndex, 1, AssetManager.instance.playerColors.Count - 1);
            Assert.All(bot.Cosmetics, c => Assert.InRange(c, 0, assets.Count - 1));
            // The cosmetic types must all be different, so a bot wears at most one cosmetic of
            // each type.
            Assert.Equal(bot.Cosmetics.Length, bot.Cosmetics.Select(c => assets[c].type).Distinct().Count());
        }
        Assert.Contains(BotRegistry.Bots, b => b.Cosmetics.Length > 0);
        Assert.NotEmpty(faces);
    }
}
