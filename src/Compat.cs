using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Checks this build against the game actually installed.
    ///
    /// A mod built against one version of the game keeps loading after the game updates, and then nothing works
    /// and the log points at no particular source. This one reads every member this build uses from every method
    /// in it and resolves each one against the game that is present, so the difference is found at startup rather
    /// than discovered as bots that do nothing.
    /// </summary>
    internal static class Compat
    {
        internal static readonly List<string> Problems = new List<string>();
        internal static int MembersChecked;
        static OpCode[] _oneByte, _twoByte;

        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                               | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        internal static bool Check()
        {
            Problems.Clear();
            MembersChecked = 0;
            try
            {
                BuildOpCodeTables();
                var self   = typeof(Compat).Assembly;
                var module = self.ManifestModule;
                var seen     = new HashSet<int>();
                var reported = new HashSet<string>();

                Type[] types;
                // Loading can fail partway through when references are missing; what did load is
                // still scanned.
                try { types = self.GetTypes(); }
                catch (ReflectionTypeLoadException e)
                {
                    // Some references do not resolve now; the ones that do are still checked below.
                    foreach (var le in e.LoaderExceptions) if (le != null) Add(reported, "type load: " + le.Message, null);
                    types = Array.FindAll(e.Types, t => t != null);
                }

                foreach (var type in types)
                {
                    var methods = new List<MethodBase>();
                    try
                    {
                        methods.AddRange(type.GetMethods(All));
                        methods.AddRange(type.GetConstructors(All));
                    }
                    catch (Exception e) { Add(reported, type.FullName + ": " + e.Message, null); continue; }

                    foreach (var method in methods)
                    {
                        byte[] il;
                        try
                        {
                            var body = method.GetMethodBody();
                            // Methods without a body, such as abstract or extern ones, hold no
                            // tokens.
                            if (body == null) continue;           // abstract/extern: nothing of ours in it
                            il = body.GetILAsByteArray();
                        }
                        catch (Exception e) { Add(reported, e.Message, method); continue; }

                        // Generic methods and methods of generic types resolve their tokens against
                        // their type arguments
                        var typeArgs   = type.IsGenericType   ? type.GetGenericArguments()   : null;
                        var methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
                        Scan(il, module, typeArgs, methodArgs, method, seen, reported);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("RepoBots compatibility check couldn't run: " + e.Message);
                // The caller treats true as compatible, so an internal failure leaves the mod
                // enabled.
                return true;   // a failure of the check itself is not evidence that anything is wrong
            }

            // Any problem at all, including type load errors, marks the build as incompatible.
            return Problems.Count == 0;
        }

        // ---------------------------------------------------------------
        // Walking an IL body for the tokens the compiler emitted
        // ---------------------------------------------------------------

        static void Scan(byte[] il, Module module, Type[] typeArgs, Type[] methodArgs, MethodBase where,
                         HashSet<int> seen, HashSet<string> reported)
        {
            WalkTokens(il, token =>
                Resolve(module, token, typeArgs, methodArgs, where, seen, reported));
        }

        /// <summary>
        /// Every member a method uses, by following its IL operands. This is the same walk the startup
        /// check does; members that don't resolve are left out.
        /// </summary>
        internal static List<MemberInfo> MembersUsedBy(MethodBase method)
        {
            var result = new List<MemberInfo>();
            if (method == null) return result;
            BuildOpCodeTables();
            var body = method.GetMethodBody();
            if (body == null) return result;
            var module     = method.Module;
            var typeArgs   = method.DeclaringType != null && method.DeclaringType.IsGenericType
                           ? method.DeclaringType.GetGenericArguments() : null;
            var methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
            WalkTokens(body.GetILAsByteArray(), token =>
            {
                // Tokens that fail to resolve are left out without a report; Resolve is the path
                // that records problems.
                try { var m = module.ResolveMember(token, typeArgs, methodArgs); if (m != null) result.Add(m); }
                catch (Exception) { }
            });
            return result;
        }

        internal static void WalkTokens(byte[] il, Action<int> onToken)
        {
            for (var i = 0; i < il.Length;)
            {
                OpCode op;
                byte b = il[i++];
                // A 0xFE byte starts a two-byte opcode whose second byte indexes the second table.
                if (b == 0xFE)
                {
                    // A truncated two-byte opcode at the end of the body stops the walk.
                    if (i >= il.Length) return;
                    op = _twoByte[il[i++]];
                }
                else op = _oneByte[b];

                switch (op.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineI: case OperandType.ShortInlineVar:
                    case OperandType.ShortInlineBrTarget: i += 1; break;
                    case OperandType.InlineVar: i += 2; break;
                    case OperandType.InlineI8: case OperandType.InlineR: i += 8; break;
                    case OperandType.InlineSwitch:
                    {
                        var n = BitConverter.ToInt32(il, i);
                        // A switch holds a 4-byte count followed by that many 4-byte targets; for
                        // example 3 targets skip 4 + 12 = 16 bytes.
                        i += 4 + n * 4;
                        break;
                    }
                    case OperandType.InlineTok: case OperandType.InlineType:
                    case OperandType.InlineMethod: case OperandType.InlineField:
                    {
                        var token = BitConverter.ToInt32(il, i);
                        i += 4;
                        onToken(token);
                        break;
                    }
                    // Every remaining operand type, such as branch targets, 32-bit integers,
                    // strings and signatures, is 4 bytes long.
                    default: i += 4; break;
                }
            }
        }

        static void Resolve(Module module, int token, Type[] typeArgs, Type[] methodArgs, MethodBase where,
                            HashSet<int> seen, HashSet<string> reported)
        {
            // Type, field and method definitions of this assembly always resolve; only references are checked.
            int table = (token >> 24) & 0xFF;
            // The top byte of a token names its metadata table; 0x02, 0x04 and 0x06 are TypeDef,
            // FieldDef and MethodDef.
            if (table == 0x02 || table == 0x04 || table == 0x06) return;

            // Members without generic context resolve identically everywhere, so each distinct token is
            // looked up once rather than once per method that uses it; generic ones stay per-use
            if (typeArgs == null && methodArgs == null && !seen.Add(token)) return;

            MembersChecked++;
            try
            {
                var m = module.ResolveMember(token, typeArgs, methodArgs);
                if (m == null) Add(reported, $"token 0x{token:X8} resolved to nothing", where);
            }
            catch (Exception e)
            {
                // Errors wrapped by reflection are unwrapped so the logged message names the real
                // cause.
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Add(reported, inner.Message, where);
            }
        }

        static void Add(HashSet<string> reported, string message, MethodBase where)
        {
            var m = (message ?? "unknown").Trim();
            // The same message is reported once, and only its first user is named.
            if (!reported.Add(m)) return;
            var origin = where != null ? "  (used by " + where.DeclaringType?.Name + "." + where.Name + ")" : "";
            Problems.Add(m + origin);
        }

        internal static void BuildOpCodeTables()
        {
            // The tables are built once and shared by the startup check and MembersUsedBy.
            if (_oneByte != null) return;
            _oneByte = new OpCode[256];
            _twoByte = new OpCode[256];
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.FieldType != typeof(OpCode)) continue;
                var op = (OpCode)f.GetValue(null);
                // Two-byte opcodes have a value of 0xFExx, and only the low byte indexes the
                // second table.
                var v  = (ushort)op.Value;
                if (op.Size == 1) _oneByte[v] = op;
                else _twoByte[v & 0xFF] = op;
            }
        }
    }

    /// <summary>
    /// A line on screen when the check fails, because an incompatible mod that only says so in its log looks
    /// exactly like one from which nothing happens.
    /// </summary>
    internal sealed class CompatNotice : MonoBehaviour
    {
        const float ShowSeconds = 45f;
        float _until = -1f;
        GUIStyle _style;

        void OnGUI()
        {
            // The 45-second timer starts at the first GUI call, not when the component is created.
            if (_until < 0) _until = Time.realtimeSinceStartup + ShowSeconds;
            // The notice destroys its own GameObject, so nothing else has to remove it.
            if (Time.realtimeSinceStartup > _until) { Destroy(gameObject); return; }

            if (_style == null) { _style = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true }; _style.normal.textColor = new Color(1f, 0.45f, 0.4f); }
            GUI.Label(new Rect(16, 12, Mathf.Min(Screen.width - 32, 900), 60),
                $"RepoBots {Plugin.Version} is OFF: it doesn't match this game version ({Compat.Problems.Count} changed). "
                + "The game is unaffected. Details are in BepInEx/LogOutput.log.", _style);
        }
    }
}
