// Stand-in for Photon PUN 2 and Photon Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// one room on this machine (shared with other runs through Loopback.cs). Views, ownership, instantiation
// from registered prefabs, RPC dispatch to [PunRPC] methods and RaiseEvent to the callback targets its
// receiver group names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; }
        public int MasterClientId { get; set; }
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
        public Player Sender { get; }
        public PhotonView photonView { get; }
    }

    /// <summary>
    /// This class is empty in this stub, unlike PUN's PhotonStream, which has IsWriting, SendNext
    /// and ReceiveNext.
    /// </summary>
    public class PhotonStream
    {
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class PhotonView : MonoBehaviour
    {
        int _viewId, _controller;

        public List<Component> ObservedComponents { get; set; } = new List<Component>();
        public object[] InstantiationData { get; set; }
        public int InstantiationId { get; set; }
        public int OwnerActorNr { get; set; }
        public bool IsMine { get; private set; }
        public bool AmOwner { get; private set; }

        /// <summary>Setting the id registers the view and gives it to the local actor.</summary>
        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0) PhotonNetwork.Views.Remove(_viewId);
                _viewId = value;
                if (value == 0) return;
                PhotonNetwork.Views[value] = this;
                int local = PhotonNetwork.LocalPlayer?.ActorNumber ?? 1;
                OwnerActorNr = value / PhotonNetwork.MaxViewIds == 0 ? 0 : value / PhotonNetwork.MaxViewIds;
                AmOwner = OwnerActorNr == local;
                IsMine = AmOwner || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient) || !PhotonNetwork.InRoom;
                ControllerActorNr = OwnerActorNr == 0 ? (PhotonNetwork.CurrentRoom?.MasterClientId ?? local) : OwnerActorNr;
            }
        }

        public int ControllerActorNr
        {
            get => _controller;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _controller = value;
        }

        public static PhotonView Find(int viewId) => PhotonNetwork.GetPhotonView(viewId);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.SendRpc(this, methodName, target, parameters);

        void OnDestroy() { if (_viewId != 0 && PhotonNetwork.Views.TryGetValue(_viewId, out var v) && v == this) PhotonNetwork.Views.Remove(_viewId); }
    }

    public static partial class PhotonNetwork
    {
        public const int MaxViewIds = 1000;
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static readonly List<IOnEventCallback> Targets = new List<IOnEventCallback>();
        static readonly Dictionary<int, int> NextViewNumber = new Dictionary<int, int>();

        /// <summary>The game's networked prefabs by name; each builds its object inactive.</summary>
        public static readonly Dictionary<string, Func<GameObject>> Prefabs = new Dictionary<string, Func<GameObject>>();

        /// <summary>Every event raised on this machine, in order: what the example reads of what was sent.</summary>
        public static readonly List<(byte code, object content, ReceiverGroup receivers)> SentEvents = new List<(byte, object, ReceiverGroup)>();

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        static bool Networked => CurrentRoom != null;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => CurrentRoom != null && LocalPlayer != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>Opens a room on this machine with the local player as its master client.</summary>
        public static void CreateRoom(string roomName, string nickName)
        {
            // The room exists as soon as this returns, unlike PUN, where CreateRoom only sends a
            // request and the room is joined later through callbacks.
            CurrentRoom = new Room(roomName);
            Buffered.Clear();
            LocalPlayer = new Player(1, nickName, true);
            CurrentRoom.Players[1] = LocalPlayer;
            CurrentRoom.MasterClientId = 1;
        }

        /// <summary>Leaves the room; the game runs offline (singleplayer).</summary>
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = null; }

        /// <summary>Another player enters the room.</summary>
        public static Player AddPlayer(string nickName)
        {
            int nr = CurrentRoom.Players.Keys.Max() + 1;
            var p = new Player(nr, nickName, false);
            CurrentRoom.Players[nr] = p;
            return p;
        }

        public static PhotonView GetPhotonView(int viewId) => Views.TryGetValue(viewId, out var v) && v ? v : null;

        public static int AllocateViewID(int actorNumber)
        {
            // Ids already in use, and an actor passing MaxViewIds - 1 ids, go unchecked here,
            // unlike PUN, which skips used ids and throws when an actor runs out.
            NextViewNumber.TryGetValue(actorNumber, out int n);
            NextViewNumber[actorNumber] = ++n;
            return actorNumber * MaxViewIds + n;
        }

        /// <summary>
        /// The group argument is ignored, and outside a room the object is built anyway, unlike
        /// PUN, which logs an error and returns null there unless in offline mode.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Build(prefabName, position, rotation, data, LocalPlayer?.ActorNumber ?? 1);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Build(prefabName, position, rotation, data, 0);

        static GameObject Build(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner, int[] given = null)
        {
            if (!Prefabs.TryGetValue(prefabName, out var make))
            {
                Debug.LogError($"PhotonNetwork.Instantiate: no prefab '{prefabName}'");
                return null;
            }
            var go = make();
            go.SetActive(false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            var views = go.GetComponentsInChildren<PhotonView>(true);
            var ids = given ?? views.Select(_ => AllocateViewID(owner)).ToArray();
            for (int i = 0; i < views.Length; i++)
            {
                views[i].InstantiationId = ids[0];
                views[i].InstantiationData = data;
                views[i].ViewID = ids[i];
            }
            go.SetActive(true);
            if (given == null && Networked) Broadcast(new object[] { (byte)Msg.Instantiate, prefabName, position, rotation, data, ids }, null, true);
            return go;
        }

        public static void Destroy(GameObject target)
        {
            if (!target) return;
            var view = target.GetComponent<PhotonView>();
            if (view && !view.IsMine && InRoom)
            {
                Debug.LogError($"Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: {view.ViewID}");
                return;
            }
            UnityEngine.Object.Destroy(target);
            if (view && Networked)
            {
                Unbuffer(ids => ids.Contains(view.ViewID));
                Broadcast(new object[] { (byte)Msg.Destroy, view.ViewID });
            }
        }

        public static void Destroy(PhotonView targetView) { if (targetView) Destroy(targetView.gameObject); }

        public static void AddCallbackTarget(object target) { if (target is IOnEventCallback cb && !Targets.Contains(cb)) Targets.Add(cb); }
        public static void RemoveCallbackTarget(object target) { if (target is IOnEventCallback cb) Targets.Remove(cb); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // This stub raises events outside a room too and returns true, unlike PUN, which
            // returns false with a warning when not in a room or when the code is 200 or more.
            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            SentEvents.Add((eventCode, eventContent, receivers));
            if (sendOptions.Reliability) Traffic.Add($"[net] sent event {eventCode} to {receivers}: {Describe(eventContent)}");
            bool local = receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (local) Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer?.ActorNumber ?? 0 });
            if (Networked && !(receivers == ReceiverGroup.MasterClient && IsMasterClient))
                Broadcast(new object[] { (byte)Msg.Event, eventCode, eventContent, LocalPlayer.ActorNumber, (int)receivers, sendOptions.Reliability });
            return true;
        }

        /// <summary>The receiving path: an event reaches every callback target on this machine.</summary>
        public static void Deliver(EventData photonEvent)
        {
            foreach (var t in Targets.ToArray()) t.OnEvent(photonEvent);
        }

        internal static void SendRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            // AllViaServer and AllBufferedViaServer run locally at once, and AllBufferedViaServer
            // is not buffered for late joiners, unlike PUN, which buffers it and runs ViaServer
            // calls when the server sends them back.
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                         && (target != RpcTarget.MasterClient || IsMasterClient || !InRoom);
            if (local) Invoke(view, methodName, parameters, LocalPlayer);
            if (!Networked || (target == RpcTarget.MasterClient && IsMasterClient)) return;
            try
            {
                Broadcast(new object[] { (byte)Msg.Rpc, view.ViewID, methodName, parameters ?? new object[0], (int)target, LocalPlayer.ActorNumber },
                    null, target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered);
            }
            catch (NotSupportedException e) { Debug.LogWarning($"RPC {methodName} not sent: {e.Message}"); }
        }

        /// <summary>Runs the [PunRPC] method of that name on the view's GameObject.</summary>
        public static void Invoke(PhotonView view, string methodName, object[] parameters, Player sender)
        {
            parameters = parameters ?? new object[0];
            foreach (var mb in view.gameObject.GetComponents<MonoBehaviour>())
            {
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                        var ps = m.GetParameters();
                        var args = new object[ps.Length];
                        // Arguments match by position only: missing ones get null or the type's
                        // default and extra ones are dropped. PUN instead checks them against the
                        // parameters and logs an error rather than call the method.
                        int n = Math.Min(parameters.Length, ps.Length);
                        Array.Copy(parameters, args, n);
                        if (ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                            args[ps.Length - 1] = new PhotonMessageInfo(sender, view);
                        for (int i = n; i < ps.Length; i++)
                            if (args[i] == null && ps[i].ParameterType.IsValueType) args[i] = Activator.CreateInstance(ps[i].ParameterType);
                        try { m.Invoke(mb, args); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                        return;
                    }
                }
            }
            Debug.LogError($"PhotonView with ID {view.ViewID} has no RPC method '{methodName}'");
        }
    }
}
