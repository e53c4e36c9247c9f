/*
 * Watches a generated level that has bots, writes one state dump a few seconds after each new
 * level, and once a second repairs the local human's avatar: ownership of its views, its isLocal
 * flag, and the PlayerAvatar.instance and PlayerController statics when they point at a bot. Tick
 * drives both steps, and SelfCheck relies on LocalHuman to find the avatar to restore. Each repair
 * logs an error only the first time, through its own warn flag. Separate one-shot probes scan game
 * IL for PlayerList writers and list the members PlayerAvatar.Awake and Start use, each logged as
 * one line for reports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Detects and repairs a local avatar whose ownership or local state was
    /// lost, and game statics (PlayerAvatar.instance, PlayerController's
    /// avatar) that point at a bot. Also writes diagnostics for bug reports.
    /// </summary>
    internal static class BotDiagnostics
    {
        /// <summary>
        /// Time.time before which SelfCheck is skipped; Tick moves it one second ahead on each run.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Instance id of the LevelGenerator last dumped, so the "bots in level" dump happens once
        /// per level object.
        /// </summary>
        private static int _dumpedLevel;
        /// <summary>
        /// Time.time at which the pending level dump fires, or -1 while none is scheduled.
        /// </summary>
        private static float _dumpAt = -1f;
        /// <summary>
        /// Each warn flag is only ever set to true here, so each kind of repair logs its error once
        /// per process even if the repair repeats every second.
        /// </summary>
        private static bool _warnedOwnership;
        private static bool _warnedInstance;
        private static bool _warnedController;
        private static bool _warnedIsLocal;

        // A handful of one-off probes, written to the log output so the
        // final cross-client log explains exactly what the game used.
        private static bool _writersDumped;
        private static bool _setupMapDumped;

        /// <summary>
        /// Does nothing until both directors exist and the level is generated. Example: if a level
        /// with bots finishes at Time.time 10, the first Tick schedules the dump for 13, and the
        /// first Tick at or after 13 writes it and records the level id.
        /// </summary>
        internal static void Tick()
        {
            if (!(GameDirector.instance && LevelGenerator.Instance) || !LevelGenerator.Instance.Generated)
                return;

            // A level is identified by the generator object's instance id.
            int level = LevelGenerator.Instance.GetInstanceID();
            if (BotRegistry.Bots.Count > 0 && _dumpedLevel != level)
            {
                if (_dumpAt < 0f)
                    _dumpAt = Time.time + 3f;
                if (Time.time >= _dumpAt)
                {
                    _dumpedLevel = level;
                    _dumpAt = -1f;
                    Dump("bots in level");
                }
            }

            // SelfCheck is throttled to once per second and skipped while no bots are registered.
            if (Time.time < _nextCheck || BotRegistry.Bots.Count == 0)
                return;
            _nextCheck = Time.time + 1f;

            SelfCheck();
        }

        /// <summary>
        /// Returns the first non-bot avatar in PlayerList. In multiplayer that avatar must also be
        /// owned by this client and its instantiation data must lack the bot marker, so a bot
        /// spawned by this client is not taken for the human. Returns null when none matches.
        /// </summary>
        private static PlayerAvatar LocalHuman()
        {
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (!avatar || BotRegistry.IsBot(avatar))
                    continue;
                PhotonView photonView = avatar.photonView;
                if (!SemiFunc.IsMultiplayer()
                    || (photonView && photonView.AmOwner && !BotRegistry.HasMarker(photonView.InstantiationData)))
                    return avatar;
            }
            return null;
        }

        private static void SelfCheck()
        {
            PlayerAvatar me = LocalHuman();
            if (!me)
                return;

            // Avatar views with our instantiation id that we own but do not
            // control locally. Repair their ownership for the local human;
            // views that carry the bot marker are left alone.
            if (SemiFunc.IsMultiplayer() && me.photonView)
            {
                // Only views that share the avatar's instantiation id are repaired; when that id
                // is 0 or negative, every PhotonView under the avatar's root qualifies.
                int instId = me.photonView.InstantiationId;
                // Passing true includes views on inactive children.
                PhotonView[] views = me.transform.root.GetComponentsInChildren<PhotonView>(true);
                foreach (PhotonView view in views)
                {
                    if (!view || BotRegistry.HasMarker(view.InstantiationData))
                    {
                        continue;
                    }
                    if (instId > 0 && view.InstantiationId != instId)
                    {
                        continue;
                    }
                    // A view this client owns but which is not IsMine is the broken state;
                    // BotRegistry.SetMine is asked to mark it as mine again.
                    if (view.AmOwner && !view.IsMine)
                    {
                        BotRegistry.SetMine(view, true);
                        if (!_warnedOwnership)
                        {
                            _warnedOwnership = true;
                            Plugin.Log.LogError($"RepoBots repaired your own avatar's ownership (view {view.ViewID}). Please send this log to the mod author.");
                            // The dump follows only the first repair, so it captures state at the
                            // moment the problem was first found.
                            Dump("ownership repaired");
                        }
                    }
                }
            }

            // Only set when this client owns the avatar's view in multiplayer; single player is
            // left unchanged.
            if (!me.isLocal && SemiFunc.IsMultiplayer() && me.photonView && me.photonView.AmOwner)
            {
                me.isLocal = true;
                if (!_warnedIsLocal)
                {
                    _warnedIsLocal = true;
                    Plugin.Log.LogError("RepoBots repaired PlayerAvatar.isLocal on your own avatar. Please send this log to the mod author.");
                }
            }

            // Defensive re-asserts in case the game re-evaluates the statics
            // while cycling toward our avatar. Never let these point at bots.
            if (PlayerAvatar.instance && BotRegistry.IsBot(PlayerAvatar.instance))
            {
                // Replaced with the local human found above; a null static is left alone.
                PlayerAvatar.instance = me;
                if (!_warnedInstance)
                {
                    _warnedInstance = true;
                    Plugin.Log.LogError("RepoBots repaired PlayerAvatar.instance (it pointed at a bot). Please send this log to the mod author.");
                }
            }

            PlayerController controller = PlayerController.instance;
            if (controller && controller.playerAvatarScript && BotRegistry.IsBot(controller.playerAvatarScript))
            {
                // The script reference and its GameObject are swapped together so they keep
                // pointing at the same avatar.
                controller.playerAvatarScript = me;
                controller.playerAvatar = me.gameObject;
                if (!_warnedController)
                {
                    _warnedController = true;
                    Plugin.Log.LogError("RepoBots repaired PlayerController's avatar (it pointed at a bot). Please send this log to the mod author.");
                }
            }
        }

        /// <summary>
        /// Which methods write GameDirector.PlayerList. We scan the game
        /// assembly for an Add or Insert call right after the field's token,
        /// so we find only writers, not every reader.
        /// </summary>
        internal static void DumpPlayerListWriters()
        {
            // Set before the scan, so even a thrown exception limits it to one attempt.
            if (_writersDumped)
                return;
            _writersDumped = true;
            try
            {
                FieldInfo field = typeof(GameDirector).GetField("PlayerList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Plugin.Log.LogInfo("RepoBots player-list writers: GameDirector.PlayerList not found.");
                    return;
                }

                // Metadata tokens only have meaning within one module, so the scan covers the
                // field's own assembly and resolves callees through that module.
                int listToken = field.MetadataToken;
                Module module = field.Module;
                // The opcode tables are prepared before any WalkTokens call below.
                Compat.BuildOpCodeTables();

                List<string> writers = new List<string>();
                Type[] types;
                try
                {
                    types = module.Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException tle)
                {
                    // When some types fail to load, the ones that did load are still scanned.
                    types = Array.FindAll(tle.Types, t => t != null);
                }

                foreach (Type t in types)
                {
                    MethodInfo[] methods;
                    try
                    {
                        methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch
                    {
                        // Types whose methods cannot be listed are skipped rather than ending the
                        // whole scan.
                        continue;
                    }

                    foreach (MethodInfo m in methods)
                    {
                        byte[] il;
                        try
                        {
                            il = m.GetMethodBody()?.GetILAsByteArray();
                        }
                        catch
                        {
                            continue;
                        }
                        // Methods without a body, such as abstract ones, yield no IL and are
                        // skipped.
                        if (il == null) continue;

                        bool adds = false;
                        bool afterList = false;
                        // Only the token right after the field's token is checked. Any other token
                        // in between resets afterList, and the first Add or Insert match stops
                        // checking for that method.
                        Compat.WalkTokens(il, tok =>
                        {
                            if (adds)
                                return;
                            if (tok == listToken)
                            {
                                afterList = true;
                                return;
                            }
                            if (afterList)
                            {
                                // Tokens that ResolveMember cannot resolve are ignored, and
                                // afterList is still reset afterwards.
                                try
                                {
                                    if (module.ResolveMember(tok) is MethodBase callee && (callee.Name == "Add" || callee.Name == "Insert"))
                                        adds = true;
                                }
                                catch { }
                                afterList = false;
                            }
                        });
                        if (adds)
                            writers.Add(t.Name + "." + m.Name);
                    }
                }

                // All writers go on one line, shown as Type.Method and comma-separated.
                Plugin.Log.LogInfo("RepoBots player-list writers (send this line): " + (writers.Count == 0 ? "none found" : string.Join(", ", writers)));
            }
            catch (Exception e)
            {
                // Failures go only to Plugin.Debug, not to the main log.
                Plugin.Debug("Player-list writer scan failed: " + e.Message);
            }
        }

        /// <summary>Which fields and methods PlayerAvatar.Awake()/Start() actually use.</summary>
        internal static void DumpSetupMap()
        {
            if (_setupMapDumped)
                return;
            _setupMapDumped = true;
            // Each method is handled in its own try, so a failure on Awake still lets Start be
            // listed.
            foreach (string name in new[] { "Awake", "Start" })
            {
                try
                {
                    MethodInfo method = typeof(PlayerAvatar).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (method == null) continue;
                    List<string> used = new List<string>();
                    // Members are joined with " > " in the order Compat.MembersUsedBy yields them;
                    // methods get a trailing "()" to set them apart from fields.
                    foreach (MemberInfo member in Compat.MembersUsedBy(method))
                    {
                        // A member without a declaring type gets an empty owner, so it prints as
                        // ".name".
                        string owner = member.DeclaringType?.Name ?? "";
                        if (member is FieldInfo f) used.Add(owner + "." + f.Name);
                        else if (member is MethodBase mb) used.Add(owner + "." + mb.Name + "()");
                    }
                    Plugin.Log.LogInfo($"RepoBots setup map PlayerAvatar.{name} (send this line): " + string.Join(" > ", used));
                }
                catch (Exception e)
                {
                    Plugin.Debug("Setup map failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Builds one multi-line log entry: a header, the two statics, then one line per PlayerList
        /// entry showing ownership, local flags, parent and root names, and voice state. The avatar
        /// lines are skipped when GameDirector is missing.
        /// </summary>
        internal static void Dump(string reason)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine($"RepoBots diagnostics ({reason}) - mod {Plugin.Version}, game {Application.version}, host {BotNet.IsHost}, multiplayer {SafeMultiplayer()}");
            sb.AppendLine("  PlayerAvatar.instance = " + Describe(PlayerAvatar.instance));
            PlayerController controller = PlayerController.instance;
            sb.AppendLine("  PlayerController.instance = " + (controller ? "ok" : "NULL") + ", its avatar = " + (controller ? Describe(controller.playerAvatarScript) : "-"));
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (!avatar)
                    {
                        sb.AppendLine("  (destroyed avatar in PlayerList)");
                        continue;
                    }
                    PhotonView view = avatar.photonView;
                    string rootName = avatar.transform.root ? avatar.transform.root.name : "-";
                    string parentName = avatar.transform.parent ? avatar.transform.parent.name : "-";
                    // A missing view prints 0 for its ids and false for both ownership flags.
                    sb.AppendLine($"  {(BotRegistry.IsBot(avatar) ? "BOT  " : "HUMAN")} '{avatar.playerName}' view {(view ? view.ViewID : 0)} inst {(view ? view.InstantiationId : 0)} IsMine {view && view.IsMine} AmOwner {view && view.AmOwner} isLocal {avatar.isLocal} disabled {avatar.isDisabled} parent '{parentName}' root '{rootName}' voice {(avatar.voiceChatFetched ? "linked" : "none")} tts {avatar.voiceChat && avatar.voiceChat.TTSinstantiated}");
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Returns "NULL" for a missing or destroyed avatar and view 0 when it has no PhotonView.
        /// </summary>
        private static string Describe(PlayerAvatar a)
        {
            if (!a) return "NULL";
            return $"'{a.playerName}' (view {(a.photonView ? a.photonView.ViewID : 0)}, bot {BotRegistry.IsBot(a)})";
        }

        private static bool SafeMultiplayer()
        {
            // An exception from SemiFunc.IsMultiplayer is reported as false, so the dump header is
            // still written.
            try { return SemiFunc.IsMultiplayer(); } catch { return false; }
        }
    }
}
