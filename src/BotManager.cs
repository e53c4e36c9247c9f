using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Singleton that runs for the whole game. Drives the shared per-frame bot systems and the hotkeys, and
    /// once a level (or the lobby or arena) is ready, lets the host fill the bot roster.
    /// Also the one place allowed to talk to the player directly (overlay window, toast messages).
    /// </summary>
    internal sealed class BotManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the most recently woken instance.
        /// </summary>
        internal static BotManager Instance;

        /// <summary>
        /// Holds the generator instance ID of the level the roster was last filled or marked for.
        /// While it matches, auto-spawn and the unsupported-version toast won't repeat on that
        /// level.
        /// </summary>
        private int _handledLevel;
        /// <summary>The level instance ID this client last announced itself on.</summary>
        private int _helloLevel;
        /// <summary>
        /// Keeps the singleplayer warning to once per session, not once per frame.
        /// </summary>
        private bool _warnedSingleplayer;
        private bool _overlay;
        private string _toast;
        private float _toastUntil;
        private bool _loggedUpdateError;
        private GUIStyle _style;

        private void Awake()
        {
            Instance = this;
            _overlay = BotConfig.OverlayOnStart.Value;
        }

        private void Update()
        {
            // Nothing runs until both game singletons exist, for example during early startup.
            if (!GameManager.instance || !RunManager.instance) return;

            float frameStart = Time.realtimeSinceStartup;
            try
            {
                // Time is measured around the whole tick, so slow-frame checks cover every system
                // called from it.
                Tick();
                SlowFrames.Check(frameStart, "manager");
            }
            catch (System.Exception err)
            {
                // Logged once so the cause is still findable, then silent.
                if (!_loggedUpdateError) { _loggedUpdateError = true; Plugin.Log.LogError("BotManager error (logged once): " + err); }
            }
        }

        private void Tick()
        {
            // Pruning comes first so every system below sees only live registry entries.
            BotRegistry.Prune();

            // Each system has its own try/catch, so one system throwing doesn't stop the later
            // ones this frame.
            try { BotEnemies.Sweep(); }
            catch (System.Exception err) { Safe.Report("BotEnemies.Sweep", err); }

            HandleKeys();

            try { BotSelfDestruct.Tick(); }
            catch (System.Exception err) { Safe.Report("BotSelfDestruct", err); }
            try { BotMinigames.Tick(); }
            catch (System.Exception err) { Safe.Report("BotMinigames", err); }
            try { BotMorale.Tick(this); }
            catch (System.Exception err) { Safe.Report("BotMorale", err); }
            try { BotSquad.Tick(this); }
            catch (System.Exception err) { Safe.Report("BotSquad", err); }
            try { BotSocial.Tick(this); }
            catch (System.Exception err) { Safe.Report("BotSocial", err); }
            try { BotDiagnostics.Tick(); }
            catch (System.Exception err) { Safe.Report("BotDiagnostics", err); }

            // The shared systems and hotkeys above still run when disabled, so bots already
            // present keep being driven. Only new spawning stops here.
            if (!BotConfig.Enabled.Value) return;

            LevelGenerator generator = LevelGenerator.Instance;
            bool isLevel = SemiFunc.RunIsLevel();
            bool inLobby = !isLevel && BotConfig.SpawnInLobby.Value && GameShim.InLobbyArea;
            bool isArena = !isLevel && BotConfig.PlayMinigames.Value && GameShim.RunIs("RunIsArena");
            // Ready means generation has finished, the scene is a level, lobby or arena that is
            // allowed, and the director is in its Main state.
            bool ready = generator && generator.Generated && (isLevel || inLobby || isArena) &&
                         GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;

            if (!ready)
            {
                // restart from zero whenever the level is gone, so the delay is measured from when
                // the level actually becomes ready
                _levelReadyTime = -1f;
            }
            else
            {
                // The generator's instance ID changes with each new level, so it identifies a
                // level for the once-per-level checks.
                int levelId = generator.GetInstanceID();
                if (_levelReadyTime < 0f) _levelReadyTime = Time.time;

                if (!BotNet.GameIsMultiplayer)
                {
                    if (!_warnedSingleplayer && BotConfig.AutoSpawn.Value)
                    {
                        _warnedSingleplayer = true;
                        Plugin.Log.LogWarning("RepoBots: bots need a hosted lobby. Start a private multiplayer lobby instead of singleplayer.");
                        Toast("RepoBots: host a lobby to play with bots (singleplayer isn't supported)");
                    }
                }
                else
                {
                    // every non-host client announces itself once per level so the host knows who has the mod.
                    if (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom && _helloLevel != levelId)
                    {
                        _helloLevel = levelId;
                        BotNet.SendHello();
                    }

                    // Everything below is host-only, so non-hosts stop here after sending their
                    // hello.
                    if (!PhotonNetwork.IsMasterClient) return;

                    // bots can't work in this build - say so once per level and never spawn them.
                    if (Safe.BotsBroken)
                    {
                        if (_handledLevel != levelId)
                        {
                            _handledLevel = levelId;
                            Toast("RepoBots: this game version isn't supported by this build - bots are off (see log)");
                        }
                    }
                    else
                    {
                        // The arena waits a fixed 0.3 s; other scenes use the configured delay,
                        // counted from _levelReadyTime.
                        float delay = isArena ? 0.3f : BotConfig.SpawnDelay.Value;
                        // The level is marked handled before the coroutine starts, so a slow fill
                        // never gets started twice.
                        if (BotConfig.AutoSpawn.Value && _handledLevel != levelId && Time.time - _levelReadyTime >= delay)
                        {
                            _handledLevel = levelId;
                            // Clears any leftover give-up countdown from the previous level.
                            _allHumansDeadSince = -1f;
                            // Never asks for fewer than the roster already holds, so a roster
                            // bigger than BotCount is kept at full size.
                            StartCoroutine(SpawnSeveral(Mathf.Max(BotConfig.BotCount.Value, BotSpawner.Roster.Count)));
                        }
                    }
                }
            }
        }

        private IEnumerator SpawnSeveral(int count)
        {
            // The warning waits until the whole fill is done, which gives other clients time to
            // send their hello first.
            yield return BotSpawner.FillRoster(count);
            BotVoice.CleanupUnused();
            WarnUnmoddedPlayers();
        }

        private void HandleKeys()
        {
            if (Input.GetKeyDown(BotConfig.OverlayKey.Value)) _overlay = !_overlay;

            bool addPressed = Input.GetKeyDown(BotConfig.SpawnKey.Value);

            // Singleplayer only gets a toast. The overlay key above still works.
            if (!BotNet.GameIsMultiplayer)
            {
                if (addPressed) Toast("RepoBots: host a lobby to add bots (singleplayer isn't supported)");
                return;
            }

            if (!BotNet.IsHost) return;

            if (addPressed)
            {
                if (Safe.BotsBroken) { Toast("RepoBots: bots are off for this game version (see log)"); }
                else
                {
                    if (BotSpawner.CanSpawn(out string reason))
                    {
                        BotSpawner.SpawnNew();
                        // Marks the current level as handled, so a manual add before the delay
                        // runs out stops auto-spawn from filling it again.
                        _handledLevel = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : _handledLevel;
                    }
                    else
                    {
                        Toast("RepoBots: " + reason);
                    }
                }
            }

            // removes the most recently added bot
            if (Input.GetKeyDown(BotConfig.DespawnKey.Value))
            {
                BotSpawner.DespawnNewest();
            }
        }

        private void LateUpdate()
        {
            // Only the host with at least one bot checks this. It runs in LateUpdate, after the
            // frame's ticks.
            if (BotRegistry.Bots.Count == 0 || !BotNet.IsHost) return;
            try { GiveUpWhenHumansDead(); }
            catch (System.Exception err) { Safe.Report("GiveUpWhenHumansDead", err); }
        }

        /// <summary>
        /// If every human player has been dead for long enough there is nothing left for the bots to do
        /// together, so each living bot says so and self-destructs after a short random delay.
        /// </summary>
        private void GiveUpWhenHumansDead()
        {
            float after = BotConfig.SelfDestructWhenHumansDeadAfter.Value;
            // A setting of zero or less turns the give-up feature off.
            if (after <= 0f || !GameDirector.instance) return;

            bool anyHuman = false;
            bool anyHumanAlive = false;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                // Null entries and bots are skipped; only human avatars count.
                if (!p || BotRegistry.IsBot(p)) continue;
                anyHuman = true;
                if (!p.isDisabled) anyHumanAlive = true;
            }

            // no humans at all is not the same as every human being dead
            if (!anyHuman || anyHumanAlive || BotSenses.AllExtractionsDone())
            {
                _allHumansDeadSince = -1f;
                return;
            }

            if (_allHumansDeadSince < 0f) _allHumansDeadSince = Time.time;
            // already deciding to give up, so don't sit around waiting out the full countdown at the end
            if (BotMorale.GaveUp) after = Mathf.Min(after, 20f);
            if (Time.time - _allHumansDeadSince < after) return;

            // Cleared before the loop, so the countdown starts over rather than firing again every
            // frame.
            _allHumansDeadSince = -1f;
            foreach (BotInfo bot in BotRegistry.Bots)
            {
                if (!bot.Alive) continue;
                BotSpeech.Say(bot, "I can't do this alone...", force: true);
                // The random 2–6 s delay staggers the bots, so they don't all go at once.
                BotSelfDestruct.Begin(bot, Random.Range(2f, 6f));
            }
        }

        internal static void OnHello(int actorNumber, string version)
        {
            // ModdedActors is static and nothing here removes from it, so actor numbers build up
            // for the whole session.
            ModdedActors.Add(actorNumber);
            Plugin.Debug($"Player #{actorNumber} has RepoBots {version}");

            // A version mismatch is only logged. The player still counts as modded.
            if (version != Plugin.Version)
            {
                Plugin.Log.LogWarning($"Player #{actorNumber} runs RepoBots {version}, you run {Plugin.Version}. Versions should match.");
            }
        }

        /// <summary>
        /// Called right after a roster fill, once the other players in the room have had a chance to
        /// say hello.
        /// </summary>
        private void WarnUnmoddedPlayers()
        {
            if (!BotNet.GameIsMultiplayer || !PhotonNetwork.InRoom) return;

            var unmodded = new List<string>();
            foreach (Player p in PhotonNetwork.PlayerListOthers)
            {
                if (!ModdedActors.Contains(p.ActorNumber)) unmodded.Add(p.NickName);
            }

            if (unmodded.Count > 0)
            {
                string names = string.Join(", ", unmodded);
                Plugin.Log.LogWarning("These players don't seem to have RepoBots (bots will look frozen for them): " + names);
                Toast("RepoBots: " + names + " need the mod to see bots move");
            }
        }

        internal void Toast(string text)
        {
            _toast = text;
            // The toast shows for 6 s. A new toast replaces the current one and restarts the
            // timer.
            _toastUntil = Time.time + 6f;
        }

        private void OnGUI()
        {
            if (Time.time < _toastUntil && !string.IsNullOrEmpty(_toast))
            {
                EnsureStyle();
                GUI.Label(new Rect(20, Screen.height - 60, Screen.width - 40, 30), _toast, _style);
            }

            if (!_overlay) return;

            EnsureStyle();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"RepoBots {Plugin.Version}  host:{BotNet.IsHost}  bots:{BotRegistry.Bots.Count}  [{BotConfig.SpawnKey.Value}] add  [{BotConfig.DespawnKey.Value}] remove");
            foreach (BotInfo bot in BotRegistry.Bots)
            {
                // Only the host has a Brain; other clients show the simpler line.
                if (bot.Brain) sb.AppendLine(bot.Brain.DebugLine());
                else sb.AppendLine($"{bot.Name} (client view) alive:{bot.Alive}");
            }
            GUI.Label(new Rect(20, 20, Screen.width - 40, 400), sb.ToString(), _style);
        }

        private void EnsureStyle()
        {
            // The style is created lazily, because GUI.skin can only be used inside OnGUI.
            if (_style != null) return;
            _style = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = false };
            _style.normal.textColor = new Color(0.6f, 1f, 0.7f);
        }

        private static readonly HashSet<int> ModdedActors = new HashSet<int>();
        /// <summary>
        /// -1 means not started, for both the level-ready time and the all-humans-dead time.
        /// </summary>
        private float _levelReadyTime = -1f;
        private float _allHumansDeadSince = -1f;
    }
}
