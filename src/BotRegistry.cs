/*
 * Tracks spawned bots and the Photon views that belong to them, and changes those views' local
 * ownership flags so the host's client handles them as remote. Spawn data carries the marker
 * string at index 0, then name, steam id and color (or the voice tag), and HasMarker or
 * TryReadInstantiationData checks this before anything else. RegisterEarly stores a BotInfo keyed
 * by the avatar's view ID and forces every marked view of the same instantiation remote.
 * RestoreOwnership reverses the flags, and Unregister or Prune drops the records.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Bookkeeping for spawned bots, plus the trick that makes the host treat a locally spawned bot's
    /// views as remote ones instead of its own.
    /// </summary>
    internal static class BotRegistry
    {
        /// <summary>
        /// Every spawn array built here starts with this string; HasMarker also requires the array
        /// to have at least four entries.
        /// </summary>
        internal const string Marker = "RepoBots.v1";
        /// <summary>
        /// Placed in the steam-id slot (index 2) to tell a voice object's data apart from an
        /// avatar's.
        /// </summary>
        internal const string VoiceTag = "#voice";

        /// <summary>
        /// Resolved once when the class loads; if the setter is missing, this becomes a delegate
        /// that does nothing, so ForceRemote and RestoreOwnership leave IsMine as it is.
        /// </summary>
        private static readonly Action<PhotonView, bool> SetIsMine = BuildIsMineSetter();
        /// <summary>
        /// May be null; each use checks for null and ignores exceptions from the call.
        /// </summary>
        private static readonly MethodInfo AmOwnerSetter = AccessTools.PropertySetter(typeof(PhotonView), "AmOwner");

        /// <summary>
        /// One entry per registered avatar; Prune and Unregister remove entries.
        /// </summary>
        internal static readonly List<BotInfo> Bots = new List<BotInfo>();
        /// <summary>
        /// Keyed only by the avatar's own view ID, not by its child views.
        /// </summary>
        private static readonly Dictionary<int, BotInfo> ByAvatarView = new Dictionary<int, BotInfo>();
        /// <summary>
        /// Every view forced remote, child views included; entries leave through RestoreOwnership,
        /// or all at once in Prune when no bot remains.
        /// </summary>
        private static readonly HashSet<int> BotViewIds = new HashSet<int>();

        /// <summary>
        /// Time.time of the most recent bot registration.
        /// </summary>
        internal static float LastBotAwakeTime = -100f;

        internal static int SuppressPlayerSpawn;
        internal static PlayerAvatar InSetupOf;
        internal static bool AllowDestroy;

        private static Action<PhotonView, bool> BuildIsMineSetter()
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(PhotonView), "IsMine");
            if (setter == null)
            {
                Plugin.Log.LogError("PhotonView.IsMine setter not found - bots will act like the host's own player. Tell the mod author.");
                // An empty delegate instead of null, so callers never need a null check.
                return (view, value) => { };
            }
            return (view, value) => setter.Invoke(view, new object[] { value });
        }

        internal static object[] MakeInstantiationData(string name, string steamId, int color)
        {
            // Layout [marker, name, steamId, color] is the one TryReadInstantiationData reads
            // back.
            return new object[] { Marker, name, steamId, color };
        }

        internal static object[] MakeVoiceData(string name)
        {
            // Keeps the four-slot layout so HasMarker accepts it, with VoiceTag in the steam-id
            // slot and -1 as color.
            return new object[] { Marker, name, VoiceTag, -1 };
        }

        internal static bool IsBotVoice(PhotonView view)
        {
            return view && IsBotVoiceData(view.InstantiationData);
        }

        internal static bool IsBotVoiceData(object[] data)
        {
            // HasMarker guarantees at least four entries, so index 2 is in range.
            return HasMarker(data) && data[2] as string == VoiceTag;
        }

        /// <summary>
        /// Every marked view under the anchor's root that belongs to the same instantiation.
        /// </summary>
        internal static List<PhotonView> ViewsOf(PhotonView anchor)
        {
            List<PhotonView> views = new List<PhotonView>();
            if (!anchor) return views;
            int instantiationId = anchor.InstantiationId;
            // Searches the whole hierarchy under the anchor's root, inactive objects included.
            foreach (PhotonView view in anchor.transform.root.GetComponentsInChildren<PhotonView>(true))
            {
                if (!view || !HasMarker(view.InstantiationData)) continue;
                // An instantiation id of 0 or less turns this filter off, so every marked view
                // under the root is kept.
                if (instantiationId > 0 && view.InstantiationId != instantiationId) continue;
                views.Add(view);
            }
            // A marked anchor that the search missed is appended last; an unmarked anchor is never
            // included.
            if (!views.Contains(anchor) && HasMarker(anchor.InstantiationData)) views.Add(anchor);
            return views;
        }

        internal static bool HasMarker(object[] data)
        {
            if (data == null || data.Length < 4) return false;
            string marker = data[0] as string;
            return marker != null && marker == Marker;
        }

        internal static void MarkBotView(PhotonView view)
        {
            BotViewIds.Add(view.ViewID);
            ForceRemote(view);
        }

        internal static bool TryReadInstantiationData(PhotonView view, out string name, out string steamId, out int color)
        {
            name = null;
            steamId = null;
            color = 0;
            if (!view) return false;
            object[] data = view.InstantiationData;
            if (data == null || data.Length < 4) return false;
            string marker = data[0] as string;
            if (marker == null || marker != Marker) return false;
            name = data[1] as string;
            steamId = data[2] as string;
            // A non-int color reads as 0. The outs are filled even when false is returned, and
            // voice data passes: name, "#voice" and -1 give true.
            color = data[3] is int c ? c : 0;
            return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(steamId);
        }

        internal static bool IsBot(PlayerAvatar avatar)
        {
            // Returns false right away while nothing is registered; child views of a bot don't
            // count, only avatar view IDs.
            if (!avatar || ByAvatarView.Count == 0) return false;
            PhotonView view = avatar.GetComponent<PhotonView>();
            return view && ByAvatarView.ContainsKey(view.ViewID);
        }

        /// <summary>
        /// View ID 0 is never treated as a bot view.
        /// </summary>
        internal static bool IsBotView(int viewId) => viewId != 0 && BotViewIds.Contains(viewId);

        internal static BotInfo Get(PlayerAvatar avatar)
        {
            if (!avatar || ByAvatarView.Count == 0) return null;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (!view) return null;
            ByAvatarView.TryGetValue(view.ViewID, out BotInfo info);
            return info;
        }

        internal static BotInfo GetByView(int viewId)
        {
            ByAvatarView.TryGetValue(viewId, out BotInfo info);
            return info;
        }

        internal static BotInfo RegisterEarly(PlayerAvatar avatar, PhotonView view, string name, string steamId, int color)
        {
            LastBotAwakeTime = Time.time;
            BotInfo info = new BotInfo
            {
                SpawnTime = Time.time,
                Avatar = avatar,
                Name = name,
                SteamId = steamId,
                ColorIndex = color,
                ViewId = view.ViewID
            };
            // Every marked view of the instantiation is forced remote, not only the avatar's.
            // Registering the same view ID twice overwrites the dictionary entry but adds a second
            // list entry.
            foreach (PhotonView v in ViewsOf(view))
            {
                BotViewIds.Add(v.ViewID);
                ForceRemote(v);
            }
            ByAvatarView[view.ViewID] = info;
            Bots.Add(info);
            Plugin.Debug($"Registered bot '{name}' view {view.ViewID} ({BotViewIds.Count} bot views total)");
            return info;
        }

        internal static void ForceRemote(PhotonView view)
        {
            // Unmarked views are left alone; AmOwner is cleared only if its setter was found.
            if (!view || !HasMarker(view.InstantiationData)) return;
            if (view.IsMine) SetIsMine(view, false);
            if (view.AmOwner && AmOwnerSetter != null)
            {
                try { AmOwnerSetter.Invoke(view, new object[] { false }); } catch (Exception) { }
            }
        }

        internal static void SetMine(PhotonView view, bool mine)
        {
            if (view) SetIsMine(view, mine);
        }

        internal static void RestoreOwnership(BotInfo info)
        {
            if (info?.Avatar == null) return;
            PhotonView view = info.Avatar.GetComponent<PhotonView>();
            RestoreOwnership(ViewsOf(view));
        }

        internal static void RestoreOwnership(List<PhotonView> views)
        {
            foreach (PhotonView view in views)
            {
                // Every client drops the IDs, but only the master client sets IsMine back, and
                // AmOwner only when the view's owner actor is the local player.
                BotViewIds.Remove(view.ViewID);
                if (!PhotonNetwork.IsMasterClient) continue;
                SetIsMine(view, true);
                if (AmOwnerSetter != null && view.OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    try { AmOwnerSetter.Invoke(view, new object[] { true }); } catch (Exception) { }
                }
            }
        }

        internal static void Unregister(BotInfo info)
        {
            if (info == null) return;
            // BotViewIds is left as it is here; RestoreOwnership or Prune empties it.
            Bots.Remove(info);
            ByAvatarView.Remove(info.ViewId);
        }

        internal static void Prune()
        {
            // Walks backwards so RemoveAt doesn't shift entries not yet visited; only bots whose
            // avatar object is gone are dropped.
            for (int i = Bots.Count - 1; i >= 0; i--)
            {
                if (Bots[i].Avatar) continue;
                ByAvatarView.Remove(Bots[i].ViewId);
                Bots.RemoveAt(i);
            }
            // View IDs aren't linked to individual bots, so they are cleared only once no bot is
            // left.
            if (Bots.Count == 0 && BotViewIds.Count > 0) BotViewIds.Clear();
        }

        internal static bool NameTaken(string name)
        {
            if (GameDirector.instance == null) return false;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                // Case-insensitive and includes bots; without a GameDirector, no name counts as
                // taken.
                if (p && string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
