/*
 * Relays bot state from the host to other clients over Photon raised events, and lets clients
 * announce their version to the host. The component subscribes to Photon callbacks only while the
 * game is multiplayer. On the host it sends every active bot's BotState at a fixed interval as an
 * unreliable event, while speech and grab releases go out reliably through the static senders.
 * OnEvent unpacks payloads by array position and accepts state, speech and grab only from the
 * master client. It then hands each one to the matching bot's puppet, speech or grab code.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoBots;

/// <summary>Host → others: each bot's state, speech and grab release; clients say hello to the host. Payloads are object[].</summary>
internal sealed class BotNet : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// BotPuppet.ReceiveSnapshot takes this spacing when it sets its interpolation target time.
    /// </summary>
    internal const float SendInterval = 0.05f; // 20 Hz
    /// <summary>
    /// Next unscaled time at which the host may send state; unscaled time keeps the rate at 20 Hz
    /// when the time scale changes.
    /// </summary>
    private float _nextSend;
    /// <summary>
    /// Tracks whether this object is registered for Photon callbacks, so registering and
    /// unregistering each happen once.
    /// </summary>
    private bool _registered;

    private static readonly RaiseEventOptions ToOthers = new() { Receivers = ReceiverGroup.Others };
    private static readonly RaiseEventOptions ToMaster = new() { Receivers = ReceiverGroup.MasterClient };

    /// <summary>
    /// Codes are the configured base plus 0 to 3. The byte cast wraps past 255, so a base of 254
    /// gives 254, 255, 0 and 1.
    /// </summary>
    private static byte CodeState => BotConfig.EventCodeBase.Value;
    private static byte CodeSay => (byte)(BotConfig.EventCodeBase.Value + 1);
    private static byte CodeGrab => (byte)(BotConfig.EventCodeBase.Value + 2);
    private static byte CodeHello => (byte)(BotConfig.EventCodeBase.Value + 3);

    private void OnDisable()
    {
        // Unregistering on disable stops Photon from calling OnEvent on an inactive component.
        if (_registered) PhotonNetwork.RemoveCallbackTarget(this);
        _registered = false;
    }

    private void LateUpdate()
    {
        if (!GameIsMultiplayer)
        {
            if (_registered) { PhotonNetwork.RemoveCallbackTarget(this); _registered = false; }
            return;
        }
        if (!_registered) { PhotonNetwork.AddCallbackTarget(this); _registered = true; }
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // Nothing is sent while the host is alone in the room.
        if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1) return;
        if (Time.unscaledTime < _nextSend) return;
        _nextSend = Time.unscaledTime + SendInterval;

        foreach (var bot in BotRegistry.Bots)
        {
            if (!bot.Puppet || !bot.Avatar || !bot.Avatar.gameObject.activeInHierarchy) continue;
            BotState s = bot.Puppet.State;
            // This element order is the index contract OnEvent reads back: view id at 0, then
            // position, rotation, camera position and rotation, velocity, puller, aim point, and
            // packed flags at 8. With unreliable sending, a lost snapshot is replaced by the next
            // one.
            var data = new object[] { bot.ViewId, s.Position, s.Rotation, s.CameraPosition, s.CameraRotation, s.VelocityWorld, s.Puller, s.AimPoint, s.Flags };
            PhotonNetwork.RaiseEvent(CodeState, data, ToOthers, SendOptions.SendUnreliable);
        }
    }

    internal static bool GameIsMultiplayer => GameManager.instance && SemiFunc.IsMultiplayer();
    internal static bool IsHost => GameIsMultiplayer && PhotonNetwork.IsMasterClient;

    internal static void SendSay(BotInfo bot, string text)
    {
        // Only the host in a room sends; anywhere else the call does nothing.
        if (!GameIsMultiplayer || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(CodeSay, new object[] { bot.ViewId, text }, ToOthers, SendOptions.SendReliable);
    }

    internal static void SendGrabState(BotInfo bot, bool grabbing)
    {
        if (!GameIsMultiplayer || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(CodeGrab, new object[] { bot.ViewId, grabbing }, ToOthers, SendOptions.SendReliable);
    }

    /// <summary>A client says hello to the host with its version.</summary>
    internal static void SendHello()
    {
        // The check is the reverse of the host senders: only a non-host client in a room sends,
        // and only to the master client.
        if (!GameIsMultiplayer || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(CodeHello, new object[] { Plugin.Version }, ToMaster, SendOptions.SendReliable);
    }

    public void OnEvent(EventData photonEvent)
    {
        byte code = photonEvent.Code;
        // Events with other codes are left to other callback targets.
        if (code != CodeState && code != CodeSay && code != CodeGrab && code != CodeHello) return;
        try
        {
            // Payloads that aren't object arrays, or are empty, are dropped. Elements of the wrong
            // type make the casts below throw, and the catch logs that.
            if (photonEvent.CustomData is not object[] data || data.Length == 0) return;
            // Hello is handled before the sender check, so it is accepted from any player. A
            // version that isn't a string arrives as null.
            if (code == CodeHello)
            {
                BotManager.OnHello(photonEvent.Sender, data[0] as string);
                return;
            }

            var sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
            if (sender == null || !sender.IsMasterClient) return;   // only the host's
            // Bots are matched by the view id at index 0; unknown ids and bots without a puppet
            // are ignored.
            BotInfo bot = BotRegistry.GetByView((int)data[0]);
            if (bot == null || !bot.Puppet) return;

            // A state event needs all nine elements; shorter ones are ignored.
            if (code == CodeState && data.Length >= 9)
            {
                var s = new BotState
                {
                    Position = (Vector3)data[1],
                    Rotation = (Quaternion)data[2],
                    CameraPosition = (Vector3)data[3],
                    CameraRotation = (Quaternion)data[4],
                    VelocityWorld = (Vector3)data[5],
                    Puller = (Vector3)data[6],
                    AimPoint = (Vector3)data[7],
                };
                s.SetFlags((int)data[8]);
                bot.Puppet.ReceiveSnapshot(s);
            }
            else if (code == CodeSay && data.Length >= 2)
            {
                BotSpeech.Show(bot, data[1] as string);
            }
            else if (code == CodeGrab && data.Length >= 2)
            {
                // Only a release is acted on here, clearing the local grab; a grab start is
                // ignored.
                if (!(bool)data[1] && bot.Avatar) BotGrab.ClearLocal(bot.Avatar.physGrabber);
            }
        }
        catch (System.Exception ex) { Plugin.Debug("Bad RepoBots event " + code + ": " + ex.Message); }
    }
}
