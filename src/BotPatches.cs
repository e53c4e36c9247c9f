/*
 * Hooks the game's avatar, health, voice chat, stats, level, Photon view and Unity Destroy calls
 * with Harmony, so that the host runs avatars whose instantiation data carry the bot marker as
 * bots. The patches share state held in BotRegistry. The Awake and Start prefixes set InSetupOf;
 * the Destroy prefix reads it to refuse removing that bot and flags AwakeAborted; the Awake
 * finalizer clears it and repairs the skipped setup. Start also raises SuppressPlayerSpawn, which
 * the PlayerSpawn prefix reads until Start's finalizer lowers it. Damage and healing aimed at bots
 * go to BotHealth or BotDamage on the host, and most patch bodies report their exceptions through
 * Safe.Report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    // ---------------------------------------------------------------------
    // PlayerAvatar.Awake — bot setup happens here, before the original Awake runs.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    internal static class PlayerAvatarAwakePatch
    {
        /// <summary>
        /// Only views whose instantiation data carry the marker go through SetupBot. The setup
        /// claim is taken only when the avatar is a registered bot afterwards, because SetupBot
        /// returns early for unreadable data and for voice views. An exception here is reported,
        /// and the game's Awake still runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance)
        {
            try
            {
                var view = __instance.GetComponent<PhotonView>();
                if (!view || !BotRegistry.HasMarker(view.InstantiationData)) return;
                SetupBot(__instance, view);
                if (BotRegistry.IsBot(__instance)) BotRegistry.InSetupOf = __instance;
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.Awake", e); }
        }

        /// <summary>
        /// Clears the setup claim whether or not Awake threw, and finishes the setup of a bot
        /// whose removal was blocked during Awake.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, PlayerAvatar __instance)
        {
            // Only the avatar that holds the claim clears it, so an Awake of another avatar leaves
            // a claim made elsewhere in place.
            if (!ReferenceEquals(BotRegistry.InSetupOf, __instance)) return __exception;
            BotRegistry.InSetupOf = null;

            try
            {
                var info = BotRegistry.Get(__instance);
                // AwakeAborted is set by DestroyTracePatch when it refused to destroy this bot
                // while the claim was held, so the setup that Awake did not finish is completed
                // here.
                if (info != null && info.AwakeAborted)
                    BotSpawner.RepairSkippedAwake(info);
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.Awake/repair", e); }

            // Handing back the exception as received lets Harmony rethrow it, so Awake's own
            // errors are not swallowed by this finalizer.
            return __exception;
        }

        /// <summary>
        /// Runs after the game's Awake, so it overrides whatever isLocal value Awake set for a bot.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                // Bots are never the local player, whatever Awake decided.
                if (BotRegistry.IsBot(__instance)) NotLocal(__instance);
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.Awake/post", e); }
        }

        /// <summary>
        /// Kept out of line so that a game member missing at JIT time throws when this method is
        /// called, inside the prefix's try, rather than when the prefix itself is compiled. Each
        /// game-facing step sits in its own try so that one failure does not stop the rest. The
        /// registry entry is made first, and the puppet, which is given that entry, is attached
        /// last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetupBot(PlayerAvatar avatar, PhotonView view)
        {
            string name, steamId;
            int index;
            // Unreadable instantiation data and voice views return here, before anything is
            // registered or changed on the avatar.
            if (!BotRegistry.TryReadInstantiationData(view, out name, out steamId, out index)) return;
            if (BotRegistry.IsBotVoiceData(view.InstantiationData)) return;

            var info = BotRegistry.RegisterEarly(avatar, view, name, steamId, index);
            try { BotEnemies.Register(avatar, view); }
            catch (Exception e) { Safe.Report("BotEnemies.Register", e); }

            // The name and ID come from the view's instantiation data, so each peer running this
            // patch writes the same values onto the avatar.
            avatar.playerName = name;
            avatar.steamID = steamId;
            try { avatar.levelAnimationCompleted = true; }
            catch (Exception e) { Safe.Report("bot levelAnimationCompleted", e); }

            // The Unity bool test skips the stats entry when no StatsManager exists or it has been
            // destroyed.
            try { if (StatsManager.instance) StatsManager.instance.PlayerAdd(steamId, name); }
            catch (Exception e) { Safe.Report("StatsManager.PlayerAdd", e); }

            // Attached only after the avatar fields are filled, then handed the registry entry
            // through Init.
            info.Puppet = avatar.gameObject.AddComponent<BotPuppet>();
            info.Puppet.Init(info);
        }

        /// <summary>
        /// Out of line like SetupBot, so a missing isLocal field fails inside the postfix's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NotLocal(PlayerAvatar avatar)
        {
            avatar.isLocal = false;
        }
    }

    // ---------------------------------------------------------------------
    // PlayerAvatar.Start — the bot's start-up runs right after the game's own Start.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    internal static class PlayerAvatarStartPatch
    {
        /// <summary>
        /// __state records whether this avatar is a bot, so the postfix and finalizer act only when
        /// this prefix started something. If IsBot throws, __state stays false and nothing is
        /// changed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance, out bool __state)
        {
            __state = false;
            // Bots only: suppress the PlayerSpawn this Start triggers and mark the bot as in setup.
            // Both are undone in the Finalizer even if Start throws.
            try
            {
                __state = BotRegistry.IsBot(__instance);
                if (__state)
                {
                    // A counter rather than a flag, so overlapping bot starts each hold the
                    // suppression. For example, two bots starting raise it to 2, and the first
                    // finalizer leaves 1, which still suppresses.
                    BotRegistry.SuppressPlayerSpawn++;
                    BotRegistry.InSetupOf = __instance;
                }
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.Start/pre", e); }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, bool __state)
        {
            // Harmony skips postfixes when the original throws, so OnBotStarted only runs after a
            // Start that completed.
            if (!__state) return;
            try { BotSpawner.OnBotStarted(BotRegistry.Get(__instance)); }
            catch (Exception e) { Safe.Report("PlayerAvatar.Start/post", e); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // The > 0 guard keeps the counter from going below zero if it was already lowered
            // elsewhere.
            if (__state && BotRegistry.SuppressPlayerSpawn > 0) BotRegistry.SuppressPlayerSpawn--;
            // Clear the claim even when the original body threw.
            if (__state) BotRegistry.InSetupOf = null;
            // The warning is only logged; the exception is still returned and so rethrown.
            if (__exception != null && __state)
                Plugin.Log.LogWarning("PlayerAvatar.Start threw for a bot: " + __exception.Message);
            return __exception;
        }
    }

    // ---------------------------------------------------------------------
    // LevelGenerator.PlayerSpawn — skip the respawn pass a joining bot triggers,
    // so the real players are not moved again. Only active while a bot is starting
    // or shortly after a bot's Awake.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
    internal static class LevelGeneratorPlayerSpawnPatch
    {
        /// <summary>
        /// Returning true lets the game's PlayerSpawn run. A call is only considered for skipping
        /// while a bot Start is pending or within 2 s of the last bot Awake, and it is then skipped
        /// only when FromBot agrees. Any error here also lets the game's spawn run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(LevelGenerator __instance)
        {
            try
            {
                // Example: last bot Awake at 10.0 s and now 11.5 s gives 1.5 < 2, so the call is
                // checked further. At 12.0 s it gives 2.0, and with no Start pending the game's
                // spawn runs untouched.
                if (BotRegistry.SuppressPlayerSpawn <= 0 && Time.time - BotRegistry.LastBotAwakeTime >= 2f)
                    return true;
                if (!FromBot(__instance)) return true;
                Plugin.Debug("Skipped PlayerSpawn triggered by a bot joining.");
                return false;
            }
            catch (Exception e) { Safe.Report("LevelGenerator.PlayerSpawn", e); return true; }
        }

        /// <summary>
        /// Skips when a bot Start is pending, or when the level is already Generated. Inside the 2
        /// s window alone, a level that is not yet Generated therefore keeps its PlayerSpawn. Kept
        /// out of line so the Generated read fails inside the prefix's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool FromBot(LevelGenerator gen)
        {
            return BotRegistry.SuppressPlayerSpawn > 0 || gen.Generated;
        }
    }

    // ---------------------------------------------------------------------
    // PhotonView.ControllerActorNr setter — keep known bot views remote, and
    // remember bot views that are not registered yet.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PhotonView), "ControllerActorNr", MethodType.Setter)]
    internal static class PhotonViewControllerPatch
    {
        /// <summary>
        /// Runs after every controller change of any view. Views already known as bot views are
        /// forced back to remote after the game's setter ran. Any other view with a marker and a
        /// non-zero ViewID is recorded as a bot view.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PhotonView __instance)
        {
            try
            {
                var viewId = __instance.ViewID;
                if (BotRegistry.IsBotView(viewId))
                {
                    BotRegistry.ForceRemote(__instance);
                }
                else if (viewId != 0 && BotRegistry.HasMarker(__instance.InstantiationData))
                {
                    BotRegistry.MarkBotView(__instance);
                }
            }
            catch (Exception e) { Safe.Report("PhotonView.ControllerActorNr", e); }
        }
    }

    // ---------------------------------------------------------------------
    // PlayerAvatar.OutroStartRPC — no client finishes a bot's outro, so mark it done here.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "OutroStartRPC")]
    internal static class PlayerAvatarOutroStartPatch
    {
        /// <summary>
        /// Runs after the game's outro start for every avatar but changes only bots.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try { if (BotRegistry.IsBot(__instance)) MarkDone(__instance); }
            catch (Exception e) { Safe.Report("PlayerAvatar.OutroStartRPC", e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MarkDone(PlayerAvatar avatar)
        {
            avatar.outroDone = true;
        }
    }

    // ---------------------------------------------------------------------
    // PlayerAvatar.ReviveRPC — give a revived bot its configured health and tell its brain.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
    internal static class PlayerAvatarRevivePatch
    {
        /// <summary>
        /// Runs on every peer after the revive, but only the host or a single-player game changes
        /// the bot. Non-bots return at the first test. For a bot, health is set to the configured
        /// ReviveHealth, and then the brain, if there is one, is told.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                var info = BotRegistry.Get(__instance);
                if (info == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                BotHealth.SetHealth(info, BotConfig.ReviveHealth.Value, true);
                if (info.Brain != null) info.Brain.OnRevived();
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.ReviveRPC", e); }
        }
    }

    // ---------------------------------------------------------------------
    // SpawnRPC (the brain follows the teleport) and PlayerDeathRPC (the brain learns of the death).
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "SpawnRPC")]
    internal static class PlayerAvatarSpawnRPCPatch
    {
        /// <summary>
        /// The position is read after the game's SpawnRPC has run, so the brain gets the avatar's
        /// position as that RPC left it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                var info = BotRegistry.Get(__instance);
                if (info != null && info.Brain != null) info.Brain.OnTeleported(__instance.transform.position);
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.SpawnRPC", e); }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    internal static class PlayerAvatarDeathPatch
    {
        /// <summary>
        /// Only bots with a brain are told; other avatars pass through unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                var info = BotRegistry.Get(__instance);
                if (info != null && info.Brain != null) info.Brain.OnDied();
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.PlayerDeathRPC", e); }
        }
    }

    // ---------------------------------------------------------------------
    // PlayerHealth.HurtOtherRPC — damage applied to another player. For bots the
    // host applies it itself; other clients ignore it.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerHealth), "HurtOtherRPC")]
    internal static class PlayerHealthHurtOtherPatch
    {
        /// <summary>
        /// For a bot, the game's RPC body does not run: other clients drop the RPC, and the host
        /// applies it through BotHealth.Hurt. Arguments are read by position, and missing ones
        /// default to no source, no saving grace and enemy index -1. If anything throws, returning
        /// true lets the game's own RPC run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerHealth __instance, object[] __args)
        {
            try
            {
                var info = BotRegistry.Get(__instance.GetComponent<PlayerAvatar>());
                if (info == null) return true;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;

                // The first argument is cast directly. A non-int value throws and falls to the
                // catch, where the game's RPC runs instead.
                int dmg = (int)__args[0];
                Vector3 source = (__args.Length > 1 ? __args[1] : null) is Vector3 v ? v : Vector3.zero;
                bool savingGrace = __args.Length > 2 && __args[2] is bool b && b;
                int enemyIndex = __args.Length > 3 && __args[3] is int i ? i : -1;
                // Damage from a source 3 m or more away is dropped.
                if (source == Vector3.zero || Vector3.Distance(info.Avatar.transform.position, source) < 3f)
                    BotHealth.Hurt(info, dmg, savingGrace, enemyIndex);
                // The RPC is swallowed even when the distance test dropped the damage. Example:
                // with a bot at (0,0,0), a source at (2,0,0) is 2 m away and hurts, while one at
                // (5,0,0) does nothing. A zero source skips the distance test.
                return false;
            }
            catch (Exception e) { Safe.Report("PlayerHealth.HurtOtherRPC", e); return true; }
        }
    }

    // ---------------------------------------------------------------------
    // PlayerHealth.HealOtherRPC — healing applied to another player. For bots the
    // host applies it through BotHealth; other clients ignore it.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerHealth), "HealOtherRPC")]
    internal static class PlayerHealthHealOtherPatch
    {
        /// <summary>
        /// Same routing as the hurt RPC: for a bot, other clients drop the heal and the host passes
        /// it to BotHealth.Heal. The first argument is cast to int directly, and a failure lets the
        /// game's RPC run. savingGrace is false when the second argument is absent.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerHealth __instance, object[] __args)
        {
            try
            {
                var info = BotRegistry.Get(__instance.GetComponent<PlayerAvatar>());
                if (info == null) return true;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;

                int heal = (int)__args[0];
                bool savingGrace = __args.Length > 1 && __args[1] is bool b && b;
                BotHealth.Heal(info, heal, savingGrace);
                return false;
            }
            catch (Exception e) { Safe.Report("PlayerHealth.HealOtherRPC", e); return true; }
        }
    }

    // ---------------------------------------------------------------------
    // SemiFunc.PlayerGetName — show a bot's own name wherever the game asks
    // for a player's name.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(SemiFunc), "PlayerGetName")]
    internal static class SemiFuncPlayerGetNamePatch
    {
        /// <summary>
        /// Replaces the name the game computed only when the first argument is a registered bot;
        /// any other argument leaves the result untouched.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(object[] __args, ref string __result)
        {
            try
            {
                if (__args.Length == 0 || !(__args[0] is PlayerAvatar pa)) return;
                var info = BotRegistry.Get(pa);
                if (info != null) __result = info.Name;
            }
            catch (Exception e) { Safe.Report("SemiFunc.PlayerGetName", e); }
        }
    }

    // ---------------------------------------------------------------------
    // StatsManager.SaveGame — keep bots' names out of the save file. They are
    // removed from the name table for the duration of the call and restored in
    // the Finalizer, which runs even if the original throws.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(StatsManager), "SaveGame")]
    internal static class StatsManagerSaveGamePatch
    {
        /// <summary>
        /// __state carries the removed entries to the finalizer. It stays null when there are no
        /// bots or removal threw, and the finalizer then restores nothing.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(StatsManager __instance,
            out List<KeyValuePair<string, string>> __state)
        {
            __state = null;
            if (BotRegistry.Bots.Count == 0) return;
            try { __state = RemoveBots(__instance); }
            catch (Exception e) { Safe.Report("StatsManager.SaveGame/pre", e); }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, StatsManager __instance,
            List<KeyValuePair<string, string>> __state)
        {
            // An empty list means no bot was in the name table, so there is nothing to put back.
            if (__state == null || __state.Count == 0) return __exception;
            try { Restore(__instance, __state); }
            catch (Exception e) { Safe.Report("StatsManager.SaveGame/post", e); }
            return __exception;
        }

        /// <summary>
        /// Each bot's stored value is kept before its entry is removed, so Restore puts back
        /// exactly what was there. Bots with no SteamId, and bots not in the table, are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<KeyValuePair<string, string>> RemoveBots(StatsManager stats)
        {
            var removed = new List<KeyValuePair<string, string>>();
            foreach (var bot in BotRegistry.Bots)
            {
                if (bot.SteamId == null) continue;
                string stored;
                if (stats.playerNames.TryGetValue(bot.SteamId, out stored))
                {
                    removed.Add(new KeyValuePair<string, string>(bot.SteamId, stored));
                    stats.playerNames.Remove(bot.SteamId);
                }
            }
            return removed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Restore(StatsManager stats, List<KeyValuePair<string, string>> removed)
        {
            // Assigning through the indexer puts each saved value back under its key, replacing
            // any entry written under that key during SaveGame.
            foreach (var kvp in removed) stats.playerNames[kvp.Key] = kvp.Value;
        }
    }

    // ---------------------------------------------------------------------
    // PlayerAvatar.ChatMessageSendRPC — the host reads human players' chat
    // messages for bot commands.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    internal static class PlayerAvatarChatPatch
    {
        /// <summary>
        /// The cheap tests come first. Nothing happens without bots, with chat commands off, or on
        /// a non-host client. Bots' own messages are ignored, so bots never issue commands. The
        /// message is the first RPC argument and must be a string.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, object[] __args)
        {
            try
            {
                if (BotRegistry.Bots.Count == 0 || !BotConfig.ChatCommands.Value) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (BotRegistry.IsBot(__instance)) return;
                string msg = __args.Length > 0 ? __args[0] as string : null;
                if (msg == null) return;
                BotCommands.Handle(__instance, msg);
            }
            catch (Exception e) { Safe.Report("PlayerAvatar.ChatMessageSendRPC", e); }
        }
    }

    // ---------------------------------------------------------------------
    // PlayerVoiceChat.Start — hand a bot's voice chat over to BotVoice once it has started.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
    internal static class PlayerVoiceChatStartPatch
    {
        /// <summary>
        /// Runs after the game's voice Start. Only views the registry knows as bot voice are handed
        /// over: first noted as seen, then started in BotVoice.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerVoiceChat __instance)
        {
            try
            {
                var pv = __instance.GetComponent<PhotonView>();
                if (BotRegistry.IsBotVoice(pv))
                {
                    BotVoice.NoteVoiceSeen(__instance.gameObject);
                    BotVoice.OnVoiceStarted(__instance);
                }
            }
            catch (Exception e) { Safe.Report("PlayerVoiceChat.Start", e); }
        }
    }

    // ---------------------------------------------------------------------
    // UnityEngine.Object.Destroy — logs who destroys a bot object. It refuses the
    // destroy only for objects BotVoice protects and for a bot the game tries to
    // remove during its setup.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(UnityEngine.Object), "Destroy", new Type[] { typeof(UnityEngine.Object) })]
    internal static class DestroyTracePatch
    {
        // Keys of warnings already written: a bot's ViewId for its destroy trace, and the negated
        // ViewId for its setup block, so each is logged once per bot. For example, view 1005 uses
        // 1005 and -1005.
        private static readonly HashSet<int> Logged = new HashSet<int>();

        // Runs for every single-argument Destroy in the game, so it returns at once when there are
        // no bots. The target is turned into its GameObject whether a GameObject or a Component
        // was passed; other object kinds pass through. BotVoice is asked only when the GameObject
        // itself is being destroyed.
        [HarmonyPrefix]
        private static bool Prefix(UnityEngine.Object obj)
        {
            if (BotRegistry.Bots.Count == 0 || obj == null) return true;
            try
            {
                GameObject go = obj as GameObject;
                if (go == null)
                {
                    var c = obj as Component;
                    if (c != null) go = c.gameObject;
                }
                if (go == null) return true;

                // Objects BotVoice protects are never destroyed.
                if (go == obj && BotVoice.BlockDestroy(go)) return false;

                // A bot matches when the target is its avatar, its avatar's GameObject, or any
                // ancestor of it, since IsChildOf also holds for deep children. Destroying a
                // parent therefore checks every bot under it.
                foreach (var bot in BotRegistry.Bots)
                {
                    if (bot.Avatar == null) continue;            // Unity null check - a destroyed bot stays in the list
                    bool mine = ReferenceEquals(obj, bot.Avatar) ||
                                ReferenceEquals(go, bot.Avatar.gameObject) ||
                                bot.Avatar.transform.IsChildOf(go.transform);
                    if (!mine) continue;

                    // The game removing a bot during its setup: flag it and keep the bot.
                    // The setup is finished in BotSpawner.RepairSkippedAwake.
                    if (ReferenceEquals(BotRegistry.InSetupOf, bot.Avatar) &&
                        BotConfig.BlockSetupDestroy.Value)
                    {
                        // The refusal applies only to the bot holding the setup claim, and only
                        // while BlockSetupDestroy is on. Any other matching bot is just traced and
                        // destroyed.
                        bot.AwakeAborted = true;
                        if (Logged.Add(-bot.ViewId))
                            Plugin.Log.LogWarning($"Blocked the game removing bot '{bot.Name}' during its setup (it thinks the bot is a duplicate of the host). Finishing the setup ourselves.");
                        return false;
                    }

                    // Logged.Add returns false once this bot's trace has been written, so later
                    // destroys of it are not logged again; the loop moves on to other bots.
                    if (!Logged.Add(bot.ViewId)) continue;
                    // StackTrace(1, false) leaves out this prefix's own frame and file details, so
                    // the trace starts at the caller of Destroy.
                    Plugin.Log.LogWarning($"Bot '{bot.Name}' is being destroyed ({obj.GetType().Name} '{obj.name}'), {Time.time - bot.SpawnTime:0.0}s after spawning. Destroyed by:\n{new System.Diagnostics.StackTrace(1, false)}");
                }
            }
            catch (Exception) { /* tripwire must never interfere */ }
            // Errors are swallowed by the catch above, and the destroy goes ahead unless one of
            // the two refusals returned false.
            return true;
        }
    }

    // ---------------------------------------------------------------------
    // HurtCollider.PlayerHurt — monsters' hurt colliders. Resolved by name, and only
    // among the methods declared on HurtCollider itself.
    // ---------------------------------------------------------------------
    [HarmonyPatch]
    internal static class HurtColliderPlayerHurtPatch
    {
        /// <summary>
        /// The type is looked up by name at run time. The first declared instance method named
        /// PlayerHurt whose first parameter is a PlayerAvatar is taken; inherited methods are left
        /// out.
        /// </summary>
        private static MethodBase Find()
        {
            var t = HarmonyLib.AccessTools.TypeByName("HurtCollider");
            if (t == null) return null;
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic |
                                           BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                var ps = m.GetParameters();
                if (m.Name == "PlayerHurt" && ps.Length >= 1 && ps[0].ParameterType == typeof(PlayerAvatar))
                    return m;
            }
            return null;
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch class; a warning is logged first.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            var ok = Find() != null;
            if (!ok) Plugin.Log.LogWarning("HurtCollider.PlayerHurt not found - monster attacks may not hurt bots in this game version.");
            return ok;
        }

        /// <summary>
        /// Runs the same search as Prepare, so the patched method is the one Prepare found.
        /// </summary>
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() => Find();

        /// <summary>
        /// __instance is typed Component because HurtCollider is only resolved by name. The game
        /// handles non-bots, detection-only colliders and colliders that ignore this avatar; those
        /// fields are read by reflection with defaults of false and null. For a bot, the game's
        /// method is skipped on every peer, and only the host applies the damage, even when that
        /// call throws.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Component __instance, object[] __args)
        {
            if (BotRegistry.Bots.Count == 0 || __args == null || __args.Length == 0) return true;
            var pa = __args[0] as PlayerAvatar;
            if (!pa) return true;
            var info = BotRegistry.Get(pa);
            if (info == null) return true;
            if (Refl.Get(__instance, "detectionOnly", false)) return true;
            var ignore = Refl.Get<IList>(__instance, "ignorePlayers", null);
            if (ignore != null && ignore.Contains(pa)) return true;

            try
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) Hurt(__instance, info);
            }
            catch (Exception e) { Safe.Report("HurtCollider.PlayerHurt", e); }
            return false;   // swallow: bots take this damage through BotDamage
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Hurt(Component hurt, BotInfo info) => BotDamage.FromHurtCollider(hurt, info);
    }

    // ---------------------------------------------------------------------
    // PlayerHealth.Hurt — on the host, damage to a bot goes to BotHealth instead of
    // the game's own health handling. Resolved by name among PlayerHealth's own methods.
    // ---------------------------------------------------------------------
    [HarmonyPatch]
    internal static class PlayerHealthHurtPatch
    {
        /// <summary>
        /// Takes the first declared instance Hurt whose first parameter is an int, in the order
        /// GetMethods returns them.
        /// </summary>
        private static MethodBase Find()
        {
            foreach (var m in typeof(PlayerHealth).GetMethods(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                var ps = m.GetParameters();
                if (m.Name == "Hurt" && ps.Length >= 1 && ps[0].ParameterType == typeof(int))
                    return m;
            }
            return null;
        }

        /// <summary>
        /// Without that method this patch is skipped quietly, unlike the HurtCollider patch.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => Find() != null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() => Find();

        /// <summary>
        /// Unlike HurtOtherRPC, this lets the game's Hurt run for bots on non-host clients. On the
        /// host, missing or mistyped arguments default to 0 damage, no saving grace and enemy index
        /// -1. A failure lets the game's Hurt run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerHealth __instance, object[] __args)
        {
            if (BotRegistry.Bots.Count == 0) return true;
            var info = BotRegistry.Get(__instance.GetComponent<PlayerAvatar>());
            if (info == null) return true;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            try
            {
                int dmg = __args.Length > 0 && __args[0] is int d ? d : 0;
                bool savingGrace = __args.Length > 1 && __args[1] is bool b && b;
                int enemyIndex = __args.Length > 2 && __args[2] is int i ? i : -1;
                Hurt(info, dmg, savingGrace, enemyIndex);
                return false;
            }
            catch (Exception e) { Safe.Report("PlayerHealth.Hurt", e); return true; }
        }

        /// <summary>
        /// Out of line like the other helpers, so a failure while compiling it surfaces inside the
        /// prefix's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Hurt(BotInfo info, int damage, bool savingGrace, int enemyIndex)
            => BotHealth.Hurt(info, damage, savingGrace, enemyIndex);
    }

    // ---------------------------------------------------------------------
    // PlayerVoiceChat.Awake — for a bot's voice chat the game's Awake is skipped;
    // the voice chat is only given its view and registered with RunManager.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerVoiceChat), "Awake")]
    internal static class PlayerVoiceChatAwakePatch
    {
        /// <summary>
        /// Returning false skips the game's Awake for bot voice views only, and Register does its
        /// small part in place of Awake. Errors fall back to the game's Awake.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerVoiceChat __instance)
        {
            try
            {
                var view = __instance.GetComponent<PhotonView>();
                if (!BotRegistry.IsBotVoice(view)) return true;
                Register(__instance, view);
                return false;
            }
            catch (Exception e) { Safe.Report("PlayerVoiceChat.Awake", e); return true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register(PlayerVoiceChat voice, PhotonView view)
        {
            // The photonView field is filled by reflection with the view found on this same
            // object.
            Refl.Set(voice, "photonView", view);
            BotVoice.NoteVoiceSeen(voice.gameObject);
            // The Contains test keeps a repeated Awake from adding the same voice twice. A missing
            // RunManager or voiceChats list skips the step.
            if (RunManager.instance != null)
                { var l = Refl.Get<IList>(RunManager.instance, "voiceChats", null); if (l != null && !l.Contains(voice)) l.Add(voice); }
            Plugin.Debug("Bot voice registered (view " + view.ViewID + ")");
        }
    }

    // ---------------------------------------------------------------------
    // TruckScreenText.SelfDestructPlayersOutsideTruckRPC — living bots that are not in
    // the truck when it leaves are left behind, like players. Host only.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(TruckScreenText), "SelfDestructPlayersOutsideTruckRPC")]
    internal static class TruckSelfDestructPatch
    {
        /// <summary>
        /// Runs after the RPC on every peer but acts only on the host or in single player, and only
        /// when bots exist.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (BotRegistry.Bots.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
                Run();
            }
            catch (Exception e) { Safe.Report("TruckScreenText.SelfDestructPlayersOutsideTruckRPC", e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run()
        {
            foreach (var b in BotRegistry.Bots)
            {
                // Dead bots, bots without a RoomVolumeCheck and bots already in the truck are
                // passed over; every other bot goes to BotSelfDestruct.LeftBehind.
                if (!b.Alive || b.Avatar.RoomVolumeCheck == null || b.Avatar.RoomVolumeCheck.inTruck) continue;
                BotSelfDestruct.LeftBehind(b);
            }
        }
    }

    // ---------------------------------------------------------------------
    // ArenaRace wait state — BotMinigames may hold the race start. Resolved by name;
    // the patch is skipped when the method is not there.
    // ---------------------------------------------------------------------
    [HarmonyPatch]
    internal static class RaceWaitPatch
    {
        /// <summary>
        /// Looks up ArenaRace by name and its instance StateWaitForPlayers method, public or not.
        /// Prepare skips the patch when either is missing.
        /// </summary>
        private static MethodBase Find()
        {
            var race = HarmonyLib.AccessTools.TypeByName("ArenaRace");
            return race == null ? null :
                race.GetMethod("StateWaitForPlayers", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        [HarmonyPrepare]
        private static bool Prepare() => Find() != null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() => Find();

        // Skips the wait state's update while the race start is held.
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // While Hold returns true, the prefix returns false and the game's wait-state body is
            // skipped for that call. An exception lets the body run.
            try { return !Hold(); }
            catch (Exception e) { Safe.Report("ArenaRace.StateWaitForPlayers", e); return true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Hold() => BotMinigames.HoldRaceStart();
    }
}
