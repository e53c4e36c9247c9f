/*
 * Decides, on the host during arena runs, whether each newly spawned bot is entered into the race
 * or the arena, then removes bots each second that fail to take part. Per-level state (joined
 * bots, join times, level start) resets whenever the level generator instance changes.
 * OnBotSpawned records the join time and hands off to JoinRace or JoinArena; Tick rechecks the
 * bots and drives RaceCrownWatch. Three static fields carry a bot race winner through crown chase
 * and crowning steps. HoldRaceStart reports whether the game should wait for more bots to join.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    // Bots and the game's minigames. A bot spawned while a race is waiting or counting down gets
    // a small scooter and is entered; otherwise it joins the arena. Bots that can't take part
    // are removed, and a bot holding the race crown too long gets crowned and pops.
    internal static class BotMinigames
    {
        /// <summary>
        /// HoldRaceStart compares the size of Joined against the roster cap; JoinTime lets Tick age
        /// each bot from its own spawn rather than from the level start.
        /// </summary>
        private static readonly HashSet<BotInfo> Joined = new HashSet<BotInfo>();
        private static readonly Dictionary<BotInfo, float> JoinTime = new Dictionary<BotInfo, float>();
        private static int _level;
        private static float _levelStart;
        private static float _nextCheck;
        private const string ScooterPrefab = "Items/Item Vehicle Semiscooter Small";

        internal static bool InArena => GameShim.RunIs("RunIsArena");

        private static void CheckLevel()
        {
            int lvl = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (lvl == _level) return;
            _level = lvl; _levelStart = Time.time;
            // After a level change no bot counts as joined, and Tick ages bots without a join time
            // from the new level start.
            Joined.Clear(); JoinTime.Clear();
        }

        /// <summary>
        /// CheckLevel runs first, so reading this just after a level change gives about zero.
        /// </summary>
        internal static float LevelAge { get { CheckLevel(); return Time.time - _levelStart; } }

        internal static void OnBotSpawned(BotInfo bot)
        {
            if (!BotNet.IsHost || !InArena || bot == null) return;
            CheckLevel();
            JoinTime[bot] = Time.time;
            var race = BotRace.Instance();
            if (race) JoinRace(race, bot);
            else JoinArena(bot);
        }

        private static void JoinRace(Component race, BotInfo bot)
        {
            string state = BotRace.State();
            // Only these two states accept entrants; in any other race state the bot says a line
            // and is killed.
            bool joinable = state == "WaitForPlayers" || state == "Countdown";
            if (!joinable)
            {
                BotSpeech.Say(bot, "I'll sit this one out.", true);
                BotHealth.Kill(bot);
                return;
            }
            try
            {
                // The scooter is spawned as a room object 1.3 units below the avatar.
                Vector3 pos = bot.Avatar.transform.position + Vector3.down * 1.3f;
                var go = PhotonNetwork.InstantiateRoomObject(ScooterPrefab, pos, Quaternion.identity);
                var scooterView = go ? go.GetComponent<PhotonView>() : null;
                var raceView = race.GetComponent<PhotonView>();
                // A missing view goes to the catch below, which kills the bot like any other
                // failure.
                if (!scooterView || !raceView) throw new Exception("no scooter / race view");
                // hand the scooter to the bot
                SafeRpc.Send(raceView, race.GetType(), "AssignVehiclesRPC",
                    RpcTarget.All, new object[] { new[] { scooterView.ViewID }, new[] { bot.ViewId } });
                // make sure the game waits for this one
                Refl.Set(race, "numberOfPlayers", Refl.Get<int>(race, "numberOfPlayers", 0) + 1);
                // Reached only if nothing above threw, so a bot whose scooter failed never counts
                // toward the HoldRaceStart cap.
                Joined.Add(bot);
                Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' joined the race (scooter {scooterView.ViewID}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"RepoBots: couldn't give '{bot.Name}' a scooter ({e.Message}) - it sits the race out.");
                BotHealth.Kill(bot);
            }
        }

        private static void JoinArena(BotInfo bot)
        {
            var arena = Refl.GetStatic<Component>(Refl.GameType("Arena"), "instance");
            // With no arena instance the bot stays out of Joined, and Tick kills it once it is
            // older than 15 seconds.
            if (!arena) return;
            Refl.Set(arena, "numberOfPlayers", Refl.Get<int>(arena, "numberOfPlayers", 0) + 1);
            Joined.Add(bot);
            Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' joined the arena.");
        }

        // True in the opening seconds of a level while fewer bots have joined than may.
        internal static bool HoldRaceStart()
        {
            // The start is held only on the host with minigames, bots and auto-spawn all enabled.
            if (!BotNet.IsHost || !BotConfig.PlayMinigames.Value || !BotConfig.Enabled.Value || !BotConfig.AutoSpawn.Value) return false;
            CheckLevel();
            // Past 12 seconds of level age the start is no longer held, even with bots still
            // missing.
            if (LevelAge > 12f) return false;
            // At most MaxBots bots are awaited, however large the roster.
            int cap = Mathf.Min(BotSpawner.Roster.Count, BotSpawner.MaxBots);
            // With a roster of 5 and MaxBots 3 the cap is 3, so the start waits while fewer than 3
            // bots have joined.
            return Joined.Count < cap;
        }

        internal static void Tick()
        {
            if (!BotNet.IsHost || !InArena || Time.time < _nextCheck) return;
            // Runs at most once per second of game time.
            _nextCheck = Time.time + 1f;
            CheckLevel();
            var race = BotRace.Instance();
            if (race) RaceCrownWatch(race);
            foreach (var bot in BotRegistry.Bots)
            {
                if (!bot.Alive) continue;
                if (!BotConfig.PlayMinigames.Value) { BotHealth.Kill(bot); continue; }
                // Bots without a recorded join time are aged from the level start.
                float age = JoinTime.TryGetValue(bot, out float t) ? Time.time - t : LevelAge;
                // When a race exists only the scooter check applies; otherwise any bot not in
                // Joined is killed after 15 seconds.
                if (race)
                {
                    string rs = BotRace.State();
                    // Once the race is active, a bot still without a vehicle more than 6 seconds
                    // after joining is taken out.
                    if (rs == "RaceActive" && age > 6f && BotRace.VehicleOf(bot.Avatar) == null)
                    {
                        Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' isn't on a scooter - out of the race.");
                        BotHealth.Kill(bot);
                    }
                }
                else if (!Joined.Contains(bot) && age > 15f) BotHealth.Kill(bot); // not in the arena
            }
        }

        // A bot holding the race crown: after a while send the crown chase, later crown it and
        // end the race with it as winner.
        private static void RaceCrownWatch(Component race)
        {
            var winner = Refl.Get<PlayerAvatar>(race, "winnerPlayer");
            string rs = BotRace.State();
            // A missing or non-bot winner, or a race that is already decided, resets the watch so
            // a later bot winner starts fresh.
            if (winner == null || !BotRegistry.IsBot(winner) || rs == "Winner" || rs == "EveryoneLoser") { _raceWinner = null; return; }
            // A new winner only starts the clock; the steps below run on later ticks.
            if (winner != _raceWinner) { _raceWinner = winner; _raceWinnerSince = Time.time; _raceStep = 0; return; }
            float held = Time.time - _raceWinnerSince;
            var pv = race.GetComponent<PhotonView>();
            if (!pv) return;
            // A bot holding since t=100 gets the chase on the first tick after 112 unless one is
            // already running, and is crowned on the first tick after 122 in either case; after
            // step 2 nothing fires again for that winner.
            if (_raceStep == 0 && held > 12f && !Refl.Get<bool>(race, "crownChasing"))
            {
                _raceStep = 1;
                Plugin.Log.LogInfo($"RepoBots: sending the race crown to '{winner.playerName}'.");
                SafeRpc.Send(pv, race.GetType(), "CrownChaseRPC", RpcTarget.All);
            }
            else if (_raceStep <= 1 && held > 22f)
            {
                _raceStep = 2;
                Plugin.Log.LogInfo($"RepoBots: crowning '{winner.playerName}' (race).");
                SafeRpc.Send(pv, race.GetType(), "CrownExplodeRPC", RpcTarget.All);
                winner.PlayerDeath(-1);
                // The race's nested States enum is found by reflection; if it is absent the winner
                // state is not set.
                var states = race.GetType().GetNestedType("States", BindingFlags.Public | BindingFlags.NonPublic);
                if (states != null)
                {
                    Refl.Call(race, race.GetType(), "StateSet", out _, Enum.Parse(states, "Winner"));
                }
            }
        }

        /// <summary>
        /// Shared with RaceCrownWatch across ticks: the watched winner, when it started holding,
        /// and which step was last sent.
        /// </summary>
        private static PlayerAvatar _raceWinner;
        private static float _raceWinnerSince;
        private static int _raceStep;

        // A little circle round the anchor, not on top of it.
        internal static Vector3 SpawnPoint(Vector3 anchor, int index)
        {
            // Five spots 72 degrees apart at radius 1.2: index 1 lies 72 degrees round from
            // forward, and index 5 lands back on index 0.
            var dir = Quaternion.Euler(0f, index * 72f, 0f) * Vector3.forward * 1.2f;
            return anchor + dir;
        }
    }
}
