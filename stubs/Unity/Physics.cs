// Stand-in for Unity's physics queries and NavMesh: raycasts and overlaps against the scene's box
// and capsule colliders (a capsule is taken as its box), rigidbodies that hold what is set on
// them, collisions delivered by hand, and a NavMesh made of the flat floor rectangles that the
// level lays. No simulation runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query walks Engine.All when it is called, so it sees colliders as they stand at that
    /// moment. Nothing here moves or collides on its own.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, not from project settings as in Unity. A name
        /// that is not listed gives -1, as Unity's NameToLayer does.
        /// </summary>
        private static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "Player"; names[16] = "PhysGrabObject"; names[17] = "PhysGrabObjectCart"; names[18] = "PhysGrabObjectHinge";
            names[19] = "StaticGrabObject"; names[20] = "Enemy";
        }
        public static int NameToLayer(string n) => Array.IndexOf(names, n);
        public static int GetMask(params string[] layers)
        {
            int m = 0;
            foreach (var n in layers) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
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

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        // The box, in this transform's space, that queries test.
        internal virtual (Vector3 center, Vector3 size) Box => (Vector3.zero, Vector3.zero);

        internal bool Raycast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            var (c, size) = Box;
            Vector3 o = transform.InverseTransformPoint(origin) - c, d = transform.InverseTransformPoint(origin + dir) - c - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, h = (i == 0 ? size.x : i == 1 ? size.y : size.z) * 0.5f;
                if (Math.Abs(di) < 1e-9f) { if (oi < -h || oi > h) return false; continue; }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                if (t2 < far) far = t2;
            }
            // A ray that starts inside the box does not hit it, as with Unity's convex colliders.
            if (near > far || near < 0f || near > max || axis < 0) return false;
            var n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            hit = new RaycastHit { collider = this, distance = near, point = origin + dir * near, normal = transform.TransformDirection(n).normalized };
            return true;
        }

        internal bool Overlaps(Vector3 p, float radius)
        {
            var (c, size) = Box;
            var l = transform.InverseTransformPoint(p) - c;
            var q = new Vector3(Mathf.Clamp(l.x, -size.x / 2, size.x / 2), Mathf.Clamp(l.y, -size.y / 2, size.y / 2), Mathf.Clamp(l.z, -size.z / 2, size.z / 2));
            return Vector3.Distance(transform.TransformPoint(q + c), p) <= radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3, Vector3) Box => (center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override (Vector3, Vector3) Box
        {
            get
            {
                float d = radius * 2f, h = Math.Max(height, d);
                return (center, direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d));
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This sets the transform at once. Unity's MovePosition takes effect at the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// The velocity changes immediately and nothing integrates it later. Unity applies an added
        /// force during the next physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => linearVelocity += Change(f, mode);
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) => angularVelocity += Change(t, mode);
        private Vector3 Change(Vector3 f, ForceMode mode) =>
            mode == ForceMode.VelocityChange ? f : mode == ForceMode.Impulse ? f / mass
            : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : f / mass * Time.fixedDeltaTime;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        private readonly ContactPoint[] contacts;
        // A collision as the physics engine reports it to the other body: what hit it, how fast
        // and where.
        public Collision(Collider collider, Vector3 relativeVelocity, params Vector3[] points)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            contacts = Array.ConvertAll(points, p => new ContactPoint { point = p });
        }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;
        public static bool queriesHitTriggers = true;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (var go in Engine.All.ToArray())
                if (go.activeInHierarchy && (mask & (1 << go.layer)) != 0)
                    foreach (var c in go.GetComponents<Collider>())
                        if (c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers))
                            yield return c;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            var dir = direction.normalized;
            foreach (var c in Colliders(layerMask, q))
                if (n < results.Length && c.Raycast(origin, dir, maxDistance, out var hit)) results[n++] = hit;
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 p, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var r = new List<Collider>();
            foreach (var c in Colliders(layerMask, q)) if (c.Overlaps(p, radius)) r.Add(c);
            return r.ToArray();
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<(float x0, float z0, float x1, float z1, float y)> floors = new List<(float, float, float, float, float)>();

        // The level's walkable floor: a flat rectangle at height y.
        public static void AddFloor(float x0, float z0, float x1, float z1, float y = 0f) => floors.Add((Math.Min(x0, x1), Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(z0, z1), y));
        public static void Clear() => floors.Clear();

        private static bool OnFloor(Vector3 p) =>
            floors.Exists(f => p.x >= f.x0 && p.x <= f.x1 && p.z >= f.z0 && p.z <= f.z1 && Math.Abs(p.y - f.y) < 0.5f);

        /// <summary>
        /// areaMask is ignored here and in FindClosestEdge. Unity considers only the areas included
        /// in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var f in floors)
            {
                var q = new Vector3(Mathf.Clamp(source.x, f.x0, f.x1), f.y, Mathf.Clamp(source.z, f.z0, f.z1));
                float d = Vector3.Distance(q, source);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, hit = true }; }
            }
            return hit.hit;
        }

        // The nearest point of the floor's outer boundary, with the boundary's outward normal.
        public static bool FindClosestEdge(Vector3 source, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!SamplePosition(source, out var on, float.MaxValue, areaMask)) return false;
            var p = on.position;
            float best = float.MaxValue;
            foreach (var f in floors)
            {
                var sides = new[]
                {
                    (new Vector3(f.x0, f.y, Mathf.Clamp(p.z, f.z0, f.z1)), Vector3.left),
                    (new Vector3(f.x1, f.y, Mathf.Clamp(p.z, f.z0, f.z1)), Vector3.right),
                    (new Vector3(Mathf.Clamp(p.x, f.x0, f.x1), f.y, f.z0), Vector3.back),
                    (new Vector3(Mathf.Clamp(p.x, f.x0, f.x1), f.y, f.z1), Vector3.forward),
                };
                foreach (var (q, n) in sides)
                {
                    if (OnFloor(q + n * 0.05f)) continue; // shared with a neighbouring floor: no edge
                    float d = Vector3.Distance(q, p);
                    if (d < best) { best = d; hit = new NavMeshHit { position = q, normal = n, distance = d, hit = true }; }
                }
            }
            return hit.hit;
        }
    }
}
