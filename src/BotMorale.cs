/*
 * Checks on the host every five seconds whether the level looks hopeless, and after more than 25
 * seconds of that starts a coroutine. The coroutine sets GaveUp, has one bot call it, staggers the
 * others' replies and may start self-destructs. Hopeless weighs the haul still owed against loot
 * known to any bot, together with how much of the level the bots have mapped and what share of
 * players are down. More than ten seconds of non-hopeless checks after giving up leads to Recover.
 * Ordered cancels self-destructs and pushes the hopeless timer forward so the check waits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots
{
    // Morale. Bots consider the level abandoned once the level has been mostly explored and the
    // loot they know of is worth less than the haul still owed, or once most players are down.
    // Then the bots say so on the radio and, unless stubborn, self-destruct if configured.
    // Morale comes back once the level stops looking hopeless for a while.
    internal static class BotMorale
    {
        internal static bool GaveUp { get; private set; }
        internal static string Reason { get; private set; } = "";
        private static float _nextCheck;
        private static int _level;
        private static float _levelStart;
        /// <summary>
        /// Stops a second announcement from starting while one is still waiting between replies.
        /// </summary>
        private static bool _announcing;
        /// <summary>
        /// -1 means the timer is not running; each one restarts when the verdict flips.
        /// </summary>
        private static float _hopelessSince = -1f, _hopefulSince = -1f;

        internal static void Tick(MonoBehaviour host)
        {
            // Outside a level, or on a client, the flag is dropped on every call.
            if (!BotNet.IsHost || !SemiFunc.RunIsLevel()) { GaveUp = false; return; }
            int lvl = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (lvl != _level)
            {
                _level = lvl; _levelStart = Time.time;
                GaveUp = false;
                _hopelessSince = _hopefulSince = -1f;
            }
            // With the option off or no bots, nothing is evaluated and GaveUp keeps its current
            // value.
            if (!BotConfig.GiveUp.Value || Time.time < _nextCheck || BotRegistry.Bots.Count == 0) return;
            _nextCheck = Time.time + 5f;
            // Once every extraction is done the bots stop giving up.
            if (BotSenses.AllExtractionsDone()) { GaveUp = false; return; }
            bool hopeless = Hopeless(out string reason);
            if (hopeless)
            {
                _hopefulSince = -1f;
                if (_hopelessSince < 0f) _hopelessSince = Time.time;
                // If hopelessness is first seen at t=200, checks at 205 through 225 wait and the
                // one at 230 is the first past 25 seconds.
                if (!GaveUp && !_announcing && Time.time - _hopelessSince > 25f) host.StartCoroutine(Announce(reason));
            }
            else
            {
                _hopelessSince = -1f;
                if (_hopefulSince < 0f) _hopefulSince = Time.time;
                // Recovery needs more than 10 seconds of continuous non-hopeless checks.
                if (GaveUp && Time.time - _hopefulSince > 10f) Recover(BotLines.Pick(BotLines.Rally));
            }
        }

        internal static void Ordered()
        {
            BotSelfDestruct.CancelAll();
            if (!GaveUp) return;
            GaveUp = false;
            // A start 60 seconds in the future makes the elapsed time negative, so a level that
            // stays hopeless waits about 85 seconds before the next announcement.
            _hopelessSince = Time.time + 60f; // give the order time to pan out before re-evaluating
            foreach (var b in BotRegistry.Bots)
                if (b.Brain) b.Brain.OnGiveUpChanged(false);
        }

        private static bool Hopeless(out string reason)
        {
            reason = "";
            var rd = RoundDirector.instance;
            if (!rd || Time.time - _levelStart < 120f) return false; // let the dig play out first
            int extractionPoints = Mathf.Max(1, Refl.Get<int>(rd, "extractionPoints", 1));
            int done = Refl.Get<int>(rd, "extractionPointsCompleted", 0);
            // Integer division: haulGoal 9000 over 3 points with 1 done, 1000 held at an active
            // point and 500 surplus leaves owed = 2*3000 - 1000 - 500 = 4500.
            int perPoint = rd.haulGoal / extractionPoints;
            int surplus = Refl.Get<int>(rd, "extractionPointSurplus", 0);
            int held = rd.extractionPointActive ? rd.currentHaul : 0;
            float owed = Mathf.Max(0, (extractionPoints - done) * perPoint - held - surplus);
            if (owed <= 0f) return false; // nothing left to haul
            float found = KnownLootValue();
            float explored = ExploredFraction();
            int alive = 0, stuck = 0;
            if (GameDirector.instance)
                foreach (var p in GameDirector.instance.PlayerList)
                {
                    if (!p) continue;
                    alive++;
                    // Disabled or dead players count as stuck; null entries are skipped in both
                    // counts.
                    if (p.isDisabled || p.deadSet) stuck++;
                }
            float stuckFrac = alive > 0 ? (float)stuck / alive : 0f;
            // With owed 4500, the loot reason needs at least 80% explored and under 4050 found;
            // the dead reason needs 3 or more players, 60% down and under 2700 found.
            if (explored >= 0.8f && found < owed * 0.9f) { reason = "loot"; return true; }
            if (alive >= 3 && stuckFrac >= 0.6f && found < owed * 0.6f) { reason = "dead"; return true; }
            return false;
        }

        private static float KnownLootValue()
        {
            // Anything a bot has seen counts as found, plus anything the game has revealed.
            var known = new HashSet<ValuableObject>();
            foreach (var b in BotRegistry.Bots)
                if (b.Brain) foreach (var v in b.Brain.SeenLoot) if (v) known.Add(v);
            float val = 0f;
            foreach (var v in BotSenses.AllValuables())
            {
                // A valuable counts if the game marked it discovered or any bot saw it; destroyed
                // grab objects and those already in an extraction point are excluded.
                if (!v || !(v.discovered || known.Contains(v))) continue;
                var pgo = BotSenses.GrabObjectOf(v);
                if (!pgo || pgo.dead) continue;
                var rvc = v.roomVolumeCheck ? v.roomVolumeCheck : v.GetComponent<RoomVolumeCheck>();
                if (rvc && rvc.inExtractionPoint) continue; // already banked
                val += BotSenses.Value(v);
            }
            return val;
        }

        private static float ExploredFraction()
        {
            var points = BotMap.AllPoints();
            // A level with no points counts as fully explored.
            if (points.Count == 0) return 1f;
            int known = 0;
            foreach (var p in points)
            {
                if (!p) continue;
                foreach (var b in BotRegistry.Bots)
                    if (b.Brain && b.Brain.Map.KnowsPoint(p)) { known++; break; }
            }
            return (float)known / points.Count;
        }

        private static IEnumerator Announce(string reason)
        {
            _announcing = true;
            var team = new List<BotInfo>();
            foreach (var b in BotRegistry.Bots) if (b.Alive && b.Brain) team.Add(b);
            // With no living bot that has a brain, nothing is announced and GaveUp keeps its
            // current value.
            if (team.Count == 0) { _announcing = false; yield break; }
            GaveUp = true;
            Reason = reason;
            Plugin.Log.LogInfo($"RepoBots: bots gave up ({reason}).");
            var caller = team[UnityEngine.Random.Range(0, team.Count)];
            BotSpeech.Say(caller, BotLines.Pick(reason == "dead" ? BotLines.GiveUpDead : BotLines.GiveUpLoot), true);
            if (caller.Brain) caller.Brain.OnGiveUpChanged(true);
            foreach (var b in team)
            {
                if (b == caller || !b.Alive || !b.Brain) continue;
                // The 1.5–3 s delay staggers the replies. An order in the meantime ends the
                // announcement, and a bot that died or left while waiting is skipped.
                yield return new WaitForSeconds(UnityEngine.Random.Range(1.5f, 3f));
                if (!GaveUp) break;
                if (!b.Alive || !b.Brain) continue;
                // Stubborn bots refuse aloud and neither change state nor start a self-destruct.
                if (b.Brain.Stubborn) BotSpeech.Say(b, BotLines.Pick(BotLines.Stubborn), true);
                else
                {
                    BotSpeech.Say(b, BotLines.Pick(BotLines.GiveUpReply), true);
                    b.Brain.OnGiveUpChanged(true);
                    // Repliers get an 8 to 16 second fuse and the caller later gets 10 to 18, so
                    // the caller tends to go last.
                    if (BotConfig.GiveUpSelfDestruct.Value) BotSelfDestruct.Begin(b, UnityEngine.Random.Range(8f, 16f));
                }
            }
            // The caller self-destructs last, after everyone else has replied, unless an order came.
            if (GaveUp && BotConfig.GiveUpSelfDestruct.Value && !caller.Brain.Stubborn)
                BotSelfDestruct.Begin(caller, UnityEngine.Random.Range(10f, 18f));
            // Cleared after a break as well, so a later hopeless spell can announce again.
            _announcing = false;
        }

        private static void Recover(string line)
        {
            GaveUp = false;
            BotInfo talker = null;
            // Every bot's brain is told, living or not, but only the first living bot speaks the
            // rally line.
            foreach (var b in BotRegistry.Bots)
            {
                if (!b.Brain) continue;
                b.Brain.OnGiveUpChanged(false);
                if (talker == null && b.Alive) talker = b;
            }
            if (talker != null) BotSpeech.Say(talker, line, true);
        }
    }
}
