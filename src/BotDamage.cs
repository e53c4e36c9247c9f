/*
 * Applies a monster hurt collider to a bot the way it would hit a player. It reads the collider's
 * damage, kill flag, tumble settings and events through reflection, and rate-limits each collider
 * per bot. Damage and kills go through BotHealth.Hurt. The knockdown goes through BotTumble
 * (Request, then Force), or through the bot brain's OnKnocked when the bot is not tumbling. Last,
 * the collider's impact events fire with the bot set as the player hit. The game methods are
 * looked up once in Look, and fields are cached per type and name in Fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Damage delivery for bots. Monster strikes hit a trigger Collider (EnemyHurtCollider /
    /// EnemyHurtColliders carry their own damage settings). When a bot is in such a
    /// collider: apply the collider's damage, knock the bot over, and tell the collider
    /// it hit a player.
    /// </summary>
    internal static class BotDamage
    {
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static MethodInfo _enemyIndex;
        private static MethodInfo _overrideTime;
        private static bool _looked;
        /// <summary>
        /// Keyed by collider and bot together. When the dictionary grows past 512 entries it is
        /// cleared outright, and every cooldown restarts.
        /// </summary>
        private static readonly Dictionary<long, float> Cooldowns = new Dictionary<long, float>();
        /// <summary>
        /// Field lookups keyed by "TypeFullName.fieldName". Misses are stored as null too, so a
        /// missing field is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Returns fallback for a null object, a missing field, a value of another type, or a read
        /// that throws. For example, playerDamage stored as an int comes back as is, but if the
        /// field held a float, Get(hurt, "playerDamage", 0) would return 0.
        /// </summary>
        private static T Get<T>(object o, string name, T fallback)
        {
            if (o == null) return fallback;
            string key = o.GetType().FullName + "." + name;
            if (!Fields.TryGetValue(key, out FieldInfo f)) { f = o.GetType().GetField(name, Inst); Fields[key] = f; }
            if (f == null) return fallback;
            try { object v = f.GetValue(o); return v is T t ? t : fallback; } catch (Exception) { return fallback; }
        }

        private static void Look()
        {
            // _looked is set before the lookups, so a lookup that fails is not retried. A null
            // MethodInfo makes the steps that need it skip.
            if (_looked) return;
            _looked = true;
            _enemyIndex = typeof(SemiFunc).GetMethod("EnemyGetIndex", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            _overrideTime = typeof(PlayerTumble).GetMethod("TumbleOverrideTime", Inst, null, new[] { typeof(float) }, null);
        }

        /// <summary>Applies a hurt collider that contains the bot.</summary>
        internal static void FromHurtCollider(Component hurt, BotInfo bot)
        {
            PlayerAvatar av = bot.Avatar;
            if (!hurt || !av || av.isDisabled || av.deadSet || !av.playerHealth) return;
            Look();

            // Each collider has its own rate limit per bot.
            float cooldown = Mathf.Max(0.1f, Get(hurt, "playerDamageCooldown", 0.25f));
            // The collider's instance ID fills the upper 32 bits and the view ID is XORed into the
            // lower ones. The cast to uint keeps a negative view ID from sign-extending into the
            // upper half: collider 5 and view 1001 give (5 << 32) ^ 1001.
            long key = ((long)hurt.GetInstanceID() << 32) ^ (uint)bot.ViewId;
            if (Cooldowns.TryGetValue(key, out float next) && Time.time < next) return;
            Cooldowns[key] = Time.time + cooldown;
            if (Cooldowns.Count > 512) Cooldowns.Clear();

            int enemyIndex = -1;
            object enemyHost = Get<object>(hurt, "enemyHost", null);
            UnityEngine.Object host = enemyHost as UnityEngine.Object;
            // The null check tests the reference; the bool test is Unity's check that the object
            // is not destroyed.
            if (host != null && host && _enemyIndex != null)
            {
                try { enemyIndex = (int)_enemyIndex.Invoke(null, new object[] { enemyHost }); }
                catch (Exception) { }
            }

            if (Get(hurt, "playerKill", false))
            {
                // A kill passes the bot's current health as the damage, so Hurt brings it to zero.
                BotHealth.Hurt(bot, av.playerHealth.health, true, enemyIndex);
                Plugin.Debug(bot.Name + " was killed by " + hurt.name);
                return;
            }

            int damage = Get(hurt, "playerDamage", 0);
            if (damage > 0) BotHealth.Hurt(bot, damage, true, enemyIndex);

            // Stops here when the damage killed or disabled the bot, so a dead bot is not knocked
            // over and gets no impact events.
            if (av.deadSet || av.isDisabled || av.playerHealth.health <= 0) return;

            // Knock the bot over like a player: tumble state through the game's own method,
            // held for the time and pushed with the force the collider is set up with.
            Vector3 point = hurt.transform.position;
            Collider c = hurt.GetComponent<Collider>();
            if (c) point = c.bounds.center;
            // Pushes away from the collider's centre, aimed at a point 1 unit above the bot. The
            // push is never downward, and it falls back to the collider's forward when the vector
            // is nearly zero.
            Vector3 push = av.transform.position + Vector3.up - point;
            push.y = Mathf.Max(push.y, 0f);
            push = push.sqrMagnitude > 0.001f ? push.normalized : hurt.transform.forward;

            float tumbleTime = Get(hurt, "playerTumbleTime", 0f);
            float tumbleForce = Get(hurt, "playerTumbleForce", 0f);
            float hitForce = Get(hurt, "playerHitForce", 0f);

            PlayerTumble tumble = av.tumble;
            bool tumbling = av.isTumbling;
            if (tumbleTime > 0f && tumble)
            {
                try
                {
                    tumbling = BotTumble.Request(tumble, true);
                    // The collider's tumble time is forced only if the tumble request took effect.
                    if (tumbling && _overrideTime != null) _overrideTime.Invoke(tumble, new object[] { tumbleTime });
                }
                catch (Exception e) { Plugin.Debug("Bot hurt tumble failed: " + e.Message); }
            }
            // A tumbling bot gets the tumble force. A bot that is still standing gets the hit
            // force through its brain instead, and it gets no push when the matching force is 0.
            if (tumbling && tumble && tumbleForce > 0f)
            {
                BotTumble.Force(tumble, push * tumbleForce);
            }
            else if (!tumbling && hitForce > 0f && bot.Brain)
            {
                bot.Brain.OnKnocked(push, hitForce);
            }

            try
            {
                // so the collider's listeners know which player it hit
                FieldInfo fi = hurt.GetType().GetField("onImpactPlayerAvatar", Inst);
                // The bot is written into the field only if its type can hold a PlayerAvatar, so
                // listeners reading it see the bot as the player hit.
                if (fi != null && fi.FieldType.IsAssignableFrom(typeof(PlayerAvatar))) fi.SetValue(hurt, av);
                Invoke(Get<object>(hurt, "onImpactAny", null));
                Invoke(Get<object>(hurt, "onImpactPlayer", null));
            }
            catch (Exception) { }
        }

        private static void Invoke(object unityEvent)
        {
            MethodInfo m = unityEvent?.GetType().GetMethod("Invoke", Type.EmptyTypes);
            if (m != null) m.Invoke(unityEvent, null);
        }
    }
}
