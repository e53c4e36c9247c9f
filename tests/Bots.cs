using System.Linq;
using Example;
using UnityEngine;

namespace RepoBots.Tests;

/// <summary>A fresh game with the plugin loaded and no bots from an earlier test.</summary>
internal static class Bots
{
    internal static GameWorld World(int botCount = 1, bool multiplayer = true, string level = "level", bool autoSpawn = true)
    {
        var world = new GameWorld(multiplayer, level);
        Loader.Load();
        BotSpawner.Roster.Clear();
        BotConfig.BotCount.Value = botCount;
        BotConfig.AutoSpawn.Value = autoSpawn;
        return world;
    }

    internal static void Press(this GameWorld world, KeyCode key) => Commands.Run(world, "key " + key);

    internal static bool Logged(this GameWorld world, string text) => world.Lines.Any(l => l.Contains(text));
}
