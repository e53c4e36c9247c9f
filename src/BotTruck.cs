using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Bot access to the truck: its message screen, its interior and who is inside it.
    /// The screen is reached through the game's own TruckScreenText and its grab handle.
    /// </summary>
    internal static class BotTruck
    {
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
        static Type _screenType;
        static bool _looked;

        static Type ScreenType()
        {
            // The lookup runs at most once per session, so a missing type stays null and later
            // calls return at once without searching again.
            if (!_looked) { _looked = true; _screenType = typeof(PlayerAvatar).Assembly.GetType("TruckScreenText"); }
            return _screenType;
        }

        internal static Component Screen()
        {
            var t = ScreenType();
            if (t == null) return null;
            var inst = t.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var c = inst != null ? inst.GetValue(null) as Component : null;
            // When the static instance field is absent or holds a destroyed object, the scene is
            // searched instead; the result may still be null.
            if (!c) c = UnityEngine.Object.FindObjectOfType(t) as Component;
            return c;
        }

        static Vector3 _interior;
        static bool _hasInterior;
        static int _interiorLevel;

        /// <summary>
        /// The truck's interior: a navmesh point on the floor of a truck room volume. Among the volumes that
        /// carry navmesh, the one closest to the truck is used. The place is looked up again only when the
        /// level changes; it yields false while none is found.
        /// </summary>
        internal static bool Interior(out Vector3 centre)
        {
            // The level generator's instance ID marks the level; 0 stands for no generator, so a
            // fresh generator forces a new search.
            var id = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (id != _interiorLevel)
            {
                _interiorLevel   = id;
                _hasInterior     = false;
                var truckCentre  = LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck
                    ? LevelGenerator.Instance.LevelPathTruck.transform.position : Vector3.zero;
                var screen = Screen();
                // The screen's position, when there is one, takes precedence over the truck path
                // point as the reference.
                if (screen) truckCentre = screen.transform.position;
                var best = float.MaxValue;
                foreach (var v in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                {
                    if (!v || !Refl.Get(v, "Truck", false)) continue;
                    var b   = new Bounds();
                    var any = false;
                    foreach (var c in v.GetComponentsInChildren<Collider>(true))
                        if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
                    if (!any) continue;
                    var d = Vector3.Distance(b.center, truckCentre);
                    // Volumes no closer than the best so far are skipped before the navmesh
                    // sample, which is the costlier check.
                    if (d >= best) continue;
                    // must carry navmesh just above the floor
                    if (!BotNav.SampleOnMesh(new Vector3(b.center.x, b.min.y + 0.2f, b.center.z), 1.5f, out var p)) continue;
                    // Only a volume whose floor sampled onto the navmesh can replace the best, so
                    // a nearer volume without mesh never wins.
                    best = d; _interior = p; _hasInterior = true;
                }
                Plugin.Debug(_hasInterior ? $"Truck interior at {_interior}" : "Truck interior not found, using the screen");
            }
            centre = _interior;
            return _hasInterior;
        }

        /// <summary>The grab handle of a truck screen.</summary>
        internal static StaticGrabObject ScreenGrab(Component screen)
            => screen ? screen.GetComponentInChildren<StaticGrabObject>(true) : null;

        /// <summary>
        /// Where a bot stands at the screen: a reachable spot about 1.3 units from it, preferring the one nearest the truck.
        /// </summary>
        internal static Vector3 StandPoint(Component screen, Vector3 truckCenter)
        {
            var at = screen.transform.position;
            var best    = at;
            var bestCost = float.MaxValue;
            for (var a = 0; a < 8; a++)
            {
                // Eight directions 45 degrees apart, for example a = 2 gives 90 degrees, to the
                // side of forward.
                var dir = Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward;
                if (!BotNav.SampleOnMesh(at + dir * 1.3f, 1.2f, out var p)) continue;
                // Distance to the truck plus twice the error from 1.3; a point 1.0 from the screen
                // and 4 from the truck costs 4 + 0.3 * 2 = 4.6.
                var cost = Vector3.Distance(p, truckCenter) + Mathf.Abs(Vector3.Distance(p, at) - 1.3f) * 2f;
                if (cost < bestCost) { bestCost = cost; best = p; }
            }
            // With no sample found, the screen's own position is returned.
            return best;
        }

        /// <summary>Whether any human player is still alive.</summary>
        internal static bool AnyHumanAlive()
        {
            // With no director, no human counts as alive.
            if (!GameDirector.instance) return false;
            foreach (var p in GameDirector.instance.PlayerList)
                if (p && !BotRegistry.IsBot(p) && !p.isDisabled) return true;
            return false;
        }

        internal static bool DestroyingSlackers()
        {
            var s = Screen();
            if (!s) return false;
            if (Refl.Get(s, "selfDestructingPlayers", false)) return true;
            var state = Refl.Get<object>(s, "playerChatBoxState", null);
            // The chat box state is compared by its name, so it is read without referring to its
            // type directly.
            return state != null && state.ToString() == "LockedDestroySlackers";
        }

        /// <summary>
        /// Every alive HUMAN is in the truck.
        /// </summary>
        internal static bool AliveHumansAllInTruck()
        {
            // With no director this yields true, unlike AllAliveInTruck, which yields false.
            if (!GameDirector.instance) return true;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || BotRegistry.IsBot(p) || p.isDisabled) continue;
                // A player without a room volume check counts as outside the truck.
                if (!p.RoomVolumeCheck || !p.RoomVolumeCheck.inTruck) return false;
            }
            return true;
        }

        /// <summary>
        /// Everyone alive, bots included, is inside the truck.
        /// </summary>
        internal static bool AllAliveInTruck()
        {
            if (!GameDirector.instance) return false;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (!p || p.isDisabled) continue;
                if (!p.RoomVolumeCheck || !p.RoomVolumeCheck.inTruck) return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a line "as" the bot through the screen's own chat RPC.
        /// </summary>
        internal static bool SendMessageAs(BotInfo bot, Component screen)
        {
            var t = ScreenType();
            if (t == null || !screen) return false;
            var pv = screen.GetComponent<PhotonView>();
            // Only the bot's name is passed as the RPC argument; every client receives it.
            return pv && SafeRpc.Send(pv, t, "ChatMessageSendRPC", RpcTarget.All, new object[] { bot.Name });
        }
    }
}
