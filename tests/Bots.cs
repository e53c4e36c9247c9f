using System.Linq;
using Example;
using UnityEngine;

namespace RepoBots.Tests;

/// <summary>A fresh game with the plugin loaded and no bots from an earlier test.</summary>
internal static class Bots
{
    internal static GameWorld World(int botCount = 1, bool multiplayer = true, string level = "level", bool autoSpawn = true)
    {
        // Every test run starts from the default settings, as a first start of the game does.
        if (!Loader.Plugin && System.IO.Directory.Exists("BepInEx")) System.IO.Directory.Delete("BepInEx", true);
        var world = new GameWorld(multiplayer, level);
        Loader.Load();
        BotSpawner.Roster.Clear();
        BotConfig.BotCount.Value = botCount;
        BotConfig.AutoSpawn.Value = autoSpawn;
        return world;
    }

    internal static void Press(this GameWorld world, KeyCode key) => Commands.Run(world, "key " + key);

    /// <summary>Lets the game run until the condition holds, at most that many seconds; says whether it held.</summary>
    internal static bool WaitUntil(this GameWorld world, System.Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.5f)
        {
            if (condition()) return true;
            world.Wait(0.5f);
        }
        return condition();
    }

    internal static void Run(this GameWorld world, string command) => Commands.Run(world, command);

    internal static void Say(this GameWorld world, string text) => Commands.Run(world, "say " + text);

    internal static bool Logged(this GameWorld world, string text) => world.Lines.Any(l => l.Contains(text));

    /// <summary>The chat lines a bot said, in order.</summary>
    internal static string[] Said(this GameWorld world, BotInfo bot)
        => world.Lines.Where(l => l.StartsWith($"[chat] {bot.Name}: ")).Select(l => l.Substring(bot.Name.Length + 9)).ToArray();

    internal static BotInfo Nearest(Vector3 to) => BotRegistry.Bots.OrderBy(b => Vector3.Distance(b.Avatar.transform.position, to)).First();
}
