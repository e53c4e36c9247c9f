using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Requests from bots for help with a physics prop, so another bot nearby can
/// lend a hand.
/// </summary>
internal static class BotHelp
{
    private static readonly Dictionary<PhysGrabObject, BotInfo> Requests = new Dictionary<PhysGrabObject, BotInfo>();

    internal static void Ask(PhysGrabObject obj, BotInfo bot)
    {
        // One request per object; a later ask replaces the earlier owner.
        if (obj) Requests[obj] = bot;
    }

    internal static void Done(PhysGrabObject obj)
    {
        if (obj) Requests.Remove(obj);
    }

    internal static void DoneBy(BotInfo bot)
    {
        // Iterates a copy of the keys because entries are removed while looping; destroyed props
        // are swept out too.
        foreach (PhysGrabObject key in new List<PhysGrabObject>(Requests.Keys))
            if (!key || Requests[key] == bot) Requests.Remove(key);
    }

    /// <summary>Which bot owns this object's request, if any.</summary>
    internal static BotInfo Owner(PhysGrabObject obj)
    {
        return obj && Requests.TryGetValue(obj, out BotInfo bot) ? bot : null;
    }

    /// <summary>The nearest object another living bot asked help with, within range.</summary>
    internal static PhysGrabObject Nearby(BotInfo me, Vector3 from, float range)
    {
        PhysGrabObject best = null;
        // Starting at range means only requests strictly closer than range are returned.
        float bestDistance = range;
        foreach (KeyValuePair<PhysGrabObject, BotInfo> r in Requests)
        {
            PhysGrabObject obj = r.Key;
            // Skips own requests and those from dead or missing bots.
            if (!obj || obj.dead || r.Value == me || r.Value == null || !r.Value.Alive) continue;
            if (obj.playerGrabbing.Count >= 3) continue;     // already held by enough grabbers
            float d = Vector3.Distance(from, obj.transform.position);
            if (d < bestDistance) { bestDistance = d; best = obj; }
        }
        return best;
    }
}
