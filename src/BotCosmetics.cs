using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Gives bots a random set of the game's own cosmetics, at most one per slot.
    /// </summary>
    internal static class BotCosmetics
    {
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

        internal static int[] PickRandom()
        {
            try
            {
                var mgrType = typeof(PlayerAvatar).Assembly.GetType("MetaManager");
                var inst = mgrType != null ? mgrType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) : null;
                // Every failure path returns an empty array, never null, so callers can apply the
                // result directly.
                if (inst == null) return new int[0];
                var list = mgrType.GetField("cosmeticAssets", Inst)?.GetValue(inst) as IList;
                if (list == null || list.Count == 0) return new int[0];

                // Group by whatever enum type each asset carries, so a bot wears at most one of each (a second hat
                // would overlap the first), then take a random subset rather than dressing every bot identically
                // or leaving it bare.
                var bySlot = new Dictionary<string, List<int>>();
                for (var a = 0; a < list.Count; a++)
                {
                    var asset = list[a];
                    // A destroyed Unity object is not null in C# but compares false, so both
                    // checks are needed.
                    if (asset == null || (asset is UnityEngine.Object uo && !uo)) continue;
                    var slot = SlotOf(asset);
                    if (!bySlot.TryGetValue(slot, out var g)) bySlot[slot] = g = new List<int>();
                    g.Add(a);
                }
                var picked = new List<int>();
                foreach (var slot in bySlot)
                {
                    // At most four cosmetics are picked, and slots are taken in dictionary order,
                    // so later slots get fewer chances once the cap is reached.
                    if (picked.Count >= 4) break;
                    // Each slot is worn with a 45% chance, and within a slot every asset is
                    // equally likely.
                    if (UnityEngine.Random.value < 0.45f) picked.Add(slot.Value[UnityEngine.Random.Range(0, slot.Value.Count)]);
                }
                return picked.ToArray();
            }
            catch (Exception e) { Plugin.Debug("Picking cosmetics failed: " + e.Message); return new int[0]; }
        }

        static string SlotOf(object asset)
        {
            FieldInfo best = null;
            foreach (var f in asset.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (!f.FieldType.IsEnum) continue;
                // Prefer an enum field that names the kind of thing it is rather than whichever field comes first.
                var n = f.Name.ToLowerInvariant();
                // An enum field whose name contains one of these words wins outright; otherwise
                // the first enum field is used.
                if (n.Contains("type") || n.Contains("slot") || n.Contains("category") || n.Contains("part")) { best = f; break; }
                if (best == null) best = f;
            }
            // Assets with no enum field all share the "all" slot, so only one of them can be worn.
            return best != null ? best.GetValue(asset)?.ToString() ?? "all" : "all";
        }
    }
}
