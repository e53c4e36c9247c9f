// Stand-in for the Photon server's part: one room served over a loopback TCP port, so runs of the example on
// this machine share it. The host's run serves the room; a client's run joins it. Across go players joining,
// instantiations (buffered for late joiners), RPCs and events, with the payload types the mod sends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Photon.Pun
{
    internal enum Msg : byte { Join = 1, Welcome, PlayerJoined, Instantiate, Destroy, Rpc, Event, PlayerLeft }

    /// <summary>One connection: messages are object[] whose first value is the <see cref="Msg"/>.</summary>
    internal sealed class Peer
    {
        readonly TcpClient _tcp;
        readonly BinaryWriter _out;
        internal int Actor;

        internal Peer(TcpClient tcp, ConcurrentQueue<(Peer, object[])> inbox)
        {
            _tcp = tcp;
            _out = new BinaryWriter(tcp.GetStream());
            var reader = new BinaryReader(tcp.GetStream());
            new Thread(() =>
            {
                try { while (true) inbox.Enqueue((this, (object[])Wire.Read(new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())))))); }
                catch (Exception) { inbox.Enqueue((this, new object[] { (byte)Msg.PlayerLeft, Actor })); }
            }) { IsBackground = true }.Start();
        }

        internal void Send(object[] message)
        {
            var buffer = new MemoryStream();
            Wire.Write(new BinaryWriter(buffer), message);
            // Every message goes over TCP, so unreliable events and RPCs arrive just like reliable
            // ones, unlike Photon, where unreliable messages may be lost.
            lock (_out) { _out.Write((int)buffer.Length); _out.Write(buffer.ToArray()); _out.Flush(); }
        }
    }

    /// <summary>The payload types the mod sends, written and read back.</summary>
    internal static class Wire
    {
        static readonly Type[] Types =
        {
            null, typeof(int), typeof(byte), typeof(float), typeof(bool), typeof(string), typeof(Vector3), typeof(Quaternion),
            typeof(object[]), typeof(int[]), typeof(byte[]), typeof(float[]), typeof(bool[]), typeof(string[]),
        };

        internal static void Write(BinaryWriter w, object o)
        {
            int code = o == null ? 0 : Array.IndexOf(Types, o.GetType());
            // Only the types in the table can be sent here, and anything else throws, unlike
            // Photon, which also serializes types such as long, short, double, Hashtable and
            // dictionaries, as well as custom types once they are registered.
            if (code < 0) throw new NotSupportedException("Photon can't send a " + o.GetType().Name);
            w.Write((byte)code);
            switch (o)
            {
                case null: break;
                case int i: w.Write(i); break;
                case byte b: w.Write(b); break;
                case float f: w.Write(f); break;
                case bool b: w.Write(b); break;
                case string s: w.Write(s); break;
                case Vector3 v: w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case Array a: w.Write(a.Length); foreach (var e in a) Write(w, e); break;
            }
        }

        internal static object Read(BinaryReader r)
        {
            var type = Types[r.ReadByte()];
            if (type == null) return null;
            if (type == typeof(int)) return r.ReadInt32();
            if (type == typeof(byte)) return r.ReadByte();
            if (type == typeof(float)) return r.ReadSingle();
            if (type == typeof(bool)) return r.ReadBoolean();
            if (type == typeof(string)) return r.ReadString();
            if (type == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var array = Array.CreateInstance(type.GetElementType(), r.ReadInt32());
            for (int i = 0; i < array.Length; i++) array.SetValue(Read(r), i);
            return array;
        }
    }

    public static partial class PhotonNetwork
    {
        static readonly ConcurrentQueue<(Peer, object[])> Inbox = new ConcurrentQueue<(Peer, object[])>();
        static readonly List<Peer> Peers = new List<Peer>();
        static readonly List<object[]> Buffered = new List<object[]>();
        static Peer _host;

        /// <summary>Lines about reliable events raised and received, for the program to print.</summary>
        public static readonly List<string> Traffic = new List<string>();

        /// <summary>Serves the current room on this loopback port.</summary>
        public static void Serve(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var peer = new Peer(listener.AcceptTcpClient(), Inbox);
                    lock (Peers) Peers.Add(peer);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the room served on this loopback port as a client.</summary>
        public static void Join(int port, string nickName)
        {
            _host = new Peer(new TcpClient("127.0.0.1", port), Inbox);
            _host.Send(new object[] { (byte)Msg.Join, nickName });
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (CurrentRoom == null)
            {
                if (DateTime.UtcNow > deadline) throw new IOException("no answer from the room on port " + port);
                if (Inbox.TryDequeue(out var item)) Receive(item.Item1, item.Item2);
                else Thread.Sleep(10);
            }
        }

        /// <summary>Handles what arrived since the last frame; the program calls it every frame.</summary>
        public static void Service()
        {
            while (Inbox.TryDequeue(out var item)) Receive(item.Item1, item.Item2);
        }

        /// <summary>Sends to the others in the room: the host to its clients, a client to the host (which passes it on).</summary>
        static void Broadcast(object[] message, Peer except = null, bool buffer = false)
        {
            if (buffer && IsMasterClient) Buffered.Add(message);
            if (_host != null) { _host.Send(message); return; }
            lock (Peers)
                foreach (var p in Peers.ToArray())
                {
                    if (p == except || p.Actor == 0) continue;
                    try { p.Send(message); }
                    catch (IOException) { Peers.Remove(p); }   // that player left
                }
        }

        static void Receive(Peer from, object[] m)
        {
            switch ((Msg)(byte)m[0])
            {
                case Msg.Join:
                {
                    var player = AddPlayer((string)m[1]);
                    from.Actor = player.ActorNumber;
                    var players = PlayerList.SelectMany(p => new object[] { p.ActorNumber, p.NickName }).ToArray();
                    from.Send(new object[] { (byte)Msg.Welcome, player.ActorNumber, players });
                    foreach (var b in Buffered) from.Send(b);
                    Broadcast(new object[] { (byte)Msg.PlayerJoined, player.ActorNumber, player.NickName }, from);
                    break;
                }
                case Msg.Welcome:
                {
                    var room = new Realtime.Room("local") { MasterClientId = 1 };
                    var players = (object[])m[2];
                    for (int i = 0; i < players.Length; i += 2)
                        room.Players[(int)players[i]] = new Realtime.Player((int)players[i], (string)players[i + 1], (int)players[i] == (int)m[1]);
                    LocalPlayer = room.Players[(int)m[1]];
                    CurrentRoom = room;
                    break;
                }
                case Msg.PlayerJoined:
                    CurrentRoom.Players[(int)m[1]] = new Realtime.Player((int)m[1], (string)m[2], false);
                    break;
                case Msg.PlayerLeft:
                {
                    // A player who leaves takes what they instantiated along.
                    int actor = (int)m[1];
                    // The master client never changes in this stub. When a client's connection to
                    // the host drops, the peer's Actor is still 0, so nothing happens. PUN instead
                    // makes another player master client when the master leaves.
                    if (CurrentRoom == null || actor == 0 || !CurrentRoom.Players.Remove(actor)) break;
                    lock (Peers) Peers.Remove(from);
                    if (from != _host) Broadcast(m, from);
                    Unbuffer(ids => ids[0] / MaxViewIds == actor);
                    foreach (var v in Views.Values.Where(v => v && v.OwnerActorNr == actor).ToList()) UnityEngine.Object.Destroy(v.gameObject);
                    break;
                }
                case Msg.Instantiate:
                    if (from != _host) Broadcast(m, from, true);
                    Build((string)m[1], (Vector3)m[2], (Quaternion)m[3], (object[])m[4], 0, (int[])m[5]);
                    break;
                case Msg.Destroy:
                    if (from != _host) Broadcast(m, from);
                    Unbuffer(ids => ids.Contains((int)m[1]));
                    var view = GetPhotonView((int)m[1]);
                    if (view) UnityEngine.Object.Destroy(view.gameObject);
                    break;
                case Msg.Rpc:
                {
                    var target = (RpcTarget)(int)m[4];
                    if (from != _host && target != RpcTarget.MasterClient) Broadcast(m, from, target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered);
                    var v = GetPhotonView((int)m[1]);
                    if (v && (target != RpcTarget.MasterClient || IsMasterClient)) Invoke(v, (string)m[2], (object[])m[3], CurrentRoom.GetPlayer((int)m[5]));
                    break;
                }
                case Msg.Event:
                {
                    var receivers = (Realtime.ReceiverGroup)(int)m[4];
                    if (from != _host && receivers != Realtime.ReceiverGroup.MasterClient) Broadcast(m, from);
                    if (receivers == Realtime.ReceiverGroup.MasterClient && !IsMasterClient) break;
                    var e = new ExitGames.Client.Photon.EventData { Code = (byte)m[1], CustomData = m[2], Sender = (int)m[3] };
                    if ((bool)m[5]) Traffic.Add($"[net] received event {e.Code} from #{e.Sender}: {Describe(e.CustomData)}");
                    Deliver(e);
                    break;
                }
            }
        }

        /// <summary>Late joiners no longer get the instantiations whose view ids match.</summary>
        static void Unbuffer(Predicate<int[]> views) => Buffered.RemoveAll(b => (Msg)(byte)b[0] == Msg.Instantiate && views((int[])b[5]));

        internal static string Describe(object o) => o is Array a ? "[" + string.Join(", ", a.Cast<object>().Select(Describe)) + "]" : o?.ToString() ?? "null";
    }
}
