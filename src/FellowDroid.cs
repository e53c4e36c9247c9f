/*
 * Says whether an enemy wears a Fellow Droid disguise, and only while the config option is on. The
 * disguise type is searched for by name across loaded assemblies on the first call only. Each
 * enemy's disguise component is cached by instance ID, and the answer is its worn flag read by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Soft support for the Fellow Droid mod: bots can be fooled by a droid
/// wearing its disguise.
/// </summary>
internal static class FellowDroid
{
    private static Type _disguise;
    private static readonly Dictionary<int, Component> Cache = new Dictionary<int, Component>();
    private static bool _looked;

    internal static bool Disguised(Component enemy)
    {
        if (!enemy || !BotConfig.FooledByFellowDroid.Value) return false;

        // Assemblies that throw during the lookup are skipped, and the scan stops at the first
        // match.
        if (!_looked)
        {
            _looked = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { _disguise = a.GetType("FellowDroid.Disguise"); }
                catch (Exception) { }
                if (_disguise != null) break;
            }
            if (_disguise != null) Plugin.Log.LogInfo("RepoBots: Fellow Droid found - bots can be fooled by disguised droids.");
        }
        if (_disguise == null) return false;

        // Null results are cached too, so enemies without a disguise are searched only once.
        int id = enemy.GetInstanceID();
        if (!Cache.TryGetValue(id, out Component outfit))
        {
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            // Searches from the EnemyParent when there is one, otherwise from the hierarchy root,
            // including inactive children.
            Transform root = parent ? parent.transform : enemy.transform.root;
            outfit = root.GetComponentInChildren(_disguise, true);
            Cache[id] = outfit;
        }
        return outfit && Refl.Get<bool>(outfit, "worn");
    }
}
