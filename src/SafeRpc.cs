using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Sends an RPC shaped to the game's receiving method's current parameters.
    /// The parameter list is read from the game's method at send time; values that no
    /// longer fit are replaced by defaults and each mismatch is logged once.
    /// </summary>
    internal static class SafeRpc
    {
        private static readonly Dictionary<string, Type[]> WireCache = new Dictionary<string, Type[]>();
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Send `rpc` (owned by `owner`) carrying the first N of `args`. Arguments are
        /// matched to parameters by position. An argument whose type no longer fits its
        /// parameter is replaced by that parameter's default value.
        /// </summary>
        internal static bool Send(PhotonView view, Type owner, string rpc, RpcTarget target,
                                  params object[] args)
        {
            if (!view) return false;

            Type[] types = WireTypes(owner, rpc);
            if (types == null)
            {
                WarnOnce(owner.Name + "." + rpc,
                    owner.Name + "." + rpc + " doesn't exist in this game version; that part of RepoBots is skipped.");
                return false;
            }

            var safe = new object[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                // Missing or surplus positions are treated alike: a missing argument becomes null
                // here and then takes the parameter's default without a warning.
                object arg = args != null && i < args.Length ? args[i] : null;
                // A null argument never passes this check, so an explicit null is also replaced by
                // the default, even for reference parameters.
                if (arg != null && types[i].IsInstanceOfType(arg))
                {
                    safe[i] = arg;
                    continue;
                }

                safe[i] = Default(types[i]);
                if (arg != null)
                    WarnOnce(owner.Name + "." + rpc + "#" + i,
                        $"{owner.Name}.{rpc} parameter {i} is now {types[i].Name}; sending a default value.");
            }

            // Extra arguments are dropped silently apart from this single warning; the array sent
            // always has exactly the receiver's parameter count.
            if (args != null && args.Length > types.Length)
                WarnOnce(owner.Name + "." + rpc + "#len",
                    $"{owner.Name}.{rpc} now takes {types.Length} values instead of {args.Length}.");

            // Failures during the send are caught so a bad call logs once and reports false
            // instead of breaking the caller.
            try { view.RPC(rpc, target, safe); return true; }
            catch (Exception e)
            {
                WarnOnce(owner.Name + "." + rpc + "#ex",
                    "Sending " + owner.Name + "." + rpc + " failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The receiving method's signature as wire types — its parameters minus any
        /// PhotonMessageInfo. Null if the method is gone.
        /// </summary>
        internal static Type[] WireTypes(Type owner, string rpc)
        {
            string key = owner.FullName + "." + rpc;
            // A missing method caches null too, so the lookup runs once per owner and name either
            // way.
            if (WireCache.TryGetValue(key, out Type[] cached)) return cached;

            Type[] result = null;
            // Only the first declared overload with this name is used; inherited methods are not
            // searched.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(owner))
            {
                if (m.Name != rpc) continue;
                var wire = new List<Type>();
                foreach (ParameterInfo p in m.GetParameters())
                    if (p.ParameterType != typeof(PhotonMessageInfo)) wire.Add(p.ParameterType);
                result = wire.ToArray();
                break;
            }
            WireCache[key] = result;
            return result;
        }

        private static object Default(Type t)
        {
            // Strings default to empty rather than null.
            if (t == typeof(string)) return "";
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a repeated key, so each distinct problem logs once per
            // session.
            if (Warned.Add(key)) Plugin.Log.LogWarning(message);
        }
    }
}
