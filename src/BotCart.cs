using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Knowledge about the game's cart, centralised so the driving and the looting
    /// agree on where it is and what it is doing.
    /// </summary>
    internal static class BotCart
    {
        private const BindingFlags Inst = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        private static readonly List<PhysGrabCart> Carts = new List<PhysGrabCart>();
        private static readonly Dictionary<PhysGrabCart, BotInfo> Drivers = new Dictionary<PhysGrabCart, BotInfo>();
        private static readonly Dictionary<PhysGrabCart, float> BlockedUntil = new Dictionary<PhysGrabCart, float>();
        private static float _nextRefresh;
        private static int _level;

        // Cached reflection into PhysGrabber/PhysGrabCart internals.
        private static FieldInfo _pressTimer;
        private static FieldInfo _grabPoint;
        private static FieldInfo _forcesDisabled;
        private static FieldInfo _beingPulled;
        private static bool _pushLooked;

        // ---- finding ---------------------------------------------------------------------

        internal static List<PhysGrabCart> All()
        {
            // The level check comes first, so claims and blocks from a previous level never
            // survive into the next.
            int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (level != _level)
            {
                _level = level;
                Carts.Clear();
                Drivers.Clear();
                BlockedUntil.Clear();
                _nextRefresh = 0f;
            }

            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + 3f;
                Carts.Clear();
                // The scene is scanned at most every 3 seconds; between scans, destroyed carts are
                // removed below.
                Carts.AddRange(UnityEngine.Object.FindObjectsOfType<PhysGrabCart>());
            }

            Carts.RemoveAll(c => !c);
            return Carts;
        }

        internal static PhysGrabObject Body(PhysGrabCart cart)
        {
            return cart ? cart.GetComponent<PhysGrabObject>() : null;
        }

        /// <summary>
        /// Any transform field on the cart, trying each name in turn. GetField returns null
        /// when a field is missing, and the name varies between game versions.
        /// </summary>
        private static Transform TransformField(PhysGrabCart cart, params string[] names)
        {
            foreach (string name in names)
            {
                FieldInfo f = typeof(PhysGrabCart).GetField(name, Inst);
                if (f != null && f.GetValue(cart) is Transform t && t) return t;
            }
            return null;
        }

        /// <summary>Where to put a hand to push it - the cart's own grab point.</summary>
        internal static Vector3 Handle(PhysGrabCart cart)
        {
            // Handle tries handlePoint first, but PressHandle tries cartGrabPoint first.
            Transform h = TransformField(cart, "handlePoint", "cartGrabPoint");
            // The fallback is 0.8m behind the cart along its forward axis and 0.8m up.
            return h ? h.position : cart.transform.position - cart.transform.forward * 0.8f + Vector3.up * 0.8f;
        }

        /// <summary>Where the bed is - inside the cart, above the floor.</summary>
        internal static Vector3 Inside(PhysGrabCart cart)
        {
            Transform t = TransformField(cart, "inCart");
            return t ? t.position : cart.transform.position + Vector3.up * 0.6f;
        }

        internal static bool IsSmall(PhysGrabCart cart)
        {
            FieldInfo f = typeof(PhysGrabCart).GetField("isSmallCart", Inst);
            return f != null && f.GetValue(cart) is bool b && b;
        }

        /// <summary>
        /// Where a bot stands to push: 0.7m out from the handle, away from the cart's centre,
        /// snapped onto the navmesh when possible.
        /// </summary>
        internal static Vector3 StandPoint(PhysGrabCart cart)
        {
            Vector3 handle = Handle(cart);
            Vector3 outward = handle - cart.transform.position;
            outward.y = 0f;
            // A handle at the cart's centre gives no outward direction, so it falls back to the
            // back of the cart.
            if (outward.sqrMagnitude < 0.01f) outward = -cart.transform.forward;

            Vector3 p = handle + outward.normalized * 0.7f;
            // The point is snapped onto the navmesh within 1.5m; if that fails, the raw point is
            // used.
            return BotNav.SampleOnMesh(p, 1.5f, out Vector3 on) ? on : p;
        }

        // ---- occupancy -------------------------------------------------------------------

        internal static bool HeldBySomeoneElse(PhysGrabCart cart, BotInfo me)
        {
            PhysGrabObject body = Body(cart);
            // A cart with no grab body counts as held, so bots leave it alone.
            if (!body) return true;
            foreach (PhysGrabber g in body.playerGrabbing)
            {
                // With no avatar for me, any grabber counts as someone else.
                if (g && (me?.Avatar == null || g != me.Avatar.physGrabber)) return true;
            }
            return false;
        }

        /// <summary>Valuables actually in the bed, and their total value.</summary>
        internal static int LoadedCount(PhysGrabCart cart, out float value)
        {
            value = 0f;
            int n = 0;
            if (!cart) return 0;
            Vector3 bed = cart.transform.position;

            foreach (ValuableObject v in BotSenses.AllValuables())
            {
                PhysGrabObject body = BotSenses.GrabObjectOf(v);
                if (!body || body.dead) continue;
                if (!body.impactDetector || !body.impactDetector.inCart) continue;
                // inCart alone could match another cart, so the valuable must also be within 2.5m
                // of this cart.
                if (Vector3.Distance(body.transform.position, bed) > 2.5f) continue;
                n++;
                value += BotSenses.Value(v);
            }
            return n;
        }

        // ---- claims ----------------------------------------------------------------------

        internal static BotInfo DriverOf(PhysGrabCart cart)
        {
            // Claims by dead or brainless bots read as no driver, so another bot can take the cart
            // over.
            if (cart && Drivers.TryGetValue(cart, out BotInfo b) && b != null && b.Alive && b.Brain)
                return b;
            return null;
        }

        internal static bool Claim(PhysGrabCart cart, BotInfo bot)
        {
            BotInfo cur = DriverOf(cart);
            if (cur != null && cur != bot) return false;
            // Claiming a cart you already drive just rewrites the same entry.
            Drivers[cart] = bot;
            return true;
        }

        internal static void Unclaim(BotInfo bot)
        {
            // The keys are copied because entries are removed while looping.
            foreach (PhysGrabCart c in new List<PhysGrabCart>(Drivers.Keys))
                if (Drivers[c] == bot) Drivers.Remove(c);
        }

        internal static PhysGrabCart DrivenBy(BotInfo bot)
        {
            foreach (KeyValuePair<PhysGrabCart, BotInfo> kv in Drivers)
                if (kv.Value == bot && kv.Key) return kv.Key;
            return null;
        }

        // ---- pushing ---------------------------------------------------------------------

        /// <summary>Looks up the grabber and cart internals used for pushing, once.</summary>
        private static void LookPush()
        {
            if (_pushLooked) return;
            _pushLooked = true;
            _pressTimer = typeof(PhysGrabber).GetField("initialPressTimer", Inst);
            _grabPoint = typeof(PhysGrabber).GetField("physGrabPoint", Inst);
            _forcesDisabled = typeof(PhysGrabber).GetField("physGrabForcesDisabledTimer", Inst)
                              ?? typeof(PhysGrabber).GetField("physGrabForcesDisabled", Inst);
            _beingPulled = typeof(PhysGrabCart).GetField("cartBeingPulled", Inst);

            if (_pressTimer == null) Plugin.Log.LogWarning("PhysGrabber.initialPressTimer not found - bots steer the cart themselves.");
        }

        /// <summary>
        /// Hold the grabber on the cart's handle: arm the press timer, and move the grabber's
        /// grab point to where the handle actually is.
        /// </summary>
        internal static void PressHandle(PhysGrabber grabber, PhysGrabCart cart)
        {
            if (!grabber || !cart) return;
            LookPush();
            try
            {
                // The timer is written only when it really is a float, so a different field type
                // is left alone.
                if (_pressTimer != null && _pressTimer.FieldType == typeof(float)) _pressTimer.SetValue(grabber, 0.1f);

                if (_grabPoint != null && _grabPoint.GetValue(grabber) is Transform gp && gp)
                {
                    Transform h = TransformField(cart, "cartGrabPoint", "handlePoint");
                    if (h) gp.position = h.position;
                }
            }
            catch (Exception) { /* game internals changed - the bot still pushes, just lets the cart turn itself */ }
        }

        /// <summary>
        /// True while the game's own probe owns this cart's direction right now. The game's
        /// 'pulling' is the same for every player; their cart follows THEIR hand.
        /// </summary>
        internal static bool GameSteering(PhysGrabCart cart)
        {
            LookPush();
            try { return _beingPulled != null && _beingPulled.GetValue(cart) is bool b && b; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Steer the cart by velocity toward a point a few metres AHEAD OF THE BOT along its
        /// facing, and turn it to face away from the bot. Does nothing while the cart's body
        /// is kinematic.
        /// </summary>
        internal static void SteerInFront(PhysGrabCart cart, PhysGrabber grabber, Vector3 botPos, float yaw, bool sprinting)
        {
            PhysGrabObject body = Body(cart);
            Rigidbody rb = body ? body.rb : null;
            if (!rb || rb.isKinematic) return;

            LookPush();
            // This holds the game's grab forces off for 0.15s, or sets the flag to true, so they
            // don't fight the velocity set below.
            try { if (_forcesDisabled != null && grabber) _forcesDisabled.SetValue(grabber, _forcesDisabled.FieldType == typeof(float) ? (object)0.15f : (object)true); }
            catch (Exception) { /* without it the carried-valuables check may cut the grab */ }

            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // A small cart aims its probe 1.7m ahead of the bot and a large one 2.2m, with 0.8m
            // more when sprinting.
            float ahead = IsSmall(cart) ? 1.7f : 2.2f;
            if (sprinting) ahead += 0.8f;
            Vector3 probe = botPos + forward * ahead;

            Vector3 toTarget = probe - rb.position;
            toTarget.y = 0f;
            // Strength grows with distance and reaches 1 at 1m, so the cart slows to a stop as it
            // reaches the probe point.
            float strength = Mathf.Clamp01(toTarget.magnitude);

            Vector3 goal = Vector3.ClampMagnitude(toTarget.normalized * 5f * strength, 5f);
            // Vertical speed is kept so gravity and falling still work; only horizontal speed is
            // steered.
            float fallV = rb.velocity.y;
            // The velocity moves by at most 2 m/s toward the goal on each call, so the push builds
            // up smoothly.
            Vector3 blended = Vector3.MoveTowards(rb.velocity, goal, strength * 2f);
            rb.velocity = Vector3.ClampMagnitude(new Vector3(blended.x, fallV, blended.z), 5f);

            Vector3 dir = rb.position - botPos;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;

            float want = Quaternion.LookRotation(dir).eulerAngles.y;
            // DeltaAngle takes the short way round, so a 350 degree gap becomes a 10 degree turn.
            float turn = Mathf.DeltaAngle(rb.rotation.eulerAngles.y, want);
            // Yaw rate is 4 times the error in radians, capped at 4 rad/s: a 30 degree error gives
            // about 2.1 rad/s.
            float yawAccel = Mathf.Clamp(turn * Mathf.Deg2Rad * 4f, -4f, 4f);
            rb.angularVelocity = new Vector3(0f, Mathf.MoveTowards(rb.angularVelocity.y, yawAccel, 4f), 0f);
            rb.WakeUp();
        }

        /// <summary>Stop pushing - clear the game's own bookkeeping on the grabber.</summary>
        internal static void EndPush(PhysGrabber grabber)
        {
            LookPush();
            try
            {
                // Both the float and the bool forms of the field are reset to their rest value.
                if (_forcesDisabled != null && grabber)
                    _forcesDisabled.SetValue(grabber, _forcesDisabled.FieldType == typeof(float) ? (object)0f : (object)false);
                if (_pressTimer != null && grabber) _pressTimer.SetValue(grabber, 0f);
            }
            catch (Exception) { /* cleanup only */ }
        }

        // ---- extraction -------------------------------------------------------------------

        /// <summary>
        /// Whether the cart itself is in an extraction point - the game's own flag
        /// (RoomVolumeCheck.inExtractionPoint), or nearness to any extraction platform that
        /// is not a shop.
        /// </summary>
        internal static bool InExtraction(PhysGrabCart cart)
        {
            if (!cart) return false;
            RoomVolumeCheck rvc = cart.GetComponent<RoomVolumeCheck>();
            if (rvc && rvc.inExtractionPoint) return true;
            // Nearness to any point also counts, measured from the platform when there is one.
            foreach (ExtractionPoint p in BotSenses.AllExtractions())
            {
                // Shop extraction points never count as extraction.
                if (Refl.Get<bool>(p, "isShop", false)) continue;
                Vector3 at = p.platform ? p.platform.position : p.transform.position;
                Vector3 d = cart.transform.position - at;
                d.y = 0f;
                // Distance is measured flat, so a cart within 3.2m of the platform counts at any
                // height.
                if (d.magnitude < 3.2f) return true;
            }
            return false;
        }

        internal static void Block(PhysGrabCart cart, float seconds)
        {
            // A later block replaces an earlier one, even if it ends sooner.
            if (cart) BlockedUntil[cart] = Time.time + seconds;
        }

        internal static bool Blocked(PhysGrabCart cart)
        {
            return cart && BlockedUntil.TryGetValue(cart, out float t) && Time.time < t;
        }
    }
}
