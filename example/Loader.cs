using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Example;

/// <summary>The loader's part: a config folder under the working directory, the plugin added to a GameObject.</summary>
public static class Loader
{
    public static RepoBots.Plugin Plugin { get; private set; }

    /// <summary>What the plugin logged while it loaded.</summary>
    public static readonly System.Collections.Generic.List<string> LoadLog = new System.Collections.Generic.List<string>();

    /// <summary>Loads the plugin once per process, as the loader does at game start.</summary>
    public static RepoBots.Plugin Load()
    {
        if (Plugin) return Plugin;
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Application.version = "0.1.2";
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var output = ManualLogSource.Output;
        ManualLogSource.Output = line => { LoadLog.Add(line); output(line); };
        Plugin = manager.AddComponent<RepoBots.Plugin>();
        ManualLogSource.Output = output;
        return Plugin;
    }
}
