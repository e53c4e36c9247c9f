/*
 * Drives a bot's PlayerAvatar fields from a BotState every frame instead of from physics and
 * input. On the host or in single player, it applies whatever State holds once HasState is set. On
 * other clients, it rebuilds State each frame by interpolating from the pose shown when the last
 * snapshot arrived toward that snapshot, over one send interval. The first Tick also creates the
 * body collider and takes over the spectate point. Apply runs in both Update and LateUpdate, and
 * any exception stops this component's updates for good and is reported.
 */
using UnityEngine;

namespace RepoBots;

/// <summary>Poses one bot's avatar from its state each frame; on other clients the state is interpolated from host snapshots.</summary>
internal sealed class BotPuppet : MonoBehaviour
{
    internal BotInfo Info;

    internal BotState State;
    internal bool HasState;
    private BotState _from, _to;
    private float _fromTime, _toTime;
    /// <summary>
    /// Count of snapshots received; while it is zero, a client keeps the spawn pose.
    /// </summary>
    private int _snapshots;
    private const float InterpDelay = 0.1f;

    internal void Init(BotInfo info) => Info = info;

    private void SetUp()
    {
        // The flag is set before the work, so a failing step is not retried every frame. Each step
        // has its own try, so one failure doesn't block the other.
        _setUp = true;
        try
        {
            if (!Info.Body) Info.Body = BotBodyCollider.Create(Info);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("Bot body collider failed (players will walk through it): " + ex.Message); }
        try
        {
            _spectatePoint = GameShim.TakeOverSpectatePoint(Info.Avatar);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("Bot spectate point failed: " + ex.Message); }
    }

    internal void ReceiveSnapshot(BotState s)
    {
        if (_snapshots == 0)
        {
            _from = s;                      // nothing to interpolate from: start exactly here rather than gliding in from the origin
            _fromTime = Time.time;
            State = s;                      // LateUpdate may pose the bot before this frame's Update runs
        }
        else
        {
            // Later snapshots start from the pose currently shown, so the bot doesn't jump when a
            // packet arrives early or late.
            _from = Current();
            _fromTime = Time.time;
        }
        _to = s;
        // The bot reaches the new snapshot one send interval (0.05 s) after it arrives.
        _toTime = Time.time + BotNet.SendInterval;
        _snapshots++;
        HasState = true;
    }

    private BotState Current()
    {
        // The span is kept above zero so the division below never divides by zero.
        float span = Mathf.Max(0.001f, _toTime - _fromTime);
        // For example, with a from time of 10.00 and a to time of 10.05, t is 0.4 at 10.02. Past
        // 10.05, t clamps to 1 and the pose holds at the last snapshot with no extrapolation.
        float t = Mathf.Clamp01((Time.time - _fromTime) / span);
        // Fields not blended below, such as velocity, flags, expression and drive input, come
        // straight from the newest snapshot.
        BotState s = _to;
        s.Position = Vector3.Lerp(_from.Position, _to.Position, t);
        s.Rotation = Quaternion.Slerp(_from.Rotation, _to.Rotation, t);
        s.CameraPosition = Vector3.Lerp(_from.CameraPosition, _to.CameraPosition, t);
        s.CameraRotation = Quaternion.Slerp(_from.CameraRotation, _to.CameraRotation, t);
        s.Puller = Vector3.Lerp(_from.Puller, _to.Puller, t);
        s.AimPoint = Vector3.Lerp(_from.AimPoint, _to.AimPoint, t);
        return s;
    }

    /// <summary>
    /// Once this is set, Update and LateUpdate return at once.
    /// </summary>
    private bool _failed;

    private bool _setUp;
    private Transform _spectatePoint;

    private void Update()
    {
        if (_failed) return;
        try { Tick(); }
        catch (System.Exception ex) { _failed = true; Safe.Report("BotPuppet", ex); }
    }

    private void Tick()
    {
        if (Info == null || !Info.Avatar) return;
        if (!_setUp) SetUp();
        // On clients, State is replaced by the interpolated pose before it is applied; on the host
        // or in single player it is applied as held.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (_snapshots == 0) return;                       // nothing received yet: keep the spawn pose
            State = Current();
            HasState = true;
        }
        if (HasState) Apply(State);
    }

    private void LateUpdate()
    {
        if (_failed || !HasState || Info == null || !Info.Avatar) return;
        // Unity runs LateUpdate after every Update, so applying again here overwrites, with the
        // bot state, any avatar fields other scripts changed during Update.
        try { Apply(State); }
        catch (System.Exception ex) { _failed = true; Safe.Report("BotPuppet", ex); }
    }

    /// <summary>
    /// Last applied expression id, -1 for none. BotExpression.Apply receives both the old and new
    /// ids and runs only when the id changes.
    /// </summary>
    private int _expression = -1;

    private Vector3 _lastAppliedPos;

    private void Apply(BotState s)
    {
        PlayerAvatar a = Info.Avatar;
        if (a.isDisabled || a.deadSet) return;

        // The last applied position starts at the zero vector, so the first delta is the distance
        // from the origin.
        a.clientPositionDelta = Vector3.Distance(_lastAppliedPos, s.Position);
        Quaternion prevBodyRot = a.clientRotation;          // before it is overwritten
        _lastAppliedPos = s.Position;
        a.clientPosition = s.Position;
        a.clientPositionCurrent = s.Position;
        a.clientRotation = s.Rotation;
        a.clientRotationCurrent = s.Rotation;
        a.clientPhysRiding = false;

        GameShim.SetLook(a, s.CameraPosition, s.CameraRotation, prevBodyRot, s.Rotation, s.Crouching, s.Crawling);
        if (_spectatePoint)
        {
            _spectatePoint.position = s.CameraPosition;
            _spectatePoint.rotation = s.CameraRotation;
        }

        SetCollisionSize(a, s.Crouching || s.Crawling);

        a.isCrouching = s.Crouching;
        a.isSprinting = s.Sprinting;
        a.isCrawling = s.Crawling;
        a.isSliding = false;
        a.isMoving = s.Moving;
        a.isGrounded = s.Grounded;
        a.Interact = false;

        // The game derives rbVelocity from the unity rigidbody velocity, which nothing drives here; do it ourselves.
        Vector3 localVel = Quaternion.Inverse(s.Rotation) * s.VelocityWorld;
        // For example, a bot turned 90° to the right and moving along world +X at 2 m/s gets local
        // velocity (0, 0, 2) and input direction (0, 0, 1).
        a.rbVelocity = localVel;
        a.rbVelocityRaw = s.VelocityWorld;
        a.InputDirection = s.Moving ? new Vector3(localVel.x, 0f, localVel.z).normalized : Vector3.zero;
        // Raw input uses the drive input when it is non-zero, otherwise the derived direction.
        Refl.Set(a, "InputDirectionRaw", s.DriveInput != Vector3.zero ? s.DriveInput : a.InputDirection);

        if (a.flashlightLightAim) a.flashlightLightAim.clientAimPoint = s.AimPoint;

        if (s.Expression != _expression)
        {
            BotExpression.Apply(a, _expression, s.Expression);
            _expression = s.Expression;
        }

        PhysGrabber pg = a.physGrabber;
        // The pull point is only updated while the grabber holds something.
        if (pg && pg.grabbed)
            BotGrab.SetPuller(pg, s.Puller);
        // While the bot pushes a cart, a grabber on its own transform is turned to the bot's
        // rotation.
        if (pg && Info.PushingCart && pg.transform != a.transform)
            pg.transform.rotation = s.Rotation;
    }

    /// <summary>
    /// Copies, by reflection, the scale of the game's crouch or stand collision transform onto the
    /// avatar's collision object. Without the collision object nothing changes; without the target
    /// transform the scale becomes one.
    /// </summary>
    private static void SetCollisionSize(PlayerAvatar a, bool crouched)
    {
        var col = Refl.Get<Component>(a, "playerAvatarCollision");
        if (!col) return;
        var pc = Refl.GetStatic<Component>(Refl.GameType("PlayerCollision"), "instance");
        var target = Refl.Get<Transform>(pc, crouched ? "CrouchCollision" : "StandCollision");
        Vector3 scale = target ? target.localScale : Vector3.one;
        Refl.Set(col, "Scale", scale);
    }
}
