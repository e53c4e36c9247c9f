using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Coordination between bots. The game has no group AI at all, so ten bots standing
    /// in one corridor and three headings of five minutes apiece is what this adds on top.
    ///
    /// Three things, all deliberately cheap:
    ///  1. Divide the labyrinth once in a while - exploring bots are sent off in different
    ///     directions for a few minutes.
    ///  2. Bias any spot anyone wants toward somewhere else - spots near other bots, or
    ///     already targeted by another bot, score lower.
    ///  3. Nothing else. No wire formats, no new multiplayer surface; every bot is already
    ///     this machine's own.
    /// </summary>
    internal static class BotSquad
    {
        /// <summary>
        /// Keyed by SteamId, or by Name when a bot has none; Bias looks headings up by the same
        /// key, so the two must stay in step.
        /// </summary>
        private static readonly Dictionary<string, float> Headings = new Dictionary<string, float>();
        private static bool _split;
        private static float _splitUntil;
        private static float _nextDecision;
        private static int _level;
        private static float _baseAngle;
        private static Vector3 _center;

        internal static bool Split { get { return _split; } }

        /// <summary>Once a frame, from the manager's tick. Host-only side.</summary>
        internal static void Tick(MonoBehaviour host)
        {
            // Bots live only on the host, so clients never coordinate and never announce a split.
            if (!BotNet.IsHost || !SemiFunc.RunIsLevel()) return;

            // A new level generator instance means a new level: drop the old split and headings,
            // and wait 20 to 45 seconds before the first decision.
            int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (level != _level)
            {
                _level = level;
                _split = false;
                Headings.Clear();
                _center = LevelCenter();
                _nextDecision = Time.time + Random.Range(20f, 45f);
            }

            // An expired split is ended with a spoken regroup call before any new decision is
            // made.
            if (_split && Time.time > _splitUntil) EndSplit(true);

            if (!BotConfig.SplitUp.Value || _split || Time.time < _nextDecision) return;
            // The next decision is booked before the checks below, so a failed check still waits
            // 120 to 240 seconds instead of retrying every frame.
            _nextDecision = Time.time + Random.Range(120f, 240f);

            List<BotInfo> explorers = Explorers();
            // Splitting needs at least two explorers to make more than one spoke.
            if (explorers.Count < 2) return;
            if (BotSenses.AllExtractionsDone()) return;     // nothing left to find by splitting up
            if (Random.value > BotConfig.SplitChance.Value) return;

            // Runs as a coroutine so the call, the replies and the spacing between them play out
            // over several seconds.
            host.StartCoroutine(StartSplit(explorers));
        }

        private static List<BotInfo> Explorers()
        {
            List<BotInfo> l = new List<BotInfo>();
            foreach (BotInfo b in BotRegistry.Bots)
                if (b.Alive && b.Brain && b.Brain.Mode == BotMode.Loot && b.Brain.CanChat) l.Add(b);
            return l;
        }

        private static IEnumerator StartSplit(List<BotInfo> team)
        {
            _split = true;
            // The split lasts 100 to 200 seconds, counted from when it starts, not from when the
            // last bot heads off.
            _splitUntil = Time.time + Random.Range(100f, 200f);
            _baseAngle = Random.Range(0f, 360f);
            Headings.Clear();

            // Spokes in the order they happen to be standing, so each goes the way round
            // they already are instead of crossing paths.
            team.Sort((a, b) => AngleFromCenter(a).CompareTo(AngleFromCenter(b)));
            // The spokes start at the first bot's own angle. With 4 bots standing at 10, 100, 190
            // and 280 degrees, the headings are 10, 100, 190 and 280, so each keeps roughly its
            // own side.
            _baseAngle = AngleFromCenter(team[0]);
            for (int i = 0; i < team.Count; i++)
                Headings[team[i].SteamId ?? team[i].Name] = _baseAngle + i * 360f / team.Count;

            Plugin.Debug($"Bots split up ({team.Count}) for {_splitUntil - Time.time:0}s");

            // A random explorer makes the call; the others answer it one by one.
            BotInfo caller = team[Random.Range(0, team.Count)];
            BotSpeech.Say(caller, BotLines.Pick(BotLines.SplitCall), true);
            yield return new WaitForSeconds(2.5f);

            foreach (BotInfo b in team)
            {
                // The team list was taken before the 2.5 second wait, so bots that died meanwhile
                // are skipped.
                if (b == caller || !b.Alive) continue;
                BotSpeech.Say(b, BotLines.Pick(BotLines.SplitReply), true);
                if (b.Brain) b.Brain.OnSplit();     // pick a spot now
                yield return new WaitForSeconds(Random.Range(1.5f, 2.5f));
            }
            // The caller heads off last, after everyone has answered.
            if (caller.Brain) caller.Brain.OnSplit();
        }

        private static void EndSplit(bool announce)
        {
            _split = false;
            Headings.Clear();
            if (!announce) return;
            List<BotInfo> l = Explorers();
            if (l.Count > 0) BotSpeech.Say(l[Random.Range(0, l.Count)], BotLines.Pick(BotLines.Regroup), true);
        }

        private static float AngleFromCenter(BotInfo b)
        {
            // Only x and z count, so height differences between floors never change a bot's spoke.
            Vector3 d = b.Avatar.transform.position - _center;
            // The arguments are Atan2(x, z), so 0 degrees points along +z and angles grow toward
            // +x, matching Unity's yaw.
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>The average of the level's points - the point each bot walks away from.</summary>
        private static Vector3 LevelCenter()
        {
            List<LevelPoint> l = BotMap.AllPoints();
            // With no level points the truck's position stands in as the centre, or the origin if
            // there is no truck.
            if (l.Count == 0) return LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck
                ? LevelGenerator.Instance.LevelPathTruck.transform.position : Vector3.zero;

            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (LevelPoint p in l)
                if (p) { sum += p.transform.position; n++; }
            return n > 0 ? sum / n : Vector3.zero;
        }

        /// <summary>
        /// How attractive going to <paramref name="spot"/> is for this bot right now - a small
        /// penalty when someone is already there, and a generous bonus for heading the way the
        /// team agreed to split. Small numbers on purpose: distance and Push order still win.
        /// </summary>
        internal static float Bias(BotInfo me, Vector3 spot)
        {
            float score = 0f;

            float heading;
            if (_split && Headings.TryGetValue(me.SteamId ?? me.Name, out heading))
            {
                Vector3 to = spot - _center;
                to.y = 0f;
                // Spots within 3m of the centre have no real direction, so they get no heading
                // score.
                if (to.magnitude > 3f)
                {
                    float a = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    float off = Mathf.Abs(Mathf.DeltaAngle(a, heading));
                    // The score is linear in the angle off the spoke: 0 off gives +22.5, 90 off
                    // gives 0, and 180 off gives -22.5.
                    score += (90f - off) * 0.25f;       // up to 22 toward the spoke, minus off it
                }
            }

            foreach (BotInfo o in BotRegistry.Bots)
            {
                if (o == me || !o.Alive || !o.Brain) continue;
                // Penalties add up per bot, so two bots within 8m of a spot cost 12, and one bot
                // both standing there and heading there costs 16.
                if (Vector3.Distance(o.Avatar.transform.position, spot) < 8f) score -= 6f;      // already there
                if (Vector3.Distance(o.Brain.ExploreTarget, spot) < 8f) score -= 10f;           // another bot is going
            }

            return score;
        }
    }
}
