using System;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Finds the truck's interior from the game's RoomVolume marked as the truck
/// and picks navmesh spots inside it for the bots.
/// </summary>
internal static class BotTruckRoom
{
    private static int _level;
    private static Bounds? _bounds;

    /// <summary>The truck trailer's interior bounds, if the level has one.</summary>
    internal static bool Interior(out Bounds b)
    {
        // Level generator instance id keys the cache, so a new level triggers a rescan; 0 when no
        // generator exists.
        int id = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
        // An absent result is rescanned every call until a truck room turns up.
        if (id != _level || !_bounds.HasValue)
        {
            _level = id;
            _bounds = null;
            Type rooms = Refl.GameType("RoomVolume");
            if (rooms != null)
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(rooms))
                {
                    Component room = o as Component;
                    // Only RoomVolumes flagged Truck count; bounds of their enabled, active
                    // colliders are merged into one box (a disabled one's bounds sit at the origin).
                    if (room == null || !room || !Refl.Get<bool>(room, "Truck")) continue;
                    foreach (Collider c in room.GetComponentsInChildren<Collider>(true))
                    {
                        if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                        if (!_bounds.HasValue) _bounds = c.bounds;
                        else { Bounds x = _bounds.Value; x.Encapsulate(c.bounds); _bounds = x; }
                    }
                }
        }
        b = _bounds ?? default;
        return _bounds.HasValue;
    }

    /// <summary>A free spot on the navmesh inside the trailer for this bot.</summary>
    internal static bool Spot(int index, out Vector3 spot)
    {
        spot = default;
        if (!Interior(out Bounds b)) return false;
        Vector3 floor = new Vector3(b.center.x, b.min.y + 0.2f, b.center.z);
        // Spread is 45% of the smaller half-width, capped at 1.1 m below.
        float spread = Mathf.Min(b.extents.x, b.extents.z) * 0.45f;
        // Index 0 stands at the center; others sit on a ring 72° apart, so indexes 1–5 get
        // distinct spots and 6 repeats 1.
        Vector3 offset = index == 0 ? Vector3.zero
            : Quaternion.Euler(0f, index * 72f, 0f) * Vector3.forward * Mathf.Min(spread, 1.1f);
        for (int tries = 0; tries < 4; tries++)
        {
            // Each retry pulls the offset inward: 100%, 70%, 40%, 10%; the sample must land inside
            // the box 0.3 m above the floor.
            if (BotNav.SampleOnMesh(floor + offset * (1f - tries * 0.3f), 1.2f, out Vector3 p)
                && b.Contains(p + Vector3.up * 0.3f))
            {
                spot = p;
                return true;
            }
        }
        // Falls back to any navmesh point within 2 m of the floor center, which may lie outside
        // the box.
        return BotNav.SampleOnMesh(floor, 2f, out spot);
    }
}
