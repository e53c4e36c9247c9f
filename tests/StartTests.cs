/*
 * Checks plugin start: the game version and compatibility logs, the patch count, the load message,
 * the manager object with its BotNet, the notice shown when the check fails, and the config file.
 * The assembly attribute turns off parallel test runs, so tests that share the game state and the
 * static BotConfig run one at a time.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoBots.Tests;

[Collection("Game")]
public class StartTests
{
    [Fact]
    public void LoadChecksTheGamePatchesAndCreatesTheManager()
    {
        var world = Bots.World();
        Assert.Empty(Compat.Problems);
        Assert.Contains(Loader.LoadLog, l => l.Contains("Game version 0.1.2, Unity"));
        Assert.Contains(Loader.LoadLog, l => l.Contains($"Compatibility check passed ({Compat.MembersChecked} game references verified)"));
        Assert.Contains(Loader.LoadLog, l => l.Contains("Harmony: 20 patches applied, 0 failed."));
        Assert.Contains(Loader.LoadLog, l => l.Contains("RepoBots 0.7.2 loaded.") && l.Contains("F6 spawns, F7 removes"));
        var manager = Object.FindObjectOfType<BotManager>();
        Assert.Equal("RepoBots.Manager", manager.name);
        Assert.NotNull(manager.GetComponent<BotNet>());

        // Had the check failed, this notice is what the player would see.
        new GameObject("notice").AddComponent<CompatNotice>();
        world.Frame();
        Assert.Contains(GUI.Drawn, l => l.StartsWith("RepoBots 0.7.2 is OFF: it doesn't match this game version"));
    }

    [Fact]
    public void SettingsAreWrittenWithDescriptionsReadBackAndClamped()
    {
        Bots.World();
        var plugin = Loader.Plugin;
        var text = File.ReadAllText(plugin.Config.ConfigFilePath);
        // Every non-public static field of BotConfig must appear as a key, with a "##" description
        // line before it and any number of "#" lines in between.
        foreach (var field in typeof(BotConfig).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            Assert.Matches($@"## .+\n(# .*\n)*{field.Name} = ", text);

        // An edited file is read at the next start; a count out of range comes back clamped.
        var edited = Path.Combine(Path.GetTempPath(), "repobots-edited.cfg");
        // BotCount is set out of range to 9, and SpawnDelay to 7.5 to check that an ordinary value
        // is read back.
        File.WriteAllText(edited, Regex.Replace(Regex.Replace(text, @"BotCount = \d+", "BotCount = 9"), @"SpawnDelay = [\d.]+", "SpawnDelay = 7.5"));
        try
        {
            // Binding to a second ConfigFile reads the edited copy. The finally block rebinds the
            // plugin's own config and deletes the copy.
            BotConfig.Bind(new ConfigFile(edited, true));
            // 9 comes back clamped to 4, and the clamped value is written back into the file.
            Assert.Equal(4, BotConfig.BotCount.Value);
            Assert.Equal(7.5f, BotConfig.SpawnDelay.Value);
            Assert.Contains("BotCount = 4", File.ReadAllText(edited));
        }
        finally { BotConfig.Bind(plugin.Config); File.Delete(edited); }
    }
}
