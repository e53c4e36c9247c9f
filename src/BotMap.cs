/*
 * Tracks, for one bot, which level navigation points it knows and when it last stood at them, and
 * answers routing and exploration queries over that set. A single static adjacency graph is built
 * per level from each point's ConnectedPoints field, read by reflection, or from points closer
 * than 13 units when no such links turn up. The per-bot sets are wiped whenever the level
 * generator instance changes. LearnStart seeds knowledge at spawn and Observe grows it every tick.
 * Route and PickExploreTarget then search through known points only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    // The map the bots actually know. The level's navigation graph is LevelPoint objects with
    // ConnectedPoints lists. A bot walks connection to connection, and a destination only counts
    // once its nearest node is known. Known = everything inside any room the bot has entered or
    // seen a point of, plus every LevelPoint revealed by walking near it. Exploring is organised
    // by those rooms.
    internal sealed class BotMap
    {
        /// <summary>
        /// Instance ID of the level generator the per-bot sets belong to, compared by CheckLevel;
        /// when no generator exists the ID used is 0.
        /// </summary>
        private int _levelId;

        // --- static graph cache: Node -> ConnectedPoints ---
        private static FieldInfo _connectedField, _roomField;
        private static bool _fieldsLooked;
        /// <summary>
        /// Adjacency lists shared by every bot; _graphLevel holds the generator ID they were built
        /// for, so Graph rebuilds after a level change.
        /// </summary>
        private static Dictionary<LevelPoint, List<LevelPoint>> _graph;
        private static int _graphLevel;

        /// <summary>
        /// Points this bot may route through; rooms in _knownRooms have already had all their
        /// points added, so the full scan in LearnPoint runs once per room.
        /// </summary>
        private readonly HashSet<LevelPoint> _known = new HashSet<LevelPoint>();
        private readonly HashSet<object> _knownRooms = new HashSet<object>();
        /// <summary>
        /// Time.time when the bot last stood at or marked each point, used to penalise recently
        /// visited exploration goals.
        /// </summary>
        private readonly Dictionary<LevelPoint, float> _visited = new Dictionary<LevelPoint, float>();

        internal int KnownCount => _known.Count;
        /// <summary>
        /// True when the generator has at least one path point; with none, Knows treats every spot
        /// as known and Route goes straight to the destination.
        /// </summary>
        internal static bool HasGraph => AllPoints().Count > 0;

        internal static List<LevelPoint> AllPoints()
        {
            var gen = LevelGenerator.Instance;
            // Hands back the generator's own list when present, otherwise an empty list, so
            // callers can loop without null checks.
            return gen != null && gen.LevelPathPoints != null ? gen.LevelPathPoints : new List<LevelPoint>();
        }

        private static void LookFields()
        {
            if (_fieldsLooked) return;
            // The flag is set before the lookup, so a missing field is warned about once per
            // process rather than on every call.
            _fieldsLooked = true;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _connectedField = typeof(LevelPoint).GetField("ConnectedPoints", F);
            _roomField = typeof(LevelPoint).GetField("Room", F);
            if (_connectedField == null)
                Plugin.Log.LogWarning("LevelPoint.ConnectedPoints not found; bot maps use distance between points instead.");
        }

        private static object RoomOf(LevelPoint p)
        {
            if (!p) return null;
            LookFields();
            if (_roomField == null) return null;
            try
            {
                object r = _roomField.GetValue(p);
                var u = r as UnityEngine.Object;
                // A Unity object that has been destroyed reads as null here, while any other
                // non-null value is returned as is.
                return !ReferenceEquals(u, null) && !u ? null : r;
            }
            catch (Exception) { return null; }
        }

        private static Dictionary<LevelPoint, List<LevelPoint>> Graph()
        {
            // The cached graph is reused while the generator ID matches; a new level, or going
            // from a generator to none, forces a rebuild.
            int lvl = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (_graph != null && lvl == _graphLevel) return _graph;
            _graphLevel = lvl;
            LookFields();
            var graph = new Dictionary<LevelPoint, List<LevelPoint>>();

            // Adds an undirected edge, ignoring self-links, duplicates and any point outside
            // LevelPathPoints, so stray ConnectedPoints entries are dropped.
            void Link(LevelPoint a, LevelPoint b)
            {
                if (!a || !b || a == b || !graph.ContainsKey(a) || !graph.ContainsKey(b)) return;
                if (!graph[a].Contains(b)) graph[a].Add(b);
                if (!graph[b].Contains(a)) graph[b].Add(a);
            }

            var all = AllPoints();
            foreach (var p in all) if (p) graph[p] = new List<LevelPoint>();
            // Becomes true once any ConnectedPoints entry is a LevelPoint; if none is, the
            // distance fallback below builds every edge instead.
            bool real = false;
            if (_connectedField != null)
            {
                foreach (var p in all)
                {
                    if (!p) continue;
                    try
                    {
                        var list = _connectedField.GetValue(p) as System.Collections.IList;
                        if (list == null) continue;
                        foreach (var o in list)
                            if (o is LevelPoint q) { Link(p, q); real = true; }
                    }
                    catch (Exception) { }
                }
            }
            // Compares every ordered pair, so n points cost n*n distance checks; points 10 units
            // apart link, 14 apart do not.
            if (!real)
            {
                // No ConnectedPoints: near points count as linked.
                foreach (var a in all)
                    foreach (var b in all)
                        if (a && b && a != b && Vector3.Distance(a.transform.position, b.transform.position) < 13f)
                            Link(a, b);
            }
            _graph = graph;
            return graph;
        }

        private void CheckLevel()
        {
            int lvl = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (lvl == _levelId) return;
            _levelId = lvl;
            // Stale points from the previous level would otherwise still count as known and
            // visited.
            _known.Clear(); _knownRooms.Clear(); _visited.Clear();
        }

        // Just spawned: only the truck and the points near the spawn are known.
        internal void LearnStart(Vector3 spawn)
        {
            // Learning the truck point also pulls in its whole room; then points flagged Truck or
            // within 12 units of the spawn are added.
            CheckLevel();
            var gen = LevelGenerator.Instance;
            if (gen && gen.LevelPathTruck) LearnPoint(gen.LevelPathTruck);
            foreach (var p in AllPoints())
                if (p && (p.Truck || Vector3.Distance(p.transform.position, spawn) < 12f)) LearnPoint(p);
        }

        private void LearnPoint(LevelPoint p)
        {
            // HashSet.Add returns false for a point already known, so repeats cost nothing and its
            // room is not rescanned.
            if (!p || !_known.Add(p)) return;
            var room = RoomOf(p);
            // Other points of a newly seen room go straight into _known rather than through
            // LearnPoint, since they share this room and need no further expansion.
            if (room != null && _knownRooms.Add(room))
            {
                // first time in this room: the whole room is mapped
                foreach (var q in AllPoints()) if (q && RoomOf(q) == room) _known.Add(q);
            }
        }

        // Called every brain tick with where the bot is and where its eyes are.
        internal void Observe(Vector3 feet, Vector3 eye, int visionMask)
        {
            CheckLevel();
            foreach (var p in AllPoints())
            {
                if (!p) continue;
                Vector3 pos = p.transform.position;
                float distFeet = Vector3.Distance(feet, pos);
                // Within 4 units the point is learned and stamped visited, whether or not it was
                // known before.
                if (distFeet < 4f) { LearnPoint(p); _visited[p] = Time.time; continue; }
                if (distFeet > 11f || _known.Contains(p)) continue;
                // Between 4 and 11 units an unknown point is learned only if a ray from the eye to
                // 1.2 units above it hits nothing on visionMask, with triggers ignored.
                Vector3 to = pos + Vector3.up * 1.2f - eye;
                if (!Physics.Raycast(eye, to.normalized, to.magnitude, visionMask, QueryTriggerInteraction.Ignore))
                    LearnPoint(p);
            }
        }

        /// <summary>
        /// Linear scan in which maxDistance is exclusive: with 10, a point exactly 10 away is not
        /// returned, and null comes back when nothing is closer.
        /// </summary>
        internal LevelPoint Nearest(Vector3 pos, bool knownOnly, float maxDistance = 9999f)
        {
            LevelPoint best = null;
            float bestD = maxDistance;
            foreach (var p in AllPoints())
            {
                if (!p || (knownOnly && !_known.Contains(p))) continue;
                float d = Vector3.Distance(pos, p.transform.position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        // A destination counts as real once its nearest node is known.
        internal bool Knows(Vector3 pos)
        {
            if (!HasGraph) return true;
            // The nearest point of any kind within 10 units decides, so a known point a little
            // farther away cannot vouch for an unknown node's area.
            var n = Nearest(pos, false, 10f);
            if (n != null) return _known.Contains(n);
            return Nearest(pos, true, 6f) != null; // off-graph spot: walked-to points count
        }

        // Path over known nodes plus the endpoint. Null when the destination is unknown or
        // can't be reached through known nodes.
        internal List<Vector3> Route(Vector3 from, Vector3 to)
        {
            if (!HasGraph) return new List<Vector3> { to };
            if (!Knows(to)) return null;
            // Both ends snap to the closest known point within 15 units; if either is missing
            // there is no route.
            var start = Nearest(from, true, 15f);
            var end = Nearest(to, true, 15f);
            if (!start || !end) return null;
            var points = new List<Vector3>();
            // When both ends share a node, the path is just the destination itself.
            if (start == end) { points.Add(to); return points; }
            var graph = Graph();
            var came = new Dictionary<LevelPoint, LevelPoint>();
            var queue = new Queue<LevelPoint>();
            // Breadth-first search over known neighbours only, so the chain has the fewest hops,
            // not the shortest length; start maps to null so the backtrack stops there.
            queue.Enqueue(start); came[start] = null;
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                if (at == end) break;
                if (!graph.TryGetValue(at, out var nb)) continue;
                foreach (var n in nb)
                    if (n && !came.ContainsKey(n) && _known.Contains(n)) { came[n] = at; queue.Enqueue(n); }
            }
            if (!came.ContainsKey(end)) return null;
            var chain = new List<LevelPoint>();
            // Follows predecessors from end to start and reverses them; for start A, then B, then
            // end C the result is A, B, C and then the exact destination.
            for (var at = end; at != null; at = came[at]) chain.Add(at);
            chain.Reverse();
            foreach (var p in chain) points.Add(p.transform.position);
            points.Add(to);
            return points;
        }

        // Exploration goal, scored away from visited/dangerous spots. `bias` lets a caller
        // lean toward the right part of the map.
        internal LevelPoint PickExploreTarget(Vector3 from, Func<Vector3, bool> dangerous,
            Func<Vector3, float> bias = null)
        {
            CheckLevel();
            var graph = Graph();
            LevelPoint best = null;
            float bestScore = float.MinValue;
            // door-first: prefer points adjacent to the known frontier
            var frontier = new HashSet<LevelPoint>();
            foreach (var p in _known)
            {
                if (!p || !graph.TryGetValue(p, out var nb)) continue;
                foreach (var n in nb) if (n && !_known.Contains(n)) frontier.Add(n);
            }
            var candidates = frontier.Count > 0 ? (IEnumerable<LevelPoint>)frontier : _known;
            foreach (var p in candidates)
            {
                if (!p) continue;
                Vector3 pos = p.transform.position;
                float d = Vector3.Distance(from, pos);
                // Points under 3 units away are skipped so the goal is never where the bot already
                // stands.
                if (d < 3f) continue;
                // Each unit of distance costs 0.6 and up to 12 is random; a point 20 away visited
                // 30 seconds ago scores -12 + random - 60, minus another 60 if dangerous.
                float s = -d * 0.6f + UnityEngine.Random.Range(0f, 12f);
                if (_visited.TryGetValue(p, out float t)) s -= Mathf.Max(0f, 90f - (Time.time - t));
                if (dangerous != null && dangerous(pos)) s -= 60f;
                if (bias != null) s += bias(pos);
                if (s > bestScore) { bestScore = s; best = p; }
            }
            // Null when there are no candidates or all lie within 3 units.
            return best;
        }

        internal bool KnowsPoint(LevelPoint p) => p && _known.Contains(p);
        /// <summary>
        /// Lets callers stamp a point without standing near it, feeding the same visited penalty.
        /// </summary>
        internal void MarkVisited(LevelPoint p) { if (p) _visited[p] = Time.time; }
    }
}
