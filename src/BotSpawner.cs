using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Creates and destroys bots. Spawning goes: identity -> PhotonNetwork.Instantiate
    /// of the game's own PlayerAvatar prefab (with instantiationData = name + SteamID +
    /// color-index, so everyone in the call builds the same looking avatar) -> the
    /// game's normal PlayerAvatar.Awake, which hands the avatar over via the registry
    /// -> PlayerAvatar.Spawn + identity + brain.
    /// </summary>
    internal static class BotSpawner
    {
        /// <summary>
        /// Bots that should be with us this session. Names/ids/colours are picked
        /// once and then reused, so FillRoster can respawn a bot with the very same
        /// identity it had.
        /// </summary>
        internal static readonly List<BotIdentity> Roster = new List<BotIdentity>();

        private static int _spawnCounter;
        private static float _lastSpawnTime = -100f;

        /// <summary>Diminishing returns with more bots; keep it sane.</summary>
        internal const int MaxBots = 6;

        internal static bool CanSpawn(out string reason)
        {
            reason = null;
            if (!BotConfig.Enabled.Value)
            {
                reason = "RepoBots is disabled in the config.";
                return false;
            }

            if (!BotNet.GameIsMultiplayer)
            {
                reason = "Bots need a hosted lobby (a private lobby on your own works). Singleplayer isn't supported.";
                return false;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                reason = "Only the host can add bots.";
                return false;
            }

            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            {
                reason = "Level isn't ready yet.";
                return false;
            }

            if (!GameDirector.instance)
            {
                reason = "No GameDirector.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a brand new bot: name, id and colour are chosen here and kept,
        /// so the level-change respawn brings this exact bot back.
        /// </summary>
        internal static PlayerAvatar SpawnNew()
        {
            BotRegistry.Prune();
            if (Roster.Count >= MaxBots)
            {
                Plugin.Log.LogInfo($"Already {MaxBots} bots - remove one first ({BotConfig.DespawnKey.Value}).");
                return null;
            }

            // This check runs before a new identity is made, so a rejected double keypress never
            // adds a roster entry. _lastSpawnTime is set in Spawn, so this also blocks a manual
            // add within 1.5 s of any FillRoster spawn.
            if (Time.time - _lastSpawnTime < 1.5f) return null; // avoid doubling up on a double keypress

            var identity = new BotIdentity
            {
                Name = PickName(),
                SteamId = "7656119" + UnityEngine.Random.Range(100000000, 999999999) + (_spawnCounter % 10),
                Color = PickColor()
            };
            _spawnCounter++;
            // The identity joins the roster even if Spawn below returns null (for example, level
            // not ready), so the next FillRoster still brings it in.
            Roster.Add(identity);
            return Spawn(identity);
        }

        /// <summary>
        /// Puts every rostered bot back in the run, topping the roster up to
        /// <paramref name="count"/> first.
        /// </summary>
        internal static System.Collections.IEnumerator FillRoster(int count)
        {
            // Never more than MaxBots. A negative count tops up nothing and only respawns bots
            // already rostered.
            count = Mathf.Clamp(count, 0, MaxBots);
            while (Roster.Count < count)
            {
                Roster.Add(new BotIdentity
                {
                    Name = PickName(),
                    SteamId = "7656119" + UnityEngine.Random.Range(100000000, 999999999) + (_spawnCounter % 10),
                    Color = PickColor()
                });
                _spawnCounter++;
            }

            // This iterates a copy because the waits below let other code run, and Leave or
            // DespawnNewest may change Roster meanwhile.
            foreach (var identity in new List<BotIdentity>(Roster))
            {
                // This prunes again on each pass, since bots can be destroyed during the previous
                // wait.
                BotRegistry.Prune();
                var present = false;
                for (var i = 0; i < BotRegistry.Bots.Count; i++)
                    if (BotRegistry.Bots[i].SteamId == identity.SteamId) { present = true; break; }
                // A bot already live with this id is skipped, so calling FillRoster twice never
                // duplicates a bot.
                if (present) continue;

                Spawn(identity);
                // This only waits after an actual spawn attempt. Bots already present cost no
                // delay.
                yield return new WaitForSeconds(0.75f);
            }
        }

        internal static PlayerAvatar Spawn(BotIdentity identity)
        {
            if (!CanSpawn(out var reason))
            {
                Plugin.Log.LogInfo("Can't spawn bot: " + reason);
                return null;
            }

            // The time is stamped before Instantiate, so even a failed attempt counts toward the
            // 1.5 s guard in SpawnNew.
            _lastSpawnTime = Time.time;
            BotDiagnostics.DumpPlayerListWriters();
            BotDiagnostics.DumpSetupMap();
            string name = identity.Name;
            string steamId = identity.SteamId;
            int color = identity.Color;
            var spawnPosition = PickSpawnPosition();
            var spawnRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            var prefabName = "PlayerAvatar";
            // Any error reading the prefab keeps the default name "PlayerAvatar".
            try
            {
                if (NetworkManager.instance && NetworkManager.instance.playerAvatarPrefab)
                    prefabName = NetworkManager.instance.playerAvatarPrefab.name;
            }
            catch (System.Exception) { }

            GameObject root;
            try
            {
                // The instantiation data carries name, id and colour so every client builds the
                // same avatar from the same Awake path.
                root = PhotonNetwork.Instantiate(prefabName, spawnPosition, spawnRotation, 0,
                    BotRegistry.MakeInstantiationData(name, steamId, color));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Failed to instantiate bot avatar '{prefabName}': {e}");
                return null;
            }

            // Passing true also finds a PlayerAvatar on an inactive child.
            var avatar = root ? root.GetComponentInChildren<PlayerAvatar>(true) : null;
            if (!avatar)
            {
                Plugin.Log.LogError("Bot prefab has no PlayerAvatar - aborting.");
                // The networked object is destroyed on failure so no orphan avatar stays in the
                // room.
                if (root) PhotonNetwork.Destroy(root);
                return null;
            }

            // Awake (and therefore the registry's adoption) runs inside
            // Instantiate; an avatar that wasn't recognised is removed again.
            var info = BotRegistry.Get(avatar);
            // A null result means Awake did not adopt the avatar into the registry. A bot without
            // BotInfo cannot be driven or despawned later, so it is removed now.
            if (info == null)
            {
                Plugin.Log.LogError("Bot avatar spawned but wasn't recognised (Awake patch failed?). Removing it.");
                PhotonNetwork.Destroy(root);
                return null;
            }

            info.SpawnPosition = spawnPosition;
            info.SpawnRotation = spawnRotation;
            info.Root = root;
            // Cosmetics are picked once and stored on the identity, so a respawn after a level
            // change looks the same.
            if (identity.Cosmetics == null || identity.Cosmetics.Length == 0) identity.Cosmetics = BotCosmetics.PickRandom();
            info.Cosmetics = identity.Cosmetics;
            info.SpawnTime = Time.time;
            Plugin.Log.LogInfo($"Spawned bot '{name}' (view {info.ViewId}).");

            // This is diagnostics only, and it may despawn a bot that never started (see
            // StatusCheck).
            if (BotManager.Instance) BotManager.Instance.StartCoroutine(StatusCheck(info));
            return avatar;
        }

        /// <summary>
        /// Runs the rest of the bot's setup once PlayerAvatar.Awake has handed
        /// it over.
        /// </summary>
        internal static void OnBotStarted(BotInfo info)
        {
            if (info == null || !info.Avatar) return;
            PlayerAvatar avatar = info.Avatar;

            // Setting isLocal to false keeps the game from treating the bot as this machine's own
            // player; the brain drives it instead.
            avatar.isLocal = false; // it was assigned true while building
            info.StartRan = true;

            // On clients other than the host only the player-list join matters;
            // everything else below is host-side setup.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureInPlayerList(info);
                return;
            }

            // Register with the game's player list and stats bookkeeping.
            try
            {
                // AllBuffered lets players who join later also receive the bot's name and id.
                SafeRpc.Send(avatar.photonView, typeof(PlayerAvatar), "AddToStatsManagerRPC",
                    RpcTarget.AllBuffered, new object[] { info.Name, info.SteamId });
            }
            catch (System.Exception e)
            {
                Plugin.Debug("AddToStatsManagerRPC skipped: " + e.Message);
            }
            // This is called after the RPC as well, in case the game's own handling did not add
            // the bot to this client's list.
            EnsureInPlayerList(info);

            // Use the game's colour hook if there is one; otherwise fall back
            // to colouring the cosmetics after a short delay.
            try
            {
                // SetColor returning false means no colour hook was found, so the delayed cosmetic
                // colouring takes over.
                if (!GameShim.SetColor(avatar, info.ColorIndex) && BotManager.Instance)
                    BotManager.Instance.StartCoroutine(ApplyCosmeticColour(info));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Setting bot colour failed: " + e.Message);
            }

            // Show up in the world.
            try { avatar.Spawn(info.SpawnPosition, info.SpawnRotation); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Bot Spawn() failed: " + e.Message); }

            BotHealth.InitFromStats(info);

            // The brain is added only after Spawn and health init, so its first update sees a
            // placed, initialised avatar.
            info.Brain = avatar.gameObject.AddComponent<BotBrain>();
            info.Brain.Init(info);

            if (BotManager.Instance) BotManager.Instance.StartCoroutine(BotVoice.Attach(info));
            // Head and tumble are requested once per BotInfo (see HeadAndTumbleRequested).
            if (BotManager.Instance) BotManager.Instance.StartCoroutine(EnsureHeadAndTumble(info));

            // Let the minigames know about the new bot.
            try { BotMinigames.OnBotSpawned(info); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Minigame join failed: " + e.Message); }
        }

        /// <summary>
        /// Makes sure a bot is registered as an enemy target and is in the
        /// game's player list on THIS client. Idempotent: the list add is a
        /// no-op when the bot is already in the list.
        /// </summary>
        internal static void EnsureInPlayerList(BotInfo info)
        {
            if (info?.Avatar == null || !GameDirector.instance) return;
            var list = GameDirector.instance.PlayerList;

            // Enemy registration runs on every call, before the list check, so an already listed
            // bot is still registered.
            try { BotEnemies.Register(info.Avatar, null); }
            catch (System.Exception e) { Plugin.Debug("Enemy registration failed: " + e.Message); }

            if (list.Contains(info.Avatar)) return;
            list.Add(info.Avatar);
            Plugin.Debug("Added " + info.Name + " to the game's player list ourselves.");
        }

        /// <summary>
        /// Colours the bot's cosmetics after a short delay, then applies the
        /// colour once more a little later.
        /// </summary>
        private static System.Collections.IEnumerator ApplyCosmeticColour(BotInfo info)
        {
            yield return new WaitForSeconds(1.5f);
            if (info?.Avatar == null) yield break;
            var done = false;
            // The first pass passes true and the second false. A failed first pass only logs; the
            // bot stays white unless the second pass succeeds.
            try { done = GameShim.SetCosmeticColor(info, BotRegistry.ViewsOf(info.Avatar.photonView), true); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Bot colour failed: " + e.Message); }
            if (!done)
                Plugin.Log.LogInfo($"Couldn't colour bot '{info.Name}' (no cosmetics component found) - it stays white.");
            yield return new WaitForSeconds(2.5f);
            // The bot may have been removed during the 2.5 s wait.
            if (info?.Avatar == null) yield break;
            try { GameShim.SetCosmeticColor(info, BotRegistry.ViewsOf(info.Avatar.photonView), false); }
            catch (System.Exception) { }

            Plugin.Log.LogInfo($"RepoBots colour '{info.Name}': index {info.ColorIndex}, {GameShim.CosmeticsState(info.Avatar)}");
        }

        /// <summary>
        /// Finishes a bot avatar whose Awake was skipped. Any component field
        /// left null is filled in from components that now exist on the avatar.
        /// </summary>
        internal static void RepairSkippedAwake(BotInfo info)
        {
            PlayerAvatar avatar = info?.Avatar;
            if (!avatar) return;

            var filled = new List<string>();
            foreach (var field in typeof(PlayerAvatar).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!typeof(Component).IsAssignableFrom(field.FieldType)) continue;
                try
                {
                    var current = field.GetValue(avatar) as Component;
                    // Both checks are needed: the C# null test for an unset field, and Unity's
                    // bool for a destroyed component.
                    if (current != null && current) continue;
                    var found = avatar.GetComponent(field.FieldType);
                    // Passing true includes inactive children, since parts of a half-built avatar
                    // may still be inactive.
                    if (!found) found = avatar.GetComponentInChildren(field.FieldType, true);
                    if (!found) continue;
                    field.SetValue(avatar, found);
                    filled.Add(field.Name);
                }
                catch (System.Exception) { }
            }

            avatar.isDisabled = false;
            avatar.isLocal = false; // behaviour comes from the brain
            EnsureInPlayerList(info);
            Plugin.Log.LogInfo($"Finished setup for bot '{info.Name}' (filled: {(filled.Count == 0 ? "nothing needed" : string.Join(", ", filled))}).");
        }

        /// <summary>
        /// Logs where the object stands a couple of seconds after spawning,
        /// so "I saw it briefly then it vanished" vs "it spawned and never
        /// moved" can be told apart from the log alone.
        /// </summary>
        private static System.Collections.IEnumerator StatusCheck(BotInfo info)
        {
            yield return new WaitForSeconds(2f);
            if (info == null) yield break;
            PlayerAvatar avatar = info.Avatar;
            if (!avatar)
            {
                Plugin.Log.LogWarning($"Bot '{info.Name}' was destroyed within 2 seconds of spawning (see any 'destroyed by' line above).");
                yield break;
            }

            // EnsureInPlayerList only runs once OnBotStarted has run; before that the avatar is
            // not set up for the list.
            if (info.StartRan) EnsureInPlayerList(info);

            bool inList = GameDirector.instance && GameDirector.instance.PlayerList.Contains(avatar);
            int renderers = 0, shown = 0;
            foreach (var r in avatar.transform.root.GetComponentsInChildren<Renderer>(true))
            {
                renderers++;
                if (r.enabled && r.gameObject.activeInHierarchy) shown++;
            }
            PhotonView view = avatar.photonView;
            // The distance is -1 when there is no local avatar to measure from.
            float dist = PlayerAvatar.instance
                ? Vector3.Distance(PlayerAvatar.instance.transform.position, avatar.transform.position)
                : -1f;

            Plugin.Log.LogInfo($"RepoBots status '{info.Name}': "
                + $"active {avatar.gameObject.activeInHierarchy}, Start ran {info.StartRan}, brain {(info.Brain ? "yes" : "no")}, "
                + $"in player list {inList}, disabled {avatar.isDisabled}, "
                + $"pos {avatar.transform.position} ({dist:0.0}m from you), "
                + $"visuals {(avatar.playerAvatarVisuals ? avatar.playerAvatarVisuals.gameObject.activeInHierarchy.ToString() : "none")}, "
                + $"renderers shown {shown}/{renderers}, "
                + $"IsMine {view && view.IsMine}, AmOwner {view && view.AmOwner}, isLocal {avatar.isLocal}, {GameShim.CosmeticsState(avatar)}, "
                + $"cosmetics [{string.Join(",", info.Cosmetics ?? new int[0])}], "
                + $"body {(info.Body ? "yes" : "no")}, voice: {BotVoice.State(info)}");
            Plugin.Log.LogInfo($"RepoBots views '{info.Name}': " + GameShim.ViewsSummary(avatar));

            // Only a bot that both never started and is inactive is removed. One that started but
            // is hidden is only logged.
            if (!info.StartRan && !avatar.gameObject.activeInHierarchy)
            {
                Plugin.Log.LogWarning($"Bot '{info.Name}' never started (its object is inactive). Removing it so it doesn't linger invisibly.");
                Despawn(info);
            }
        }

        /// <summary>
        /// Gives a bot its own death head and tumble once, parked at
        /// (0, 3000, 0), if it doesn't have them yet. Waits two frames first.
        /// </summary>
        private static System.Collections.IEnumerator EnsureHeadAndTumble(BotInfo info)
        {
            // The coroutine waits two frames before checking whether the avatar already has a head
            // and tumble of its own.
            yield return null;
            yield return null;
            if (info.HeadAndTumbleRequested || !info.Avatar || !LevelGenerator.Instance) yield break;
            // The flag is set before creating anything, so a throw below is never retried.
            info.HeadAndTumbleRequested = true;
            var avatar = info.Avatar;
            var gen = LevelGenerator.Instance;
            try
            {
                if (!avatar.playerDeathHead && gen.PlayerDeathHeadPrefab)
                {
                    // Extra objects are parked at height 3000 so they stay out of play until the
                    // game uses them.
                    var head = PhotonNetwork.Instantiate(gen.PlayerDeathHeadPrefab.name, new Vector3(0f, 3000f, 0f), Quaternion.identity, 0);
                    var dh = head.GetComponent<PlayerDeathHead>();
                    dh.playerAvatar = avatar;
                    avatar.playerDeathHead = dh;
                }
                if (!avatar.tumble && gen.PlayerTumblePrefab)
                {
                    var tumble = PhotonNetwork.Instantiate(gen.PlayerTumblePrefab.name, new Vector3(0f, 3000f, 0f), Quaternion.identity, 0);
                    var t = tumble.GetComponent<PlayerTumble>();
                    t.playerAvatar = avatar;
                    avatar.tumble = t;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Creating bot death head / tumble failed: " + e.Message); }
        }

        internal static void DespawnNewest()
        {
            BotRegistry.Prune();
            if (BotRegistry.Bots.Count > 0)
            {
                // The newest bot is taken to be the last entry in the registry.
                var last = BotRegistry.Bots[BotRegistry.Bots.Count - 1];
                // The bot leaves the roster too, so the next level does not bring it back.
                Roster.RemoveAll(r => r.SteamId == last.SteamId);
                Despawn(last);
            }
            else if (Roster.Count > 0)
            {
                Roster.RemoveAt(Roster.Count - 1); // live bot already gone; stop it coming back
            }
        }

        /// <summary>
        /// Takes a bot off the roster as well and removes it, so it stays gone
        /// on the next level.
        /// </summary>
        internal static void Leave(BotInfo info)
        {
            if (info == null) return;
            Roster.RemoveAll(r => r.SteamId == info.SteamId);
            Despawn(info);
        }

        internal static void DespawnAll()
        {
            BotRegistry.Prune();
            foreach (var info in new List<BotInfo>(BotRegistry.Bots)) Despawn(info);
        }

        internal static void Despawn(BotInfo info)
        {
            if (info == null) return;
            // Only the host may destroy networked objects. On other clients this does nothing,
            // including no Unregister.
            if (!PhotonNetwork.IsMasterClient) return;
            try
            {
                if (info.Brain) info.Brain.Shutdown();

                var avatar = info.Avatar;
                if (avatar)
                {
                    // Head and tumble are separate network objects and must be destroyed on their
                    // own before the avatar root.
                    if (avatar.playerDeathHead && avatar.playerDeathHead.photonView) PhotonNetwork.Destroy(avatar.playerDeathHead.gameObject);
                    if (avatar.tumble && avatar.tumble.photonView) PhotonNetwork.Destroy(avatar.tumble.gameObject);
                    // Ownership is restored before Destroy so the host is allowed to remove the
                    // views.
                    BotRegistry.RestoreOwnership(info);
                    PhotonNetwork.Destroy(info.Root ? info.Root : InstantiatedRoot(avatar));
                }
                BotVoice.Destroy(info);
                if (StatsManager.instance && info.SteamId != null)
                    StatsManager.instance.playerNames.Remove(info.SteamId);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Despawn failed: " + e.Message);
            }

            // The bot is unregistered even if the cleanup above threw, so a broken bot never
            // blocks the registry.
            BotRegistry.Unregister(info);
            Plugin.Log.LogInfo($"Removed bot '{info.Name}'.");
        }

        private static GameObject InstantiatedRoot(PlayerAvatar avatar)
        {
            // Walk up while the parent chain still belongs to this instantiation.
            var view = avatar.photonView;
            // With no view, id is 0, and the walk stops at the first parent holding any view with
            // a nonzero id.
            var id = view ? view.InstantiationId : 0;
            var t = avatar.transform;
            while (t.parent)
            {
                bool same = true;
                // A parent is kept only if every view under it shares this instantiation id. A
                // parent shared with other network objects is never returned.
                foreach (var pv in t.parent.GetComponentsInChildren<PhotonView>(true))
                {
                    if (pv.InstantiationId != id) { same = false; break; }
                }
                if (!same) break;
                t = t.parent;
            }
            return t.gameObject;
        }

        private static bool NameUsed(string n)
        {
            if (BotRegistry.NameTaken(n)) return true;
            foreach (var r in Roster)
                if (string.Equals(r.Name, n, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string PickName() => BotNames.Pick(NameUsed);

        private static int PickColor()
        {
            int n = 0;
            try { n = GameShim.ColorCount(); }
            catch (System.Exception) { }
            if (n <= 0) n = GameShim.CosmeticColorCountGuess();
            // If no colour count is known, index 0 is always used.
            if (n <= 0) return 0;
            // Skip index 0 when there are enough colours to choose from.
            int first = n > 2 ? 1 : 0;
            // This steps by 3 through the usable range. For example, with n = 8, first = 1 and
            // _spawnCounter = 3: 1 + 9 % 7 = 3.
            if (!BotConfig.RandomColors.Value) return first + (_spawnCounter * 3) % (n - first);
            return UnityEngine.Random.Range(first, n);
        }

        private static Vector3 PickSpawnPosition()
        {
            var anchor = Vector3.zero;
            if (PlayerAvatar.instance && !PlayerAvatar.instance.isDisabled)
                anchor = PlayerAvatar.instance.transform.position;
            else if (LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
                anchor = LevelGenerator.Instance.LevelPathTruck.transform.position;

            // In a minigame arena the spot comes from the minigame, indexed by the current bot
            // count.
            if (BotMinigames.InArena) return BotMinigames.SpawnPoint(anchor, BotRegistry.Bots.Count);

            // Try a few spots in a small ring around the anchor.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                // Normalizing gives a direction on the ring, placing the point 1.2–2.5 m from the
                // anchor. A zero vector normalizes to zero and lands on the anchor itself.
                var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.2f, 2.5f);
                var candidate = anchor + new Vector3(offset.x, 0f, offset.y);
                if (BotNav.SampleOnMesh(candidate, 1.5f, out var sampled)) return sampled;
            }
            // Fall back to the nearest navmesh point to the anchor itself.
            return BotNav.SampleOnMesh(anchor, 4f, out var on) ? on : anchor;
        }
    }

    /// <summary>
    /// Chat-style speech bubble: a world-space TextMesh above the bot that
    /// billboards to the camera, hides after a few seconds, and hides while
    /// the bot is disabled.
    /// </summary>
    internal sealed class BotSpeech : MonoBehaviour
    {
        private static Font _font;

        private TextMesh _text;
        private MeshRenderer _renderer;
        private Transform _follow;
        private float _hideAt;
        private PlayerAvatar _avatar;

        private static readonly Dictionary<int, BotSpeech> Bubbles = new Dictionary<int, BotSpeech>();
        private static readonly HashSet<string> WhyLogged = new HashSet<string>();

        internal static void Say(BotInfo bot, string text, bool force = false)
        {
            // Dead bots never speak, even when force is set.
            if (bot == null || string.IsNullOrEmpty(text) || !bot.Alive) return;
            if (!BotConfig.Chatty.Value && !force) return;
            if (bot.Brain && !force)
            {
                // The cooldown applies only to bots with a brain and can be bypassed with force.
                if (Time.time < bot.Brain.NextChatTime) return;
                bot.Brain.NextChatTime = Time.time + BotConfig.ChatCooldown.Value;
            }

            Plugin.Debug($"{bot.Name}: {text}");
            // In-game voice first; a crouching avatar whispers.
            if (BotVoice.Speak(bot, text, bot.Avatar && bot.Avatar.isCrouching)) return;

            // No voice: show a speech bubble and send the line to the others.
            if (Time.time - bot.SpawnTime > 15f && WhyLogged.Add(bot.Name))
            {
                Plugin.Log.LogWarning($"RepoBots: '{bot.Name}' is using a speech bubble instead of chat/TTS because "
                    + (BotVoice.WhyNot(bot) ?? "the chat message couldn't be sent") + ".");
            }

            Show(bot, text);
            // Show only draws the bubble locally; SendSay lets other clients show it too.
            BotNet.SendSay(bot, text);
        }

        internal static void Show(BotInfo bot, string text)
        {
            if (bot == null || !bot.Avatar || string.IsNullOrEmpty(text)) return;
            // Bubbles are keyed by view id. A bubble destroyed in LateUpdate leaves a dead entry
            // here, which the !sp test replaces.
            if (!Bubbles.TryGetValue(bot.ViewId, out var sp) || !sp)
            {
                sp = Create(bot.Avatar);
                if (!sp) return;
                Bubbles[bot.ViewId] = sp;
            }
            sp.SetText(text);
        }

        private static BotSpeech Create(PlayerAvatar avatar)
        {
            if (!_font)
            {
                // LegacyRuntime.ttf is Unity's built-in default font.
                _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                // Arial.ttf is tried as a second choice if LegacyRuntime.ttf is not found. With
                // neither font, no bubble is made.
                if (!_font) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            if (!_font) return null;

            var go = new GameObject("RepoBots.Speech");
            var sp = go.AddComponent<BotSpeech>();
            sp._avatar = avatar;
            sp._follow = avatar.playerAvatarVisuals && avatar.playerAvatarVisuals.TTSTransform
                ? avatar.playerAvatarVisuals.TTSTransform
                : avatar.transform;

            sp._text = go.AddComponent<TextMesh>();
            sp._text.font = _font;
            sp._text.fontSize = 48;
            sp._text.characterSize = 0.012f;
            sp._text.anchor = TextAnchor.LowerCenter;
            sp._text.alignment = TextAlignment.Center;
            sp._text.color = new Color(1f, 0.95f, 0.6f, 1f);

            sp._renderer = go.GetComponent<MeshRenderer>();
            sp._renderer.material = _font.material;
            // The bubble stays hidden until SetText gives it something to show.
            sp._renderer.enabled = false;
            return sp;
        }

        private void SetText(string text)
        {
            _text.text = Wrap(text, 28);
            // Display time is 1.5 s plus 0.07 s per character, clamped to 2.5–7 s. For example, 20
            // characters gives 2.9 s and 100 characters gives 8.5 s, clamped to 7 s.
            _hideAt = Time.time + Mathf.Clamp(1.5f + text.Length * 0.07f, 2.5f, 7f);
            _renderer.enabled = true;
        }

        private void LateUpdate()
        {
            if (!_avatar)
            {
                // The bubble removes itself once the avatar is gone, since it is not parented to
                // the avatar.
                Destroy(gameObject);
                return;
            }
            bool visibleToMe = Time.time < _hideAt && !_avatar.isDisabled && _avatar.gameObject.activeInHierarchy;
            _renderer.enabled = visibleToMe;
            if (!visibleToMe) return;

            // Without the TTS transform, the bubble sits 1.6 m above the avatar's origin.
            var basePos = _follow ? _follow.position : _avatar.transform.position + Vector3.up * 1.6f;
            transform.position = basePos + Vector3.up * 0.45f;

            var cam = Camera.main;
            if (cam)
            {
                // The bubble faces away from the camera, which is the direction a TextMesh needs
                // to read correctly.
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
                // Keep roughly the same size on screen at any distance.
                float d = Vector3.Distance(cam.transform.position, transform.position);
                // Scale is distance / 6, clamped to 0.6–2.2. For example, at 12 m the scale is 2.
                transform.localScale = Vector3.one * Mathf.Clamp(d / 6f, 0.6f, 2.2f);
            }
        }

        private static string Wrap(string text, int width)
        {
            // Words are split on single spaces. A word longer than width stays whole on its own
            // line.
            if (text.Length <= width) return text;
            var sb = new System.Text.StringBuilder();
            int col = 0;
            foreach (var word in text.Split(' '))
            {
                if (col > 0 && col + word.Length + 1 > width)
                {
                    sb.Append('\n');
                    col = 0;
                }
                else if (col > 0)
                {
                    sb.Append(' ');
                    col++;
                }
                sb.Append(word);
                col += word.Length;
            }
            return sb.ToString();
        }
    }
}
