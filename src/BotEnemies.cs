using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Make enemies see bots.
    ///
    /// Each enemy is told about the bot's avatar through PlayerAdded(viewId),
    /// on the enemy itself or on one of its child behaviours. Game builds
    /// differ, so every call is guarded.
    /// </summary>
    internal static class BotEnemies
    {
        /// <summary>Teach every enemy about <paramref name="bot"/>.</summary>
        internal static void Register(PlayerAvatar bot, PhotonView view = null)
        {
            if (!bot) return;
            if (!view) view = bot.photonView;
            if (!view || view.ViewID == 0) return;
            CheckLevel();
            foreach (Component enemy in AllEnemies())
            {
                // The key packs the enemy's instance id into the high 32 bits and the view id into
                // the low 32, so each enemy and bot pair is registered once.
                long key = ((long)enemy.GetInstanceID() << 32) ^ (uint)view.ViewID;
                if (Done.Contains(key)) continue;
                if (Add(enemy, view.ViewID))
                    Done.Add(key);
            }
        }

        /// <summary>Cheap per-second sweep for enemies spawned after a bot arrived.</summary>
        internal static void Sweep()
        {
            // Sweeps run at most once a second, and only while bots exist.
            if (Time.time < _nextSweep || BotRegistry.Bots.Count == 0) return;
            _nextSweep = Time.time + 1f;
            foreach (BotInfo b in BotRegistry.Bots)
                if (b.Avatar) Register(b.Avatar);
        }

        private static int _level;
        private static float _nextSweep;

        private static void CheckLevel()
        {
            int id = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (id == _level) return;
            _level = id;
            // Instance ids from a previous level are discarded, so the set does not grow across
            // levels.
            Done.Clear();
        }

        private static bool Add(Component enemy, int viewId)
        {
            // The enemy's own PlayerAdded is preferred; children are tried only when that call
            // fails.
            if (Refl.Call(enemy, enemy.GetType(), "PlayerAdded", out _, viewId))
                return true;
            // Different builds put it on a child behaviour.
            bool any = false;
            foreach (MonoBehaviour mb in enemy.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb && mb != enemy && Refl.Call(mb, mb.GetType(), "PlayerAdded", out _, viewId))
                    any = true;
            return any;
        }

        private static readonly HashSet<long> Done = new HashSet<long>();
        private static readonly List<Component> Buffer = new List<Component>();

        private static List<Component> AllEnemies()
        {
            // The shared buffer is reused, so the returned list is only valid until the next call.
            Buffer.Clear();
            HashSet<int> seen = new HashSet<int>();
            // The director's list comes first.
            try
            {
                if (EnemyDirector.instance
                    && Refl.Get<IList>(EnemyDirector.instance, "enemiesSpawned") is IList list)
                {
                    foreach (object entry in list)
                    {
                        Component e = Refl.Get<Component>(entry, "Enemy");
                        if (e && seen.Add(e.GetInstanceID())) Buffer.Add(e);
                    }
                }
            }
            catch (Exception) { }
            // The scene scan adds enemies missing from the director's list; the seen set removes
            // duplicates.
            foreach (Enemy e in UnityEngine.Object.FindObjectsOfType<Enemy>())
                if (e && seen.Add(e.GetInstanceID())) Buffer.Add(e);
            return Buffer;
        }
    }

    /// <summary>
    /// The level's PhysGrabHinge objects, cached per level, and whether a
    /// hinge is closed and intact.
    /// </summary>
    internal static class BotHinges
    {
        internal static List<Component> All()
        {
            // Cache per level to avoid a FindObjectsOfType on every call;
            // re-list every few seconds for hinges added later.
            int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
            // The list is rebuilt on a level change or every five seconds.
            if (level != _level || Time.time >= _next)
            {
                _level = level;
                _next = Time.time + 5f;
                Hinges.Clear();
                Type t = Refl.GameType("PhysGrabHinge");
                if (t != null)
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(t))
                        if (o is Component c && c) Hinges.Add(c);
            }
            // Destroyed hinges are pruned on every call, between rebuilds.
            Hinges.RemoveAll(h => !h);
            return Hinges;
        }

        internal static bool Closed(Component h)
            => Refl.Get(h, "closed", true) && !Refl.Get(h, "broken", false) && !Refl.Get(h, "dead", false);

        private static readonly List<Component> Hinges = new List<Component>();
        private static float _next;
        private static int _level;
    }
}
