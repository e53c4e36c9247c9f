/*
 * Gives bots their picture of the level: cached lists of valuables, extraction points and enemies,
 * filters over them (loot worth taking, the extraction point to head for, a fallen teammate's
 * head, the nearest human), and the sight checks behind threat detection. Each cache is rescanned
 * on its own timer and loses destroyed entries on every call. Valuables and extractions are also
 * wiped when the LevelGenerator instance changes. NearestThreat combines ActiveEnemies with InView
 * and CanSee, and CanSee raycasts against VisionMask, which is built once per level. Discover
 * looks up the game's method by reflection the first time it is needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// What a bot perceives: cached valuables, extraction points and enemies, threats inside its view
    /// cone, and line of sight against the vision-obstructing layers.
    /// </summary>
    internal static class BotSenses
    {
        // ---------------------------------------------------------------- caches

        private static readonly List<ValuableObject> Valuables = new List<ValuableObject>();
        /// <summary>
        /// Starts at 0, so the first call scans at once.
        /// </summary>
        private static float _nextValuableRefresh;

        private static readonly List<ExtractionPoint> Extractions = new List<ExtractionPoint>();
        private static float _nextExtractionRefresh;

        /// <summary>
        /// Instance ID of the LevelGenerator the caches were filled under; 0 stands for no
        /// generator.
        /// </summary>
        private static int _levelId;

        private static void CheckLevel()
        {
            // Runs at the start of both getters; a different generator empties both caches and
            // zeroes their timers, so the getter rescans at once.
            int id = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (id == _levelId) return;
            _levelId = id;
            Valuables.Clear();
            Extractions.Clear();
            _nextValuableRefresh = 0f;
            _nextExtractionRefresh = 0f;
        }

        internal static List<ValuableObject> AllValuables()
        {
            CheckLevel();
            if (Time.time >= _nextValuableRefresh)
            {
                // Scans the scene at most every 1.5 s; between scans the same list is returned,
                // minus destroyed objects.
                _nextValuableRefresh = Time.time + 1.5f;
                Valuables.Clear();
                Valuables.AddRange(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
            }
            Valuables.RemoveAll(v => !v); // destroyed ones leave gaps behind
            // This is the shared cache itself, cleared and refilled in place on the next scan.
            return Valuables;
        }

        internal static List<ExtractionPoint> AllExtractions()
        {
            CheckLevel();
            // An empty cache forces a scan on every call, so points that show up later are found
            // without waiting the 5 s.
            if (Time.time >= _nextExtractionRefresh || Extractions.Count == 0)
            {
                _nextExtractionRefresh = Time.time + 5f;
                Extractions.Clear();
                Extractions.AddRange(UnityEngine.Object.FindObjectsOfType<ExtractionPoint>());
            }
            Extractions.RemoveAll(e => !e);
            return Extractions;
        }

        internal static PhysGrabObject GrabObjectOf(ValuableObject v)
        {
            if (!v) return null;
            // Falls back to GetComponent when the field isn't set.
            return v.physGrabObject ? v.physGrabObject : v.GetComponent<PhysGrabObject>();
        }

        // ---------------------------------------------------------------- loot

        internal static bool IsLootCandidate(ValuableObject v, PlayerAvatar bot)
        {
            // A candidate is a live, active grab object nobody holds, light enough, outside
            // extraction points, the truck and carts. Example: with MaxCarryMass 5 and AskForHelp
            // on, 12 passes and 16 fails; with it off, both fail. No rigidbody passes the weight
            // test.
            PhysGrabObject pgo = GrabObjectOf(v);
            if (!pgo || pgo.dead || !pgo.gameObject.activeInHierarchy) return false;
            if (pgo.playerGrabbing.Count > 0) return false; // someone is holding it
            // too heavy to carry alone; with asking for help on, up to 15
            if (pgo.rb && pgo.rb.mass > BotConfig.MaxCarryMass.Value && (!BotConfig.AskForHelp.Value || pgo.rb.mass > 15f)) return false;
            RoomVolumeCheck rv = v.roomVolumeCheck ? v.roomVolumeCheck : v.GetComponent<RoomVolumeCheck>();
            if (rv && (rv.inExtractionPoint || rv.inTruck)) return false;        // already worth points
            if (pgo.impactDetector && pgo.impactDetector.inCart) return false;   // already in a cart
            return true;
        }

        internal static float Value(ValuableObject v) => v ? v.dollarValueCurrent : 0f;

        internal static bool IsHeavy(ValuableObject v)
        {
            PhysGrabObject pgo = GrabObjectOf(v);
            // Ignores AskForHelp, so an object can be heavy and still a loot candidate when help
            // may be asked.
            return pgo && pgo.rb && pgo.rb.mass > BotConfig.MaxCarryMass.Value;
        }

        // ---------------------------------------------------------------- extraction

        internal static bool IsExtractionState(ExtractionPoint e, ExtractionPoint.State s) => e && e.currentState == s;

        /// <summary>
        /// A live point to head for: the round's one active point, else the nearest idle, unlocked point
        /// that isn't the shop.
        /// </summary>
        internal static ExtractionPoint TargetExtraction(Vector3 from, out bool needsActivation)
        {
            needsActivation = false;
            RoundDirector rd = RoundDirector.instance;
            // While the round has an active point, only that one counts: it is returned when
            // Active or Complete, and otherwise null comes back with no fallback to other points.
            if (rd && rd.extractionPointActive && rd.extractionPointCurrent)
            {
                ExtractionPoint cur = rd.extractionPointCurrent;
                if (cur.currentState == ExtractionPoint.State.Active || cur.currentState == ExtractionPoint.State.Complete)
                    return cur;
                return null; // in some other state - nothing useful to do with it
            }

            ExtractionPoint best = null;
            float bestSq = float.MaxValue;
            // Otherwise the nearest idle point by squared distance, which orders points just like
            // real distance without a square root.
            foreach (ExtractionPoint e in AllExtractions())
            {
                if (e.isLocked || e.isShop) continue;
                if (e.currentState != ExtractionPoint.State.Idle) continue; // done ones are out of it
                float sq = (e.transform.position - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = e; }
            }
            // So needsActivation is false whenever null is returned.
            needsActivation = best != null;
            return best;
        }

        internal static bool AllExtractionsDone()
        {
            RoundDirector rd = RoundDirector.instance;
            return rd && rd.allExtractionPointsCompleted;
        }

        internal static Vector3 TruckPosition(BotInfo bot)
        {
            // Falls back to the bot's spawn position when the level has no truck path object.
            if (LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
                return LevelGenerator.Instance.LevelPathTruck.transform.position;
            return bot.SpawnPosition;
        }

        // ---------------------------------------------------------------- rescuing a fallen teammate

        /// <summary>
        /// The nearest disabled player whose death head is triggered, not in an extraction point, active
        /// and not being carried by anyone.
        /// </summary>
        internal static PlayerAvatar DeadTeammateWithHead(Vector3 from, out PhysGrabObject head)
        {
            head = null;
            PlayerAvatar best = null;
            float bestSq = float.MaxValue;
            if (!GameDirector.instance) return null;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || !p.isDisabled) continue;
                PlayerDeathHead dh = p.playerDeathHead;
                if (!dh || !dh.triggered || dh.inExtractionPoint) continue;
                PhysGrabObject pgo = dh.physGrabObject;
                // Heads someone is already holding are skipped, so a bot never goes for a head in
                // another player's hands.
                if (!pgo || !pgo.gameObject.activeInHierarchy || pgo.playerGrabbing.Count > 0) continue;

                float sq = (pgo.transform.position - from).sqrMagnitude;
                // head is only set together with best, so it stays null whenever null is returned.
                if (sq < bestSq) { bestSq = sq; best = p; head = pgo; }
            }
            return best;
        }

        internal static PlayerAvatar NearestHuman(Vector3 from, float maxDist)
        {
            PlayerAvatar best = null;
            // maxDist is an exclusive bound: a human exactly that far away isn't returned. Bots
            // and disabled players are skipped.
            float bestDist = maxDist;
            if (!GameDirector.instance) return null;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled || BotRegistry.IsBot(p)) continue;
                float dist = Vector3.Distance(from, p.transform.position);
                if (dist < bestDist) { bestDist = dist; best = p; }
            }
            return best;
        }

        // ---------------------------------------------------------------- enemies

        private static readonly List<Enemy> Enemies = new List<Enemy>();
        private static float _nextEnemyRefresh;

        internal static List<Enemy> ActiveEnemies()
        {
            // Scans at most once a second.
            if (Time.time >= _nextEnemyRefresh)
            {
                _nextEnemyRefresh = Time.time + 1f;
                Enemies.Clear();
                foreach (Enemy e in UnityEngine.Object.FindObjectsOfType<Enemy>())
                {
                    if (!e || !e.gameObject.activeInHierarchy) continue;
                    // An exception while reading EnemyParent keeps the enemy in the list.
                    try { EnemyParent p = e.EnemyParent; if (p && !p.Spawned) continue; } catch (Exception) { } // not spawned yet
                    Enemies.Add(e);
                }
            }
            // Between scans, destroyed or deactivated enemies are still removed on every call.
            Enemies.RemoveAll(e => !e || !e.gameObject.activeInHierarchy);
            return Enemies;
        }

        /// <summary>
        /// The center transform if set, otherwise the root position.
        /// </summary>
        private static Vector3 EnemyPos(Enemy e) =>
            e.CenterTransform ? e.CenterTransform.position : e.transform.position;

        /// <summary>
        /// The nearest enemy the bot reacts to: one it can see inside DangerRadius within a 150° cone,
        /// anything closer than 4 m, or one targeting it inside SafeRadius. Disguised enemies are ignored
        /// unless they target the bot or are within 2.5 m.
        /// </summary>
        internal static bool NearestThreat(PlayerAvatar bot, Vector3 eye, float yaw, out Threat threat)
        {
            threat = default(Threat);
            float bestDist = float.MaxValue;
            bool found = false;
            foreach (Enemy e in ActiveEnemies())
            {
                Vector3 pos = EnemyPos(e);
                float dist = Vector3.Distance(eye, pos);
                // Checked before anything else. Example: with SafeRadius 10, an enemy 13 m away
                // goes on to the other tests and one 15 m away doesn't.
                if (dist > BotConfig.SafeRadius.Value + 4f) continue;

                bool targetingMe = false;
                // If reading the target throws, the enemy counts as not targeting the bot.
                try { targetingMe = e.TargetPlayerAvatar == bot; } catch (Exception) { }
                if (!targetingMe && dist > 2.5f && FellowDroid.Disguised(e)) continue;

                Transform root = e.transform;
                // The distance and cone tests come first, so the raycast only runs when both pass;
                // hits on any child of the enemy's root count as seeing it.
                bool seen = dist < BotConfig.DangerRadius.Value && InView(eye, yaw, pos, 150f) && CanSee(eye, pos, root);
                bool close = dist < 4f;
                bool hunted = targetingMe && dist < BotConfig.SafeRadius.Value;
                if (!seen && !close && !hunted) continue;

                // Among qualifying enemies the closest wins, whichever of the three reasons it
                // qualified by.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    found = true;
                    threat = new Threat { Enemy = e, Position = pos, Distance = dist, TargetingMe = targetingMe };
                }
            }
            return found;
        }

        internal static bool NearestEnemy(Vector3 point, float radius, out Vector3 at)
        {
            // Unlike NearestThreat, this ignores sight and targeting and skips every disguised
            // enemy; radius is an exclusive bound and at stays zero when nothing is found.
            at = default(Vector3);
            float bestDist = radius;
            bool found = false;
            foreach (Enemy e in ActiveEnemies())
            {
                if (FellowDroid.Disguised(e)) continue;
                Vector3 pos = EnemyPos(e);
                float dist = Vector3.Distance(point, pos);
                if (dist < bestDist) { bestDist = dist; at = pos; found = true; }
            }
            return found;
        }

        internal static bool AnyEnemyWithin(Vector3 point, float radius)
        {
            // Same filter as NearestEnemy, but returns at the first match.
            foreach (Enemy e in ActiveEnemies())
                if (Vector3.Distance(point, EnemyPos(e)) < radius && !FellowDroid.Disguised(e)) return true;
            return false;
        }

        /// <summary>
        /// 0 means not built yet, which VisionMask checks along with the level.
        /// </summary>
        private static int _visionMask;
        private static int _visionLevel;

        /// <summary>
        /// The bot's body mask without any player, enemy, ignore or trigger layer, plus the game's vision
        /// obstruct mask; never empty. Cached per level.
        /// </summary>
        internal static int VisionMask()
        {
            int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            // Rebuilt only when the level instance changes.
            if (_visionMask != 0 && level == _visionLevel) return _visionMask;
            _visionLevel = level;
            int mask = BotBody.Mask();
            // Clears every layer whose name contains player, enemy, ignore or trigger, in any
            // case, so bodies and trigger volumes don't block sight lines; unnamed layers give an
            // empty name and stay set.
            for (int layer = 0; layer < 32; layer++)
            {
                string name = LayerMask.LayerToName(layer).ToLowerInvariant();
                if (name.Contains("player") || name.Contains("enemy") || name.Contains("ignore") || name.Contains("trigger"))
                    mask &= ~(1 << layer);
            }
            int obstruct = 0;
            // If the game call throws, only the reduced body mask is used.
            try { obstruct = SemiFunc.LayerMaskGetVisionObstruct(); } catch (Exception) { }
            _visionMask = mask | obstruct;
            // An empty mask would let every ray pass through everything, so it falls back to all
            // layers except layer 2, Unity's Ignore Raycast layer.
            if (_visionMask == 0) _visionMask = ~(1 << 2);
            return _visionMask;
        }

        internal static bool InView(Vector3 eye, float yaw, Vector3 target, float fovDegrees)
        {
            Vector3 flat = target - eye;
            flat.y = 0f;
            // Only the horizontal direction is compared; a target within 0.1 m horizontally, such
            // as straight above or below, always counts as in view.
            if (flat.sqrMagnitude < 0.01f) return true;
            // Atan2(x, z) gives a yaw where 0° faces +Z. Example: yaw 0 and a target at (1, 0, 1)
            // give 45°, inside half of 150°, which is 75°.
            float delta = Mathf.Abs(Mathf.DeltaAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg));
            return delta <= fovDegrees * 0.5f;
        }

        internal static bool CanSee(Vector3 eye, Vector3 target, Transform targetRoot)
        {
            Vector3 dir = target - eye;
            float dist = dir.magnitude;
            // Under 0.05 m no ray is cast and the target counts as visible.
            if (dist < 0.05f) return true;
            if (!Physics.Raycast(eye, dir / dist, out RaycastHit hit, dist, VisionMask(), QueryTriggerInteraction.Ignore)) return true;
            // A hit counts only when it is the target root or one of its children; a null root
            // makes any hit block.
            return targetRoot && hit.transform && (hit.transform == targetRoot || hit.transform.IsChildOf(targetRoot));
        }

        private static MethodInfo _discover;
        private static object _discoverArg;
        /// <summary>
        /// Set after the first lookup, so a missing method is searched for only once and Discover
        /// then does nothing.
        /// </summary>
        private static bool _discoverLooked;

        /// <summary>
        /// Calls the game's ValuableObject.Discover (found once by reflection) with the enum's first value.
        /// </summary>
        internal static void Discover(ValuableObject v)
        {
            if (!v || v.discovered) return;
            if (!_discoverLooked)
            {
                _discoverLooked = true;
                // Non-public methods are searched too; the first one matching the name and a
                // single enum parameter is used.
                foreach (MethodInfo m in typeof(ValuableObject).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name == "Discover" && ps.Length == 1 && ps[0].ParameterType.IsEnum)
                    {
                        _discover = m;
                        // The enum value whose underlying number is 0.
                        _discoverArg = Enum.ToObject(ps[0].ParameterType, 0);
                        break;
                    }
                }
            }
            if (_discover == null) return;
            // Failures are logged at debug level and otherwise ignored.
            try { _discover.Invoke(v, new object[] { _discoverArg }); }
            catch (Exception ex) { Plugin.Debug("Discover failed: " + ex.Message); }
        }

        /// <summary>
        /// Filled by NearestThreat; left at its default when no threat is found.
        /// </summary>
        internal struct Threat
        {
            internal Enemy Enemy;
            internal Vector3 Position;
            internal float Distance;      // from the bot's eye
            internal bool TargetingMe;    // the enemy's target is this bot
        }
    }
}
