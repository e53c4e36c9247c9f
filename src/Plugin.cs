/*
 * Entry point of the BepInEx plugin. It binds the config, then passes two gates before touching
 * the game: the compatibility check, which SkipCompatCheck can override, and a probe of private
 * field access. Failing either gate returns before any patch is applied; a compatibility failure
 * also adds a hidden, persistent notice object. After both gates pass, Awake initialises GameShim,
 * applies each patch class separately, and creates a hidden manager object carrying BotManager and
 * BotNet that survives scene loads. Debug writes only when verbose logging is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoBots
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so every patch from this plugin is registered
        /// under it.
        /// </summary>
        public const string Guid = "Torrerel.RepoBots";
        public const string Name = "RepoBots";
        public const string Version = "0.7.2";

        /// <summary>
        /// Both are set at the very start of Awake; other classes log through Log, which is null
        /// until then.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = base.Logger;

            BotConfig.Bind(Config);

            // Keep the plugin's own GameObject hidden and out of saves.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Everything below is behind the compatibility gate.
            Log.LogInfo($"Game version {Application.version}, Unity {Application.unityVersion}.");

            // Each problem is listed on its own line before deciding whether to stop.
            if (!Compat.Check())
            {
                Log.LogError($"RepoBots {Version} doesn't match this version of R.E.P.O. ({Compat.Problems.Count} things it uses have changed or been removed):");
                foreach (var p in Compat.Problems) Log.LogError("  - " + p);

                // With SkipCompatCheck on, loading continues past the failed check.
                if (!BotConfig.SkipCompatCheck.Value)
                {
                    Log.LogError("RepoBots is switched OFF - no patches applied, so the game runs exactly as without the mod. Send this list to the mod author, or build RepoBots from source against your game (see README).");
                    // Notice that the mod is switched off.
                    var notice = new GameObject("RepoBots.CompatNotice");
                    UnityEngine.Object.DontDestroyOnLoad(notice);
                    notice.hideFlags = HideFlags.HideAndDontSave;
                    notice.AddComponent<CompatNotice>();
                    return;
                }

                Log.LogWarning("SkipCompatCheck is on: loading anyway. Expect broken bot features.");
            }
            else
            {
                Log.LogInfo($"Compatibility check passed ({Compat.MembersChecked} game references verified).");
            }

            // The game's private fields must be reachable on this runtime before anything is patched;
            // a refusal leaves the game exactly as if the mod were absent.
            if (!AccessProbe.Check(out var accessReason))
            {
                Log.LogError($"RepoBots can't read the game's private fields on this runtime ({accessReason}). " +
                             "RepoBots is switched OFF; the game is unaffected. Please send this line to the mod author.");
                return;
            }

            // Initialised only after both gates have passed, and before the patches are applied.
            GameShim.Init();

            _harmony = new Harmony(Guid);
            // Each patch class is applied on its own, so a removed or renamed game member
            // costs one patch, not the whole install.
            int ok = 0, failed = 0;
            // A class that throws only raises the failed count. A class whose Prepare returns
            // false is skipped by Harmony without throwing, so it counts as applied.
            foreach (var patchClass in Patches.AllPatchClasses)
            {
                try { _harmony.CreateClassProcessor(patchClass).Patch(); ok++; }
                catch (System.Exception e)
                {
                    failed++;
                    Log.LogWarning($"Patch {patchClass.Name} failed (game update?): {e.GetType().Name}: {e.Message}");
                }
            }
            Log.LogInfo($"Harmony: {ok} patches applied, {failed} failed.");

            // Created after patching, so the manager components start with the patches in place.
            var managerGo = new GameObject("RepoBots.Manager");
            UnityEngine.Object.DontDestroyOnLoad(managerGo);
            managerGo.hideFlags = HideFlags.HideAndDontSave;
            managerGo.AddComponent<BotManager>();
            managerGo.AddComponent<BotNet>();

            Log.LogInfo($"{Name} {Version} loaded. Host a lobby, start a level and bots join automatically ({BotConfig.SpawnKey.Value} spawns, {BotConfig.DespawnKey.Value} removes).");
        }

        internal static void Debug(string message)
        {
            // VerboseLogging is null-checked, so a call made before Bind logs nothing instead of
            // throwing.
            if (BotConfig.VerboseLogging != null && BotConfig.VerboseLogging.Value) Log.LogInfo("[debug] " + message);
        }
    }
}
