using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Bookkeeping for bot healing: the avatar's heal handle, one healer per
/// target, and who needs healing.
/// </summary>
internal static class BotHeal
{
    private static readonly Dictionary<PlayerAvatar, BotInfo> Healers = new Dictionary<PlayerAvatar, BotInfo>();

    /// <summary>The healing item a bot avatar carries.</summary>
    internal static StaticGrabObject Handle(PlayerAvatar p)
    {
        Component item = Refl.Get<Component>(p, "healthGrab");
        StaticGrabObject so = Refl.Get<StaticGrabObject>(item, "staticGrabObject");
        // Falls back to a component lookup when the item's field isn't set.
        if (!so && item) so = item.GetComponent<StaticGrabObject>();
        return so;
    }

    /// <summary>Only one healer each: a bot already mid-heal keeps its patient.</summary>
    internal static bool Claim(PlayerAvatar target, BotInfo healer)
    {
        // A stale claim is overridden when the other healer is dead, brainless or no longer
        // healing.
        if (Healers.TryGetValue(target, out BotInfo other) && other != healer && other != null
            && other.Alive && other.Brain != null && other.Brain.IsHealing)
            return false;
        Healers[target] = healer;
        return true;
    }

    internal static void Release(BotInfo healer)
    {
        // Copy of the keys allows removal during the loop; destroyed targets are dropped as well.
        foreach (PlayerAvatar p in new List<PlayerAvatar>(Healers.Keys))
            if (!p || Healers[p] == healer) Healers.Remove(p);
    }

    /// <summary>Alive, not disabled, and missing at least the given health.</summary>
    internal static bool Wounded(PlayerAvatar p, int missing)
    {
        if (!p || p.isDisabled || p.deadSet || !p.playerHealth) return false;
        // E.g. max 100, missing 25: wounded at health 75 or below. Missing 0 counts a full-health
        // player.
        return p.playerHealth.health <= p.playerHealth.maxHealth - missing;
    }
}
