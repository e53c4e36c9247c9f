// Stand-in for the Unity engine's physics (Physics, LayerMask, colliders, Rigidbody, RaycastHit, Collision).
// Not a physics engine: casts and overlaps test the axis-aligned bounds of active colliders, and a
// Rigidbody moves by its velocity each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name)
        {
            int i = Names.IndexOf(name);
            if (i >= 0 || string.IsNullOrEmpty(name)) return i;
            // A name that is not yet a layer is added at the next free index, up to 32, so GetMask
            // grows the list as well. Unity's NameToLayer returns -1 for any layer not defined in
            // the project.
            if (Names.Count >= 32) return -1;
            Names.Add(name);
            return Names.Count - 1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Count ? Names[layer] : "";

        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public Collider collider { get; set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Vector3 LocalSize => Vector3.one;
        public Vector3 center { get; set; }
        /// <summary>
        /// The box is the collider's size scaled by the world scale and centred on the transformed
        /// center, with rotation ignored. Unity's bounds enclose the rotated collider.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, LocalSize));
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalSize => size;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule is treated as a box and direction is ignored, so it always stands along the
        /// Y axis. Unity lays the capsule along the axis that direction names.
        /// </summary>
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Does nothing, since bodies here never sleep. In Unity this wakes a sleeping rigidbody.
        /// </summary>
        public void WakeUp() { }

        /// <summary>
        /// Changes velocity at once, so the new value can be read right after the call, while Unity
        /// applies the force at the next physics step. For example, a Force of 10 on mass 2 with
        /// the 0.02 fixed step adds 10 * (0.02 / 2) = 0.1.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = Math.Max(mass, 1e-4f);
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (dt / m); break;
                case ForceMode.Acceleration: velocity += force * dt; break;
                case ForceMode.Impulse: velocity += force / m; break;
                default: velocity += force; break;
            }
        }

        /// <summary>
        /// The position is ignored, so no torque is added. In Unity a force applied away from the
        /// centre of mass also spins the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        /// <summary>
        /// Moves the body only by its velocity and angular velocity. Unlike Unity, useGravity and
        /// Physics.gravity are never applied here and nothing collides.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (velocity.sqrMagnitude > 0f) transform.position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 0f)
                transform.rotation = Quaternion.Euler(angularVelocity * (dt * Mathf.Rad2Deg)) * transform.rotation;
            if (drag > 0f) velocity *= Math.Max(0f, 1f - drag * dt);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        /// <summary>Every layer collides with every other here.</summary>
        public static bool GetIgnoreLayerCollision(int a, int b) => false;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        static List<RaycastHit> Sweep(Vector3 origin, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, Vector3 grow)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, dir);
            foreach (var c in Candidates(mask, q))
            {
                var b = c.bounds;
                b.extents += grow;
                // As in Unity, a cast does not report colliders it starts inside.
                if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var p = ray.GetPoint(d);
                // The normal always points back along the ray, whereas Unity reports the normal of
                // the surface that was hit.
                hits.Add(new RaycastHit { collider = c, point = c.bounds.ClosestPoint(p), distance = d, normal = -ray.direction });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, maxDistance, layerMask, q, Vector3.zero).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, direction, maxDistance, layerMask, q, Vector3.zero);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, direction, maxDistance, layerMask, q, Vector3.zero), results);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var mid = (point1 + point2) * 0.5f;
            var half = new Vector3(radius, Math.Abs(point2.y - point1.y) * 0.5f + radius, radius);
            return Fill(Sweep(mid, direction, maxDistance, layerMask, q, half), results);
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static List<Collider> Overlap(Bounds area, int mask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(mask, q)) if (c.bounds.Intersects(area)) found.Add(c);
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Overlap(new Bounds(position, Vector3.one * (radius * 2f)), layerMask, q))
                if (c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is tested as a box spanning the vertical gap between its points plus the
            // radius, so corners outside the real capsule also count. Unity tests the capsule
            // shape itself.
            var b = new Bounds((point0 + point1) * 0.5f, new Vector3(radius * 2f, Math.Abs(point1.y - point0.y) + radius * 2f, radius * 2f));
            var found = Overlap(b, layerMask, q);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
