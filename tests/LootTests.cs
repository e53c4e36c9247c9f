/*
 * Checks how bots find valuables and bring them to extraction: exploring, spotting, hauling by
 * hand, opening doors, sharing a heavy item, and filling and pushing the cart. The two helpers
 * find a valuable by its exact object name and read whether an object's RoomVolumeCheck reports it
 * is in an extraction point. Tests that change cart use, chat cooldown, names or the cart load
 * target set them back to fixed values in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class LootTests
{
    /// <summary>
    /// Single throws if no valuable, or more than one, has the name.
    /// </summary>
    static ValuableObject Valuable(string name) => Object.FindObjectsOfType<ValuableObject>().Single(v => v.name == name);

    /// <summary>
    /// Used both as a Count predicate over valuables and directly on the piano and the cart.
    /// </summary>
    static bool InExtraction(Component c) => c.GetComponent<RoomVolumeCheck>().inExtractionPoint;

    [Fact]
    public void ABotExploresSpotsCarriesToExtractionAndOpensDoors()
    {
        var world = Bots.World(botCount: 1);
        BotConfig.UseCart.Value = false;
        // A zero cooldown lets each callout show up in chat, so the checks on what the bot said
        // can find it.
        BotConfig.ChatCooldown.Value = 0f;
        try
        {
            // A valuable shut in a closet where no bot can see it.
            var hidden = Object.FindObjectsOfType<ValuableObject>().First(v => v.name == "Valuable Ring");
            hidden.transform.position = new Vector3(18f, 0.25f, 0f);
            // Five boxes enclose the ring at (18, 0.25, 0): walls at x 17 and 19, walls at z -1.1
            // and 1.1, and a roof at height 2.6, each 2.4 units across, so it is closed on every
            // side.
            foreach (var (at, size) in new[] { (new Vector3(17f, 1f, 0f), new Vector3(0.2f, 3f, 2.4f)), (new Vector3(19f, 1f, 0f), new Vector3(0.2f, 3f, 2.4f)),
                                               (new Vector3(18f, 1f, -1.1f), new Vector3(2.4f, 3f, 0.2f)), (new Vector3(18f, 1f, 1.1f), new Vector3(2.4f, 3f, 0.2f)),
                                               (new Vector3(18f, 2.6f, 0f), new Vector3(2.4f, 0.2f, 2.4f)) })
            {
                var wall = new GameObject("Closet wall");
                wall.transform.SetParent(world.Level.transform);
                wall.transform.position = at;
                wall.AddComponent<BoxCollider>().size = size;
            }
            world.Wait(5f);
            var bot = BotRegistry.Bots.Single();

            // At least two valuables must reach extraction within 150 seconds, and every one there
            // must already be marked discovered.
            Assert.True(world.WaitUntil(() => Object.FindObjectsOfType<ValuableObject>().Count(InExtraction) >= 2, 150f));
            Assert.All(Object.FindObjectsOfType<ValuableObject>().Where(InExtraction), v => Assert.True(v.discovered));
            Assert.Contains("Activating extraction!", world.Said(bot));
            Assert.Contains(Object.FindObjectsOfType<ExtractionPoint>(), e => e.currentState == ExtractionPoint.State.Active);

            // A valuable that turns up beside the bot is spotted and called out.
            world.Wait(25f);
            var ahead = bot.Avatar.transform.position + Vector3.right * 2f;
            // The lamp is placed 2 units to the bot's right, at floor height.
            world.Valuable("Valuable Lamp", new Vector3(ahead.x, 0.25f, ahead.z), 700f, 1f);
            Assert.True(world.WaitUntil(() => Valuable("Valuable Lamp").discovered, 30f));
            // Either a line from the found-something set or a line announcing a value counts as
            // the callout.
            Assert.Contains(world.Said(bot), l => BotLines.FoundSomething.Contains(l) || l.StartsWith("I found something worth"));

            world.Wait(30f);
            // After 30 more seconds the enclosed ring is still undiscovered and has not moved.
            Assert.False(hidden.discovered);
            Assert.Equal(new Vector3(18f, 0.25f, 0f), hidden.transform.position);
        }
        finally { BotConfig.UseCart.Value = true; BotConfig.ChatCooldown.Value = 7f; }
    }

    [Fact]
    public void AClosedDoorInTheWayIsOpened()
    {
        var world = Bots.World(botCount: 1);
        world.Wait(5f);
        var bot = BotRegistry.Bots.Single();
        var from = bot.Avatar.transform.position;
        // The door stands 2.5 units ahead of the bot. The human is then moved 8 units ahead, past
        // it, so a bot ordered to follow has to go through the door.
        var door = world.Door(from + new Vector3(0f, 1f, 2.5f), new Vector3(2f, 2f, 0.2f));
        world.Frame();
        Assert.True(door.closed);
        world.Me.transform.position = from + new Vector3(0f, 0f, 8f);
        world.Say(bot.Name + " follow");
        Assert.True(world.WaitUntil(() => !door.closed, 20f));
    }

    [Fact]
    public void AHeavyValuableIsCarriedByTwo()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.UseCart.Value = false;
        try
        {
            var piano = Valuable("Valuable Piano").physGrabObject;
            // Precondition: the piano is heavier than the configured carry limit for one bot.
            Assert.True(piano.rb.mass > BotConfig.MaxCarryMass.Value);
            int mostHands = 0;
            // On every poll the lambda records the largest number of grabbers seen so far, while
            // it waits for the piano to reach extraction. Exactly two are expected.
            Assert.True(world.WaitUntil(() => { mostHands = Mathf.Max(mostHands, piano.playerGrabbing.Count); return InExtraction(piano); }, 240f));
            Assert.Equal(2, mostHands);
            Assert.Contains(BotRegistry.Bots.SelectMany(world.Said), l => BotLines.AskHelp.Contains(l));
        }
        finally { BotConfig.UseCart.Value = true; }
    }

    [Fact]
    public void ABotFillsTheCartAndPushesItIntoExtraction()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.BotNames.Value = "Ann, Bo";
        BotConfig.CartLoadTarget.Value = 2;
        try
        {
            var cart = Object.FindObjectOfType<PhysGrabCart>();
            // DriverOf returns null until a bot has taken the cart.
            Assert.True(world.WaitUntil(() => BotCart.DriverOf(cart) != null, 20f));
            var driver = BotCart.DriverOf(cart);
            // Told of the extractions by a teammate before it has mapped them, the driver pushes the cart there all the same.
            foreach (var ep in Object.FindObjectsOfType<ExtractionPoint>())
                if (!driver.Brain.Map.Knows(ep.platform.position)) driver.Brain.LearnExtraction(ep);
            // Done when the cart is in extraction and its driver has stopped pushing.
            Assert.True(world.WaitUntil(() => InExtraction(cart) && !driver.PushingCart, 240f));
            // LoadedCount returns the number of items and hands back their total value through
            // out. It must reach the target of 2, with a positive value.
            Assert.True(BotCart.LoadedCount(cart, out float value) >= BotConfig.CartLoadTarget.Value);
            Assert.True(value > 0f);
            // The cart and its load stay in extraction: nobody walking by shoves it back out.
            world.Wait(60f);
            // The same check is repeated after a minute of bots moving about.
            Assert.True(InExtraction(cart) && BotCart.LoadedCount(cart, out _) >= BotConfig.CartLoadTarget.Value);
        }
        finally { BotConfig.BotNames.Value = ""; BotConfig.CartLoadTarget.Value = 3; }
    }
}
