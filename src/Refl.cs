/*
 * Caches reflected fields and methods by type and name, and reads, writes and invokes them without
 * throwing: misses and errors become a fallback value or false. Field walks the base-type chain,
 * Get, Set and GetStatic build on it, and Call finds a method whose leading parameters accept the
 * given arguments and fills in the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Tiny reflection helpers. Every call is wrapped, every member may be
    /// null, so a game update can only make a feature quietly disappear.
    /// </summary>
    internal static class Refl
    {
        internal const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        internal const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Keys are the type's full name plus the member name (Methods adds the argument count). A
        /// null result is stored too, so a missing member is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Looks only in the assembly that defines PlayerAvatar; a null result means the name is
        /// not there.
        /// </summary>
        internal static Type GameType(string name) => typeof(PlayerAvatar).Assembly.GetType(name);

        internal static FieldInfo Field(Type t, string name)
        {
            if (t == null) return null;
            string key = t.FullName + "." + name;
            if (!Fields.TryGetValue(key, out FieldInfo f))
            {
                // Searching each level of the hierarchy with DeclaredOnly finds private fields
                // declared on base classes, which a single GetField on the derived type does not
                // return.
                for (Type b = t; b != null && f == null; b = b.BaseType)
                    f = b.GetField(name, Inst | Stat | BindingFlags.DeclaredOnly);
                Fields[key] = f;
            }
            return f;
        }

        internal static T Get<T>(object o, string name, T fallback = default)
        {
            // Null and destroyed Unity objects both return the fallback.
            if (o == null || (o is UnityEngine.Object u && !u)) return fallback;
            FieldInfo f = Field(o.GetType(), name);
            if (f == null) return fallback;
            // A stored value of another type also yields the fallback; for example, reading an int
            // field as float returns the fallback instead of converting it.
            try { return f.GetValue(o) is T v ? v : fallback; }
            catch (Exception) { return fallback; }
        }

        internal static bool Set(object o, string name, object value)
        {
            // Unlike Get, this makes no destroyed-object check.
            if (o == null) return false;
            FieldInfo f = Field(o.GetType(), name);
            if (f == null) return false;
            try { f.SetValue(o, value); return true; }
            catch (Exception) { return false; }
        }

        internal static T GetStatic<T>(Type t, string name, T fallback = default)
        {
            FieldInfo f = Field(t, name);
            // An instance field with that name counts as missing.
            if (f == null || !f.IsStatic) return fallback;
            try { return f.GetValue(null) is T v ? v : fallback; }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Call a method by name, with extra optional arguments filled in.
        /// Used for Enemy.PlayerAdded(int) and the damage-source signatures.
        /// </summary>
        internal static bool Call(object target, Type t, string name, out object result, params object[] args)
        {
            result = null;
            if (t == null) return false;
            // The argument count is part of the key, so a one-argument and a two-argument call by
            // the same name cache separate matches.
            string key = t.FullName + "::" + name + "/" + args.Length;
            if (!Methods.TryGetValue(key, out MethodInfo m))
            {
                m = null;
                foreach (MethodInfo c in t.GetMethods(Inst | Stat))
                {
                    if (c.Name != name) continue;
                    ParameterInfo[] ps = c.GetParameters();
                    if (ps.Length < args.Length) continue;
                    bool ok = true;
                    for (int i = 0; i < args.Length; i++)
                        if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) ok = false;
                    for (int i = args.Length; i < ps.Length && ok; i++)
                        if (!ps[i].HasDefaultValue && ps[i].ParameterType != typeof(Photon.Pun.PhotonMessageInfo)) ok = false;
                    // The first acceptable method in GetMethods order is used.
                    if (ok) { m = c; break; }
                }
                Methods[key] = m;
            }
            if (m == null) return false;
            ParameterInfo[] p = m.GetParameters();
            object[] full = new object[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                if (i < args.Length) full[i] = args[i];
                else if (p[i].HasDefaultValue) full[i] = p[i].DefaultValue;
                else full[i] = p[i].ParameterType.IsValueType ? Activator.CreateInstance(p[i].ParameterType) : null;
            }
            try
            {
                // Static methods are invoked without a target.
                result = m.Invoke(m.IsStatic ? null : target, full);
                return true;
            }
            catch (Exception e)
            {
                // Invocation errors are logged through Plugin.Debug with the inner message and
                // reported as false.
                Plugin.Debug($"{t.Name}.{name} failed: {(e.InnerException ?? e).Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the target's runtime type, and a null target returns false.
        /// </summary>
        internal static bool Call(object target, string name, params object[] args)
            => target != null && Call(target, target.GetType(), name, out _, args);

        /// <summary>
        /// The fallback is returned when the call fails or the result is not a T, which includes
        /// null.
        /// </summary>
        internal static T CallStatic<T>(Type t, string name, T fallback, params object[] args)
            => Call(null, t, name, out object r, args) && r is T v ? v : fallback;
    }
}
