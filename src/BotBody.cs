using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Bot movement through the world.
///
/// Movement is a capsule cast against every layer the player collides with,
/// so bots slide along walls, shove loose props and stop at hard obstacles.
/// </summary>
internal static class BotBody
{
    const float Radius  = 0.24f;
    const float Height  = 1.4f;
    const float StepHeight = 0.45f;
    const float Skin    = 0.04f;

    static readonly RaycastHit[] Hits = new RaycastHit[24];
    static readonly Collider[] Overlaps = new Collider[16];

    /// <summary>
    /// Cached per level instance; a value of 0 means not yet computed, which is why an empty mask
    /// is never stored.
    /// </summary>
    static int _mask;
    static int _maskLevel;
    internal static int Mask()
    {
        // A new LevelGenerator instance has a different instance ID, so the mask is rebuilt after
        // a level change.
        int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
        if (_mask != 0 && level == _maskLevel) return _mask;
        _maskLevel = level;
        int chars = -1;
        if (PlayerController.instance)
            foreach (Collider c in PlayerController.instance.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) { chars = c.gameObject.layer; break; }
        if (chars < 0) chars = LayerMask.NameToLayer("Player");

        int m = 0;
        for (int i = 0; i < 32; i++)
        {
            // Only layers the player itself collides with.
            if (chars >= 0 && Physics.GetIgnoreLayerCollision(chars, i)) continue;
            // Unnamed layers are unused.
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) continue;
            // Example: collidable named layers 0, 8 and 9 give 0x00000301.
            m |= 1 << i;
        }
        // Fallback includes every layer except layer 2, so casts still hit something when no layer
        // qualified.
        if (m == 0) m = ~(1 << 2); // never depend on empty Unity layer metadata
        _mask = m;
        Plugin.Debug($"Bot collision mask 0x{m:X8} (player layer {chars})");
        return _mask;
    }

    /// <summary>Slides a capsule along <paramref name="move"/>, stopping at walls.
    /// Returns the displacement actually applied; <paramref name="blocked"/> reports a hard impact.</summary>
    internal static Vector3 Collide(BotInfo bot, Vector3 feet, Vector3 move, PhysGrabObject held, float speed, out bool blocked)
    {
        blocked = false;
        move.y = 0f;
        float dist = move.magnitude;
        if (dist < 1e-5f) return Vector3.zero;
        Vector3 dir = move / dist;
        Vector3 accum = Vector3.zero;
        // At most three slide passes per call; if distance is still left after the third, it is
        // dropped and the shorter displacement is returned.
        for (int pass = 0; pass < 3 && dist > 0.0001f; pass++)
        {
            // Casting Skin beyond the move keeps the capsule a small gap away from the surface
            // instead of touching it.
            if (!Cast(bot, feet + accum, dir, dist + Skin, held, out RaycastHit hit))
            { accum += dir * dist; break; }
            blocked = true;
            bot.LastBlocker = hit.collider;
            bot.LastBlockTime = Time.time;
            // Example: a hit at 0.30 with Skin 0.04 allows 0.26 of travel; a hit closer than Skin
            // allows none.
            float usable = Mathf.Max(0f, hit.distance - Skin);
            accum += dir * usable;
            Push(hit, dir, speed);
            float remaining = dist - usable;
            Vector3 n = hit.normal; n.y = 0f;
            // A purely vertical normal gives no horizontal slide direction, so movement ends here.
            if (n.sqrMagnitude < 1e-4f) { blocked = true; break; }
            n.Normalize();
            // Projecting the leftover motion onto the wall plane turns a head-on hit into a slide
            // along the wall.
            Vector3 slide = Vector3.ProjectOnPlane(dir * remaining, n);
            slide.y = 0f;
            dist = slide.magnitude;
            if (dist < 1e-4f) { blocked = true; break; }
            dir = slide / dist;
        }
        return accum;
    }

    static bool Cast(BotInfo bot, Vector3 feet, Vector3 dir, float distance, PhysGrabObject held, out RaycastHit best)
    {
        best = default(RaycastHit);
        // The capsule starts StepHeight above the feet, so obstacles lower than 0.45 are not hit
        // and can be stepped over.
        Vector3 p1 = feet + Vector3.up * (StepHeight + Radius);
        Vector3 p2 = feet + Vector3.up * (Height - Radius);
        int n = Physics.CapsuleCastNonAlloc(p1, p2, Radius, dir, Hits, distance, Mask(),
                                            QueryTriggerInteraction.Ignore);
        float bestD = float.MaxValue;
        Transform selfRoot = bot.Avatar ? bot.Avatar.transform.root : null;
        Rigidbody heldRb = held ? held.rb : null;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = Hits[i];
            Collider c = h.collider;
            if (!c) continue;
            // Casts that begin already overlapping report distance 0 and a zero point; those hits
            // carry no usable normal.
            if (h.distance <= 0f && h.point == Vector3.zero) continue; // overlap sentinel
            if (selfRoot && c.transform.IsChildOf(selfRoot)) continue;
            // The bot's own collision body would otherwise block every move it makes.
            if (BotBodyCollider.IsBody(c) && bot.Body && c.gameObject == bot.Body.gameObject) continue;
            if (heldRb && c.attachedRigidbody == heldRb) continue;
            // Ignore anything that is clearly a floor or ceiling so walking over
            // uneven ground is not "blocked".
            if (h.normal.y > 0.65f || h.normal.y < -0.3f) continue;
            // A body we shoved gets no crack at us for a moment.
            if (c.attachedRigidbody && bot.IgnoreBodies.Count > 0 &&
                bot.IgnoreBodies.TryGetValue(c.attachedRigidbody, out float until))
            {
                // Expired entries are removed lazily here, the first time the body is hit again.
                if (Time.time < until) continue;
                bot.IgnoreBodies.Remove(c.attachedRigidbody);
            }
            // Only the nearest remaining hit counts, because hits in the buffer are not ordered by
            // distance.
            if (h.distance < bestD) { bestD = h.distance; best = h; }
        }
        return bestD < float.MaxValue;
    }

    // Bots shove movable props.  Host-authoritative physics,
    // so only the master client/singleplayer applies the force.
    static void Push(RaycastHit hit, Vector3 dir, float speed)
    {
        Rigidbody rb = hit.collider ? hit.collider.attachedRigidbody : null;
        if (!rb || rb.isKinematic) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // A prop already moving along dir faster than the bot walks is not pushed further.
        if (Vector3.Dot(rb.velocity, dir) > Mathf.Max(0.5f, speed)) return; // already moving away
        // Press into the obstacle; valuables get a gentle push, other props a firm one.
        bool valuable = rb.GetComponentInParent<ValuableObject>() != null;
        // Force scales with mass clamped to 0.5..8, so very light props do not fly off and heavy
        // ones still move.
        float mass = Mathf.Clamp(rb.mass, 0.5f, 8f);
        float force = valuable ? 6f : 45f;
        rb.AddForceAtPosition(dir * force * mass, hit.point, ForceMode.Force);
        rb.WakeUp();
    }

    // --- doors --------------------------------------------------------------
    internal static bool IsDoor(Collider c)
        => c && c.attachedRigidbody && HasHinge(c.attachedRigidbody);
    static bool HasHinge(Rigidbody rb)
    {
        foreach (MonoBehaviour m in rb.GetComponents<MonoBehaviour>())
            if (m && m.GetType().Name == "PhysGrabHinge") return true;
        return false;
    }

    /// <summary>Pulls the door toward the bot so it swings open.  Host-only,
    /// like every physics push here.</summary>
    internal static void PullDoor(Collider door, Vector3 botPos)
    {
        Rigidbody rb = door ? door.attachedRigidbody : null;
        if (!rb || rb.isKinematic || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Vector3 toBot = botPos - door.bounds.center;
        toBot.y = 0f;
        if (toBot.sqrMagnitude < 1e-4f) return;
        // Force is applied one unit above the bot's position, so the door turns about its hinge
        // toward the bot.
        rb.AddForceAtPosition(toBot.normalized * 40f * Mathf.Clamp(rb.mass, 0.5f, 8f),
                              door.ClosestPoint(botPos + Vector3.up), ForceMode.Force);
        rb.WakeUp();
    }

    /// <summary>Remember a body we shoved so our own movement stops bracing on it
    /// while it flies away.  Solid props are never ignored; their contact is
    /// a real wall.</summary>
    internal static void IgnoreFor(BotInfo bot, Collider c, float seconds)
    {
        Rigidbody rb = c ? c.attachedRigidbody : null;
        // Solid props are never added, so the bot keeps treating them as walls.
        if (!rb || rb.isKinematic || IsSolidProp(rb)) return;
        bot.IgnoreBodies[rb] = Time.time + seconds;
    }

    /// <summary>Heavy things and carts count as solid props.</summary>
    static bool IsSolidProp(Rigidbody rb)
        => rb.mass > 4f || rb.GetComponentInParent<PhysGrabCart>() != null;

    /// <summary>Solid props already in contact with the body push it
    /// sideways, away from them.</summary>
    internal static Vector3 SolidShove(BotInfo bot, Vector3 feet, PhysGrabObject held)
    {
        Vector3 p1 = feet + Vector3.up * (StepHeight + Radius);
        Vector3 p2 = feet + Vector3.up * (Height - Radius);
        int n = Physics.OverlapCapsuleNonAlloc(p1, p2, Radius, Overlaps, Mask(), QueryTriggerInteraction.Ignore);
        Vector3 push = Vector3.zero;
        Transform selfRoot = bot.Avatar ? bot.Avatar.transform.root : null;
        Rigidbody heldRb = held ? held.rb : null;
        Vector3 center = feet + Vector3.up * 0.8f;
        for (int i = 0; i < n; i++)
        {
            Collider c = Overlaps[i];
            Rigidbody rb = c ? c.attachedRigidbody : null;
            if (!rb || rb.isKinematic || rb == heldRb || !IsSolidProp(rb)) continue;
            if (selfRoot && c.transform.IsChildOf(selfRoot)) continue;
            Vector3 nearest = c.ClosestPoint(center);
            Vector3 away = center - nearest;
            away.y = 0f;
            float d = away.magnitude;
            // When the center is inside the collider, the push direction falls back to the
            // collider's bounds center, or forward if that is level too.
            if (d < 1e-3f)
            {
                away = center - c.bounds.center;
                away.y = 0f;
                if (away.sqrMagnitude < 1e-4f) away = Vector3.forward;
                push += away.normalized * (Radius + 0.05f);
            }
            else if (d < Radius + 0.03f)
            {
                // Push equals the overlap depth: at d = 0.10 the push is 0.27 - 0.10 = 0.17.
                push += away / d * (Radius + 0.03f - d);
            }
        }
        // Total push is capped at 0.6 per call, however many props overlap.
        return Vector3.ClampMagnitude(push, 0.6f);
    }
}

/// <summary>
/// World-space collision body for a bot: a kinematic Rigidbody with a capsule,
/// parented to the bot's avatar on the player's layer.  Reports knocks from
/// moving props to the bot's brain.
/// </summary>
internal sealed class BotBodyCollider : MonoBehaviour
{
    /// <summary>
    /// Shared by every bot; OnDestroy removes each collider so no destroyed collider is left in the
    /// set.
    /// </summary>
    static readonly HashSet<Collider> Bodies = new HashSet<Collider>();
    internal static bool IsBody(Collider c) => c && Bodies.Contains(c);
    BotInfo _info;
    Rigidbody _rb;
    CapsuleCollider _col;
    float _nextImpact;

    internal static BotBodyCollider Create(BotInfo info)
    {
        GameObject go = new GameObject("RepoBots.Body");
        go.layer = PlayerBodyLayer(info);
        go.transform.SetParent(info.Avatar.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Setting a tag that is not defined throws; in that case the body stays untagged.
        try { go.tag = "Player"; } catch (System.Exception) { }
        BotBodyCollider bodyComponent = go.AddComponent<BotBodyCollider>();
        bodyComponent._info = info;
        bodyComponent._rb = go.AddComponent<Rigidbody>();
        // Kinematic, so the body follows the avatar and is not moved by physics, but still takes
        // part in collisions with moving props.
        bodyComponent._rb.isKinematic = true;
        bodyComponent._rb.useGravity = false;
        bodyComponent._rb.interpolation = RigidbodyInterpolation.None;
        bodyComponent._rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        // Shoulder-sized silhouette.  BotBody.Cast skips this collider, so it
        // never blocks the bot's own movement.
        bodyComponent._col = go.AddComponent<CapsuleCollider>();
        bodyComponent._col.radius = 0.28f;
        bodyComponent._col.height = 1.6f;
        bodyComponent._col.center = new Vector3(0f, 0.85f, 0f);
        Bodies.Add(bodyComponent._col);
        return bodyComponent;
    }

    static int PlayerBodyLayer(BotInfo info)
    {
        // The avatar's own collision component is checked first; failing that, a non-body collider
        // on the avatar, then another human player, then the "Player" layer, then layer 0.
        Component avatarCollision = Refl.Get<Component>(info.Avatar, "playerAvatarCollision");
        Collider avatarCollider = Refl.Get<Collider>(avatarCollision, "Collider");
        if (avatarCollider) return avatarCollider.gameObject.layer;
        if (info.Avatar)
            foreach (Collider c in info.Avatar.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && !IsBody(c)) return c.gameObject.layer;
        if (GameDirector.instance)
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (!avatar || BotRegistry.IsBot(avatar) || avatar == PlayerAvatar.instance) continue;
                foreach (Collider c in avatar.GetComponentsInChildren<Collider>(true))
                    if (!c.isTrigger) return c.gameObject.layer;
            }
        int fallback = LayerMask.NameToLayer("Player");
        return fallback >= 0 ? fallback : 0;
    }

    void FixedUpdate()
    {
        if (_info == null || !_info.Avatar)
        {
            // The destroy is only allowed while this flag is set; finally resets the flag even if
            // Destroy throws.
            BotRegistry.AllowDestroy = true;
            try { Destroy(gameObject); }
            finally { BotRegistry.AllowDestroy = false; }
            return;
        }
        PlayerAvatar a = _info.Avatar;
        // Tumbling or disabled bots have their capsule switched off so they do not collide as an
        // upright body.
        bool collisionActive = a.gameObject.activeInHierarchy && !a.isDisabled && !a.isTumbling;
        if (_col.enabled != collisionActive) _col.enabled = collisionActive;
        // Pin to the avatar every physics step.
        if (transform.localPosition != Vector3.zero) transform.localPosition = Vector3.zero;
    }

    void OnDestroy() { if (_col) Bodies.Remove(_col); }

    void OnCollisionEnter(Collision collision)
    {
        Impact(collision);
    }
    void Impact(Collision collision)
    {
        if (_info?.Brain == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Rigidbody rb = collision.rigidbody;
        // After a counted knock, further knocks are ignored for 0.5 seconds.
        if (!rb || rb.isKinematic || Time.time < _nextImpact) return;
        // The bot's own objects never knock it.
        if (_info.Brain.IsOwnObject(rb)) return;
        float speed = collision.relativeVelocity.magnitude;
        float mass = Mathf.Clamp(rb.mass, 0.2f, 20f);
        // Example: a 4 kg prop at 3 m/s gives 3 * 2 = 6, above the threshold of 4.
        float force = speed * Mathf.Sqrt(mass);
        // Brushing past a player is capped so it is not a hard hit.
        if (rb.GetComponentInParent<PlayerController>()) force = Mathf.Min(force, 5f);
        if (force < 4f) return;
        _nextImpact = Time.time + 0.5f;
        // Negated relative velocity, flattened, so the knock pushes the bot along the ground.
        Vector3 dir = -collision.relativeVelocity;
        dir.y = 0f;
        _info.Brain.OnKnocked(dir.normalized, force);
    }
}
