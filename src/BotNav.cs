using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots;

/// <summary>Walks the level NavMesh with hand-steered path following instead of a NavMeshAgent.</summary>
internal sealed class BotNav
{
    /// <summary>
    /// Path corners from CalculatePath; CornerIndex is the next corner to reach, and HasPath turns
    /// false once it passes the end.
    /// </summary>
    internal readonly List<Vector3> Corners = new();
    internal int CornerIndex;
    internal Vector3 Destination;
    internal float LastPathTime = -100f;
    private readonly NavMeshPath _path = new();

    internal bool HasPath => CornerIndex < Corners.Count;

    /// <summary>
    /// int.MinValue means no agent type found yet, and Filter then leaves the filter's default
    /// agent type.
    /// </summary>
    private static int _agentTypeId = int.MinValue;

    private static NavMeshQueryFilter Filter()
    {
        EnsureAgentType();
        var f = new NavMeshQueryFilter { areaMask = ~0 };
        if (_agentTypeId != int.MinValue) f.agentTypeID = _agentTypeId;
        return f;
    }

    private static int _agentTypeLevelId;

    /// <summary>Use whichever agent type an enemy walks on, once per level; fall back to probing every type near the truck.</summary>
    private static void EnsureAgentType()
    {
        // A new LevelGenerator instance means a new level, so the cached agent type is found
        // again.
        int level = LevelGenerator.Instance ? LevelGenerator.Instance.GetInstanceID() : 0;
        if (_agentTypeId != int.MinValue && level == _agentTypeLevelId) return;
        _agentTypeLevelId = level;
        _agentTypeId = int.MinValue;
        // An enemy agent's type is tried first because its mesh is known to be baked in this
        // level.
        var enemy = Object.FindObjectOfType<NavMeshAgent>();
        if (enemy)
        {
            _agentTypeId = enemy.agentTypeID;
            Plugin.Debug("Nav agent type from enemy: " + _agentTypeId);
            return;
        }
        // With no truck the probe runs at the world origin, within 5 m.
        Vector3 anchor = Vector3.zero;
        if (LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
            anchor = LevelGenerator.Instance.LevelPathTruck.transform.position;
        int count = NavMesh.GetSettingsCount();
        for (int i = 0; i < count; i++)
        {
            int t = NavMesh.GetSettingsByIndex(i).agentTypeID;
            var f = new NavMeshQueryFilter { areaMask = ~0, agentTypeID = t };
            if (NavMesh.SamplePosition(anchor, out _, 5f, f))
            {
                _agentTypeId = t;
                Plugin.Debug("Nav agent type by probing: " + t);
                return;
            }
        }
    }

    internal static bool SampleOnMesh(Vector3 position, float radius, out Vector3 result)
    {
        if (NavMesh.SamplePosition(position, out var hit, radius, Filter()))
        {
            result = hit.position;
            return true;
        }
        result = position;
        return false;
    }

    internal static bool PathLength(Vector3 from, Vector3 to, out float length)
    {
        // Stays float.MaxValue when sampling or path calculation fails. Returns false for a
        // partial path but still fills in its length.
        length = float.MaxValue;
        var path = new NavMeshPath();
        if (!SampleOnMesh(from, 2f, out Vector3 a) || !SampleOnMesh(to, 2.5f, out Vector3 b)) return false;
        if (!NavMesh.CalculatePath(a, b, Filter(), path) || path.status == NavMeshPathStatus.PathInvalid) return false;
        var corners = path.corners;
        length = 0f;
        for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
        return path.status == NavMeshPathStatus.PathComplete;
    }

    internal bool SetDestination(Vector3 from, Vector3 to)
    {
        Destination = to;
        LastPathTime = Time.time;
        Corners.Clear();
        CornerIndex = 0;
        // Start falls back to the raw position so a bot slightly off the mesh can still path; an
        // off-mesh target fails.
        if (!SampleOnMesh(from, 2f, out Vector3 start)) start = from;
        if (!SampleOnMesh(to, 3f, out Vector3 end)) return false;
        if (!NavMesh.CalculatePath(start, end, Filter(), _path)) return false;
        if (_path.status == NavMeshPathStatus.PathInvalid) return false;
        Corners.AddRange(_path.corners);
        KeepOffWalls();
        // Skipping corner 0 stops the bot from walking back to its own sampled start point.
        CornerIndex = Corners.Count > 1 ? 1 : 0; // corner 0 is our own (sampled) start
        return Corners.Count > 0;
    }

    /// <summary>Shift mid-path corners that lie closer than 0.42 m to a mesh edge away from it along the edge normal, as long as the shifted point is still on the mesh.</summary>
    private void KeepOffWalls()
    {
        var filter = Filter();
        // The first and last corners stay fixed, so the start and the exact end are not moved.
        for (int i = 1; i < Corners.Count - 1; i++)
        {
            Vector3 p = Corners[i];
            if (!NavMesh.FindClosestEdge(p, out var edge, filter) || edge.distance >= 0.42f) continue;
            Vector3 away = edge.normal;
            away.y = 0f;
            // A near-vertical edge normal has no usable horizontal direction, so that corner is
            // left as it is.
            if (away.sqrMagnitude < 0.001f) continue;
            // Pushes the corner out to 0.42 m from the edge: an edge at 0.12 m moves it 0.30 m.
            Vector3 shifted = p + away.normalized * (0.42f - edge.distance);
            if (NavMesh.SamplePosition(shifted, out var hit, 0.3f, filter)) Corners[i] = hit.position;
        }
    }

    /// <summary>True when the straight segment stays on the baked mesh corridor (no obstacle/wall crossing). Used to drop redundant waypoints.</summary>
    internal static bool StraightOnMesh(Vector3 from, Vector3 to)
    {
        if (!SampleOnMesh(from, 1f, out Vector3 a) || !SampleOnMesh(to, 1f, out Vector3 b)) return false;
        return !NavMesh.Raycast(a, b, out _, Filter());
    }

    /// <summary>Call only once the bot is actually close to the current corner, so an interrupted step can never skip a corner and cut a corner through where a wall was.</summary>
    internal void AdvanceReached(Vector3 position)
    {
        while (HasPath)
        {
            Vector3 d = Corners[CornerIndex] - position;
            d.y = 0f;
            // Reached means within 0.3 m horizontally; the height difference is ignored.
            if (d.magnitude > 0.3f) return;
            CornerIndex++;
        }
    }

    internal void Clear()
    {
        Corners.Clear();
        CornerIndex = 0;
    }

    internal Vector3 CurrentCorner => HasPath ? Corners[CornerIndex] : Destination;

    internal float RemainingDistance(Vector3 from)
    {
        if (!HasPath) return Vector3.Distance(from, Destination);
        float total = Vector3.Distance(from, Corners[CornerIndex]);
        for (int i = CornerIndex + 1; i < Corners.Count; i++) total += Vector3.Distance(Corners[i - 1], Corners[i]);
        return total;
    }

    /// <summary>Advance along the path by up to <paramref name="speed"/>×<paramref name="dt"/>; returns the new position and the horizontal direction from where it actually moved (used to face the body along travel, which shouldn't follow the vertical snap).</summary>
    internal Vector3 Step(Vector3 position, float speed, float dt, out Vector3 moveDir)
    {
        moveDir = Vector3.zero;
        // Distance to travel this step: at 4 m/s and dt 0.02 the budget is 0.08 m.
        float budget = speed * dt;
        int guard = 0;
        // The guard allows at most 8 loop passes, so a run of very close corners can't stall a
        // frame.
        while (budget > 0f && HasPath && guard++ < 8)
        {
            Vector3 target = Corners[CornerIndex];
            Vector3 flat = target - position;
            flat.y = 0f;
            float d = flat.magnitude;
            // Corners closer than 0.15 m are skipped without spending budget, and half the height
            // gap is closed.
            if (d < 0.15f)
            {
                position.y = Mathf.Lerp(position.y, target.y, 0.5f);
                CornerIndex++;
                continue;
            }
            Vector3 dir = flat / d;
            moveDir = dir;
            float step = Mathf.Min(budget, d);
            position += dir * step;
            budget -= step;
            // The tolerance lets a float shortfall still count as arriving at the corner.
            if (step >= d - 0.001f) CornerIndex++;
        }
        return GroundSnap(position);
    }

    internal static Vector3 GroundSnap(Vector3 position)
    {
        int mask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
        // When none of the named layers exist, every layer except 2 is used.
        if (mask == 0) mask = ~(1 << 2);
        // Casts from 1 m above down 2.5 m, so ground is found from 1 m above to 1.5 m below.
        Vector3 top = position + Vector3.up * 1.0f;
        if (Physics.Raycast(top, Vector3.down, out var hit, 2.5f, mask, QueryTriggerInteraction.Ignore))
        {
            position.y = hit.point.y;
        }
        else if (SampleOnMesh(position, 1.5f, out Vector3 navPoint))
        {
            position.y = navPoint.y;
        }
        // The foot offset is added even when neither the ground ray nor the mesh sample hit.
        return position + Vector3.up * BotConfig.FootOffset.Value;
    }
}
