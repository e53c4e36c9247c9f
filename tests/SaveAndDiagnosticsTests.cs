/*
 * Checks that a save holds only human players, and what verbose logging adds: debug lines, a
 * diagnostics dump shortly after the bots spawn, and a slow-frame warning. Verbose logging is
 * switched off again in finally, and the last lines confirm that debug output stops afterwards.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace RepoBots.Tests;

[Collection("Game")]
public class SaveAndDiagnosticsTests
{
    [Fact]
    public void TheSaveHoldsTheHumansAloneAndTheBotsComeBackAfterIt()
    {
        var world = Bots.World(botCount: 2);
        world.Wait(7f);
        world.Run("save");
        var saved = File.ReadAllLines(StatsManager.instance.saveFilePath);
        // The save file has exactly one "steamID=name" line, for the human, while the bots stay in
        // playerNames in memory.
        Assert.Equal(new[] { world.Me.steamID + "=" + world.Me.playerName }, saved);
        Assert.All(BotRegistry.Bots, b => Assert.Equal(b.Name, StatsManager.instance.playerNames[b.SteamId]));
    }

    [Fact]
    public void VerboseLoggingShowsDebugLinesTheLevelDumpAndSlowFrames()
    {
        var world = Bots.World(botCount: 2);
        BotConfig.VerboseLogging.Value = true;
        try
        {
            Assert.True(world.WaitUntil(() => BotRegistry.Bots.Count == 2, 8f));
            float appeared = BotRegistry.Bots.Min(b => b.SpawnTime);
            Assert.True(world.WaitUntil(() => world.Logged("RepoBots diagnostics (bots in level)"), 6f));
            // The dump appears 3 to 3.6 seconds after the first bot spawned.
            Assert.InRange(Time.time - appeared, 3f, 3.6f);
            world.Wait(5f);
            Assert.Contains(world.Lines, l => l.Contains("[debug] "));
            // No repair message is expected in an ordinary run.
            Assert.DoesNotContain(world.Lines, l => l.Contains("RepoBots repaired"));

            // A level so big that a tick takes longer than 40 ms gets the warning.
            var heap = new GameObject("Clutter");
            heap.transform.SetParent(world.Level.transform);
            // Puts 40000 colliders on a 200 by 200 grid starting at (200, 0, 200), all under one
            // parent, so one Destroy removes them all.
            for (int i = 0; i < 40000; i++)
            {
                var clutter = new GameObject("Clutter");
                clutter.transform.SetParent(heap.transform);
                clutter.transform.position = new Vector3(200f + i % 200, 0f, 200f + i / 200);
                clutter.AddComponent<BoxCollider>();
            }
            // Frames are stepped for up to 12 seconds of real time, stopping early once the
            // warning is logged.
            float until = Time.realtimeSinceStartup + 12f;
            while (!world.Logged("RepoBots slow frame: ") && Time.realtimeSinceStartup < until) world.Frame();
            Object.Destroy(heap);
            Assert.Contains(world.Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"RepoBots slow frame: .+ took \d+ ms"));
        }
        finally { BotConfig.VerboseLogging.Value = false; }

        // Clearing the lines means any debug line found now was written after verbose logging was
        // turned off.
        world.Lines.Clear();
        world.Wait(3f);
        Assert.DoesNotContain(world.Lines, l => l.Contains("[debug] "));
    }
}
