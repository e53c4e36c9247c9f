/*
 * Finds the game's expression methods on PlayerAvatar by reflection, maps a bot mood to an
 * expression slot, and shows that slot. Look runs once: it picks local Set/Stop methods by exact
 * name and RPC Set/Stop methods by substring. Map reads the avatar's expression list once and
 * sorts slot names into mood buckets. SlotFor turns a mood into a slot through those buckets or a
 * fixed fallback. Apply clears the previous slot and sets the new one, by RPC from the master
 * client when an RPC setter exists, otherwise by a local call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Make bots pull faces. The game's expression system: an object with a
    /// PlayerExpression.expressions list of 7 entries
    /// (0 Normal, 1 Happy, 2 Angry, 3 Sad, 4 Scared, 5 Pleasure, 6 Fear),
    /// PlayerAvatar.PlayerExpressionSet(int) applies one to the face material.
    /// Where the game has an expression RPC, the host sends it so everyone
    /// sees the face. Fully defensive: old builds simply don't make faces.
    /// </summary>
    internal static class BotExpression
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static bool _looked;
        /// <summary>
        /// _set and _stop are the non-RPC local methods; _setRpc and _stopRpc are PunRPC methods
        /// whose names contain Set or Stop.
        /// </summary>
        private static MethodInfo _set, _stop, _setRpc, _stopRpc;
        /// <summary>
        /// Maps each mood to candidate slot indices built by Map; one slot can land in several
        /// moods when its name matches several word lists.
        /// </summary>
        private static readonly Dictionary<BotMood, List<int>> Slots = new Dictionary<BotMood, List<int>>();
        /// <summary>
        /// Number of entries in the expression list; stays 0 until Map succeeds and bounds the
        /// SlotFor fallback.
        /// </summary>
        private static int _count;
        /// <summary>
        /// Set only after the list has actually been read, so calls made before a list is available
        /// try again later.
        /// </summary>
        private static bool _mapped;

        /// <summary>
        /// True when either a local or an RPC setter was found; reading it triggers Look.
        /// </summary>
        internal static bool Available { get { Look(); return _set != null || _setRpc != null; } }

        private static void Look()
        {
            // The reflection lookup runs once, and a failed lookup is not retried.
            if (_looked) return;
            _looked = true;
            foreach (MethodInfo m in typeof(PlayerAvatar).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.Name.IndexOf("Expression", StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool rpc = m.GetCustomAttributes(typeof(Photon.Pun.PunRPC), false).Length > 0;
                ParameterInfo[] ps = m.GetParameters();
                bool takesIndex = ps.Length >= 1 && ps[0].ParameterType == typeof(int);
                // Every candidate must take the int slot as its first parameter.
                if (!takesIndex) continue;
                bool isSet  = m.Name.IndexOf("Set",  StringComparison.OrdinalIgnoreCase) >= 0;
                bool isStop = m.Name.IndexOf("Stop", StringComparison.OrdinalIgnoreCase) >= 0;
                // For RPCs the first substring match wins, and Set is checked before Stop. Local
                // methods need exact names, and a later overload with the same name replaces an
                // earlier one.
                if (rpc && isSet  && _setRpc  == null) _setRpc  = m;
                else if (rpc && isStop && _stopRpc == null) _stopRpc = m;
                else if (!rpc && m.Name == "PlayerExpressionSet") _set  = m;
                else if (!rpc && m.Name == "PlayerExpressionStop") _stop = m;
            }
            _playerExpression = typeof(PlayerAvatar).GetField("playerExpression", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (_set == null && _setRpc == null)
                Plugin.Log.LogInfo("RepoBots: no player expressions in this game version - bots won't make faces.");
        }

        // PlayerExpression keeps a private `expressions` list of 7 entries
        // (Player_Prefab.prefab). The list has the same order every time, but
        // we match names anyway.
        private static FieldInfo _playerExpression;

        private static void Map(PlayerAvatar a)
        {
            if (_mapped || !a || _playerExpression == null) return;
            object holder = _playerExpression.GetValue(a);
            // A destroyed Unity holder is treated like null; Map returns without setting _mapped,
            // so it tries again on a later call.
            if (holder == null || (holder is UnityEngine.Object u && !u)) return;
            FieldInfo fi = holder.GetType().GetField("expressions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (!(fi?.GetValue(holder) is IList list) || list.Count == 0) return;
            _mapped = true;
            _count = list.Count;
            var sb = new System.Text.StringBuilder("RepoBots expressions: ");
            for (int i = 0; i < list.Count; i++)
            {
                string name = Label(list[i]);
                sb.Append(i).Append('=').Append(name).Append("  ");
                // Matching is by lowercase substring. For example, a slot named "Scared" contains
                // "scare" and goes to Scared, while "Normal" matches no list and is only logged.
                string low = name.ToLowerInvariant();
                if (Has(low, "happy", "smile", "joy", "grin", "laugh")) Add(BotMood.Happy, i);
                if (Has(low, "scare", "fear", "afraid", "shock", "surpris", "panic", "worr")) Add(BotMood.Scared, i);
                if (Has(low, "angry", "anger", "mad", "rage", "annoy")) Add(BotMood.Angry, i);
                if (Has(low, "sad", "cry", "upset", "unhappy")) Add(BotMood.Sad, i);
                if (Has(low, "silly", "tongue", "derp", "wink", "funny", "crazy", "goof")) Add(BotMood.Silly, i);
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static string Label(object e)
        {
            // Uses the Unity object's name, else the first non-empty string field, else ToString,
            // so any entry type still yields a label.
            if (e == null) return "?";
            if (e is UnityEngine.Object u) return u ? u.name : "?";
            // Otherwise use the first non-empty string field as the name.
            foreach (FieldInfo f in e.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType != typeof(string)) continue;
                if (f.GetValue(e) is string s && !string.IsNullOrEmpty(s)) return s;
            }
            return e.ToString();
        }

        private static bool Has(string s, params string[] words)
        {
            foreach (string w in words) if (s.Contains(w)) return true;
            return false;
        }

        private static void Add(BotMood m, int i)
        {
            if (!Slots.TryGetValue(m, out List<int> l)) Slots[m] = l = new List<int>();
            l.Add(i);
        }

        /// <summary>Which expression slot fits <paramref name="mood"/>, or -1.</summary>
        internal static int SlotFor(BotMood mood, PlayerAvatar a)
        {
            // Calm asks for no face, and -1 means no slot.
            if (mood == BotMood.Calm || !Available) return -1;
            Map(a);
            // A random pick among the mapped slots gives variety when several names fit a mood.
            if (Slots.TryGetValue(mood, out List<int> mapped) && mapped.Count > 0)
                return mapped[UnityEngine.Random.Range(0, mapped.Count)];
            // With a count of 0 or 1 there is no usable list to fall back on.
            if (_count <= 1) return -1;
            // Fallback for names we could not read: mood order matches the
            // game's 1..6, and Scared had to exist (Fear/Pleasure 5-6 exist).
            int guess;
            switch (mood)
            {
                case BotMood.Happy: guess = 1; break;
                case BotMood.Angry: guess = 2; break;
                case BotMood.Sad: guess = 3; break;
                // Example with 7 entries: Scared gives min(5, 6) = 5; with 4 entries it gives 3.
                // Other moods, such as Silly, draw a random slot from 1 to count-1, which skips
                // slot 0.
                case BotMood.Scared: guess = Mathf.Min(5, _count - 1); break;
                default: guess = UnityEngine.Random.Range(1, _count); break;
            }
            // The clamp keeps the fixed guesses in range; for example, Sad's 3 becomes 2 when the
            // list has 3 entries.
            return Mathf.Clamp(guess, 0, _count - 1);
        }

        /// <summary>
        /// The RPC path is used whenever an RPC setter exists, even if local methods exist too.
        /// </summary>
        internal static bool HostBroadcasts { get { Look(); return _setRpc != null; } }

        /// <summary>Show the expression (bot: quiet local call; host: RPC everyone sees).</summary>
        internal static void Apply(PlayerAvatar a, int previous, int slot)
        {
            // An unchanged slot means nothing to do, and -1 for both is a no-op.
            if (!a || previous == slot) return;
            Look();
            try
            {
                if (HostBroadcasts)
                {
                    // Clients that are not master send nothing; the master's RpcTarget.All call
                    // reaches every client, this one included.
                    if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                    Photon.Pun.PhotonView view = a.photonView;
                    // The previous face is stopped before the new one is set; the set RPC gets
                    // 100f as its second argument.
                    if (previous >= 0 && _stopRpc != null) SafeRpc.Send(view, typeof(PlayerAvatar), _stopRpc.Name, Photon.Pun.RpcTarget.All, new object[] { previous });
                    if (slot >= 0) SafeRpc.Send(view, typeof(PlayerAvatar), _setRpc.Name, Photon.Pun.RpcTarget.All, new object[] { slot, 100f });
                }
                else
                {
                    if (previous >= 0 && _stop != null) Invoke(_stop, a, previous);
                    if (slot >= 0 && _set != null) Invoke(_set, a, slot);
                }
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps errors, so the inner message is logged when there is
                // one.
                Plugin.Debug("Bot expression failed: " + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// Builds an argument array for any signature whose first parameter is the slot: floats get
        /// 100, parameters with defaults get their default, and others get zero or null. Example: a
        /// (int, float) method is called with (slot, 100f).
        /// </summary>
        private static void Invoke(MethodInfo m, PlayerAvatar a, int slot)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = slot;
            for (int i = 1; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                if (t == typeof(float)) args[i] = 100f;
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            m.Invoke(a, args);
        }
    }
}
