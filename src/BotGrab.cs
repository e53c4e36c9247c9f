/*
 * Lets a bot grab props on behalf of its avatar by driving the avatar's PhysGrabber and sending
 * the game's grab RPCs. Start picks the prop collider whose surface lies nearest the grab origin
 * and moves the puller there. It then links the grab and announces it to the master client and all
 * clients, and records the prop on the grabber. Release and ReleaseStatic send the matching end
 * and beam-off RPCs, then wipe the grabber's local fields through ClearLocal. StartStatic does the
 * grab for a StaticGrabObject at a caller-given point, and IsHolding reads the prop's own list of
 * grabbers.
 */
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Bots lift and haul physics props through the game's own photon RPCs.
/// </summary>
internal static class BotGrab
{
    /// <summary>Begins dragging (and, once close, carrying) a prop.</summary>
    internal static bool Start(BotInfo bot, PhysGrabObject target, Vector3? at = null)
    {
        PlayerAvatar avatar = bot.Avatar;
        // Returns false before any state changes or RPCs when the avatar or prop is missing or the
        // prop is dead.
        if (!avatar || !target || target.dead) return false;

        PhysGrabber grabber = avatar.physGrabber;
        if (!grabber) return false;

        PhotonView pv = avatar.photonView;

        try
        {
            Transform head = GameShim.LookTransform(avatar);
            // The eye position is the look transform's position when it exists and is not the
            // avatar root; otherwise it is 1.4 units above the avatar's root.
            Vector3 eyes = head && head != avatar.transform ? head.position : avatar.transform.position + Vector3.up * 1.4f;
            // A caller-supplied point only changes which collider is chosen; the eye position is
            // still used for the center fallback below.
            Vector3 from = at ?? eyes;

            PhysGrabObjectCollider best = null;
            Vector3 probe = target.centerPoint;
            float bestDistance = float.MaxValue;
            // Keeps the collider with the smallest squared distance from its closest point to the
            // origin. For example, squared distances of 4 and 1 pick the second, and probe becomes
            // its near point. Colliders without a Collider component fall back to their transform
            // position, and ties keep the earlier one.
            foreach (Transform t in target.colliders)
            {
                if (!t) continue;
                PhysGrabObjectCollider pgo = t.GetComponent<PhysGrabObjectCollider>();
                if (!pgo) continue;
                Collider col = t.GetComponent<Collider>();
                Vector3 near = col ? col.ClosestPoint(from) : t.position;
                float d = (near - from).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = pgo; probe = near; }
            }
            if (!best)
            {
                Plugin.Debug("Grab target has no PhysGrabObjectCollider: " + target.name);
                return false;
            }

            // Grab at the closest point on the prop's surface, or at its center
            // when that point sits right at the eyes.
            if ((probe - eyes).sqrMagnitude < 0.0001f) probe = target.centerPoint;

            Transform origin = head ? head : avatar.transform;
            // Expresses the prop's forward and up in the look transform's local space, normalized,
            // so GrabLink receives the prop's orientation relative to the bot's view.
            Vector3 forwardLocal = origin.InverseTransformDirection(target.transform.forward).normalized;
            Vector3 upLocal = origin.InverseTransformDirection(target.transform.up).normalized;

            SetPuller(grabber, probe);

            // Links locally first, then sends GrabStartedRPC to the master client only and the
            // beam activation to everyone.
            target.GrabLink(pv.ViewID, best.colliderID, probe, forwardLocal, upLocal);
            SafeRpc.Send(target.photonView, typeof(PhysGrabObject), "GrabStartedRPC", RpcTarget.MasterClient, new object[] { pv.ViewID });
            SafeRpc.Send(pv, typeof(PhysGrabber), "PhysGrabBeamActivateRPC", RpcTarget.All);

            // Mirror the grab on our own puller.
            grabber.grabbedPhysGrabObject = target;
            // These fields are set only after every RPC succeeded. If an earlier step throws, the
            // puller may already have moved while these stay unset.
            grabber.grabbedPhysGrabObjectColliderID = best.colliderID;
            return true;
        }
        catch (System.Exception e)
        {
            // Any exception becomes a false result with a warning, so callers only see success or
            // failure.
            Plugin.Log.LogWarning("Bot grab failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The end RPC needs the prop, its view and the bot's view; beam deactivation needs the bot's
    /// view and an active avatar. RPC failures are only logged, so ClearLocal and the grab-state
    /// report always run once an avatar exists.
    /// </summary>
    internal static void Release(BotInfo bot, PhysGrabObject target)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar) return;

        PhysGrabber grabber = avatar.physGrabber;
        PhotonView pv = avatar.photonView;

        try
        {
            if (target && target.photonView && pv)
            {
                SafeRpc.Send(target.photonView, typeof(PhysGrabObject), "GrabEndedRPC", RpcTarget.MasterClient, new object[] { pv.ViewID });
            }
            if (pv && avatar.gameObject.activeInHierarchy)
            {
                SafeRpc.Send(pv, typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC", RpcTarget.All);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Debug("Release RPCs failed: " + e.Message);
        }

        // Clear the puller's local state right away.
        ClearLocal(grabber);

        // Report that the bot has let go.
        BotNet.SendGrabState(bot, false);
    }

    /// <summary>
    /// Grabs a StaticGrabObject at the given point, setting the puller there too.
    /// </summary>
    internal static bool StartStatic(BotInfo bot, StaticGrabObject target, Vector3 point)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar || !target || !avatar.physGrabber) return false;

        PhotonView pv = avatar.photonView;
        PhotonView targetPv = target.GetComponent<PhotonView>();
        if (!targetPv) return false;

        try
        {
            SetPuller(avatar.physGrabber, point);
            // Unlike Start, the link goes to all clients as an RPC with the raw point, and no
            // grabbed-object fields are set locally.
            SafeRpc.Send(targetPv, typeof(StaticGrabObject), "GrabLinkRPC", RpcTarget.All, new object[] { pv.ViewID, point });
            SafeRpc.Send(targetPv, typeof(StaticGrabObject), "GrabStartedRPC", RpcTarget.MasterClient, new object[] { pv.ViewID });
            SafeRpc.Send(pv, typeof(PhysGrabber), "PhysGrabBeamActivateRPC", RpcTarget.All);
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Debug("Static grab failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The end RPC is sent only when the target has a PhotonView. ClearLocal runs even when an RPC
    /// throws, and no grab state is reported through BotNet here.
    /// </summary>
    internal static void ReleaseStatic(BotInfo bot, StaticGrabObject target)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar) return;

        PhotonView pv = avatar.photonView;
        try
        {
            PhotonView targetPv = target ? target.GetComponent<PhotonView>() : null;
            if (targetPv) SafeRpc.Send(targetPv, typeof(StaticGrabObject), "GrabEndedRPC", RpcTarget.MasterClient, new object[] { pv.ViewID });

            if (avatar.gameObject.activeInHierarchy)
                SafeRpc.Send(pv, typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC", RpcTarget.All);
        }
        catch (System.Exception e)
        {
            Plugin.Debug("Static release failed: " + e.Message);
        }
        ClearLocal(avatar.physGrabber);
    }

    /// <summary>
    /// Resets only the grabbed flag and the three object references; the collider ID and puller
    /// position keep their old values.
    /// </summary>
    internal static void ClearLocal(PhysGrabber grabber)
    {
        if (!grabber) return;
        grabber.grabbed = false;
        grabber.grabbedObjectTransform = null;
        grabber.grabbedPhysGrabObject = null;
        grabber.grabbedObject = null;
    }

    /// <summary>
    /// Moves the puller position, its point and its plane to the given position.
    /// </summary>
    internal static void SetPuller(PhysGrabber grabber, Vector3 position)
    {
        if (!grabber) return;
        // The stored position is always set, and the puller point and plane transforms are moved
        // only when they exist.
        grabber.physGrabPointPullerPosition = position;
        if (grabber.physGrabPointPuller) grabber.physGrabPointPuller.position = position;
        if (grabber.physGrabPointPlane) grabber.physGrabPointPlane.position = position;
    }

    internal static bool IsHolding(BotInfo bot, PhysGrabObject target)
    {
        // False whenever the prop, avatar or grabber is missing.
        return target && bot.Avatar && bot.Avatar.physGrabber && target.playerGrabbing.Contains(bot.Avatar.physGrabber);
    }
}
