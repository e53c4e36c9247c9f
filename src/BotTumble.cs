/*
 * Calls PlayerTumble methods by name through reflection. It uses the first overload whose leading
 * parameters accept the given arguments and fills the remaining parameters with declared defaults,
 * or zero or null. Lookups are cached per name, failures included, and a missing method logs one
 * warning per name. Request, Force and Set wrap it and report whether the call ran without
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Knock a bot over with the game's own tumble functions (reflection, resolved once).
    /// Parameters beyond the ones given get their default values.
    /// </summary>
    internal static class BotTumble
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Keyed by name only, so the argument types of the first call to a name decide the
        /// overload used for every later call.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static bool Call(PlayerTumble tumble, string name, params object[] leading)
        {
            if (!tumble) return false;
            if (!Methods.TryGetValue(name, out MethodInfo m))
            {
                m = null;
                foreach (MethodInfo x in typeof(PlayerTumble).GetMethods(Inst))
                {
                    if (x.Name != name) continue;
                    ParameterInfo[] ps = x.GetParameters();
                    if (ps.Length < leading.Length) continue;
                    bool ok = true;
                    // IsInstanceOfType tests the boxed argument, so a bool argument matches a bool
                    // parameter.
                    for (int i = 0; i < leading.Length; i++) if (!ps[i].ParameterType.IsInstanceOfType(leading[i])) ok = false;
                    if (ok) { m = x; break; }
                }
                Methods[name] = m;
            }
            if (m == null)
            {
                if (Warned.Add(name)) Plugin.Log.LogWarning("PlayerTumble." + name + " not found in this game version - bots can't be knocked over that way.");
                return false;
            }
            ParameterInfo[] pars = m.GetParameters();
            object[] args = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                if (i < leading.Length) args[i] = leading[i];
                else if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                else args[i] = pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null;
            }
            try
            {
                m.Invoke(tumble, args);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Debug("PlayerTumble." + name + " failed: " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        /// <summary>
        /// The trailing false fills the second parameter of the chosen overload; the rest take
        /// their defaults.
        /// </summary>
        internal static bool Request(PlayerTumble tumble, bool tumbling) => Call(tumble, "TumbleRequest", tumbling, false);
        internal static bool Force(PlayerTumble tumble, Vector3 force) => Call(tumble, "TumbleForce", force);
        internal static bool Set(PlayerTumble tumble, bool tumbling) => Call(tumble, "TumbleSet", tumbling, false);
    }
}
