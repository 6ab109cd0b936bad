// Stand-in for Unity: colliders as plain shapes (spheres, boxes, capsules, a mesh's bounds box, a ground
// height function), rigidbodies holding their values, layers by name and the physics queries over them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each collider adds itself to a shared list when it is built, and every query first drops
    /// destroyed colliders, then filters by enabled, trigger, layer mask and active state. Each
    /// shape answers through a signed distance to its surface. Ray queries march along that
    /// distance and keep hits nearest first. Overlap queries bounce between nearest points on the
    /// query shape and on each collider, except the ground, which is tested at one point.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public struct LayerMask
    {
        // The game's layer names, by index.
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "",
            "smoke", "",
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName) is var i && i >= 0 && layerName != "" ? i : -1;
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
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
        public Collider collider;
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    /// <summary>
    /// Velocities are only stored. Nothing here moves the transform by them, applies gravity or
    /// enforces constraints, unlike Unity's simulation.
    /// </summary>
    public class Rigidbody : Component
    {
        private Vector3 _vel;
        public Vector3 velocity { get => _vel; set => _vel = value; }
        public Vector3 linearVelocity { get => _vel; set => _vel = value; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => _vel + Vector3.Cross(angularVelocity, worldPoint - transform.position);
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        protected Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds { get { var c = transform.position; return new Bounds(c, Vector3.zero); } }

        // Signed distance from the solid (negative inside), and the nearest point of the solid.
        internal abstract float Sdf(Vector3 p);
        public virtual Vector3 ClosestPoint(Vector3 p) { float d = Sdf(p); return d <= 0f ? p : p - Normal(p) * d; }
        internal Vector3 Normal(Vector3 p)
        {
            const float e = 1e-3f;
            var n = new Vector3(Sdf(p + new Vector3(e, 0, 0)) - Sdf(p - new Vector3(e, 0, 0)),
                Sdf(p + new Vector3(0, e, 0)) - Sdf(p - new Vector3(0, e, 0)), Sdf(p + new Vector3(0, 0, e)) - Sdf(p - new Vector3(0, 0, e)));
            return n.sqrMagnitude > 0f ? n.normalized : Vector3.up;
        }
        internal virtual bool HitsFromInside => false;

        // Sphere tracing along the ray; `inflate` makes it a sphere cast.
        internal virtual bool Trace(Vector3 o, Vector3 d, float max, float inflate, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            float t = 0f, s = Sdf(o) - inflate;
            if (s < 0f)
            {
                if (!Physics.queriesHitBackfaces || !HitsFromInside) return false;
                // From inside: the point where the ray leaves the solid, with the surface's outward normal.
                float far = Mathf.Min(max, 1e4f);
                if (Sdf(o + d * far) - inflate < 0f) return false;
                float lo = 0f, hi = far;
                for (int i = 0; i < 40; i++) { float m = (lo + hi) / 2; if (Sdf(o + d * m) - inflate < 0f) lo = m; else hi = m; }
                dist = hi; normal = Normal(o + d * hi);
                return true;
            }
            for (int i = 0; i < 256 && t <= max; i++)
            {
                s = Sdf(o + d * t) - inflate;
                if (s < 1e-4f) { dist = t; normal = Normal(o + d * t); return true; }
                t += s;
            }
            return false;
        }
        internal static Bounds Box(Vector3 c, Quaternion r, Vector3 half)
        {
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(c + r * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return b;
        }
        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        internal static float BoxSdf(Vector3 local, Vector3 half)
        {
            var q = new Vector3(Mathf.Abs(local.x) - half.x, Mathf.Abs(local.y) - half.y, Mathf.Abs(local.z) - half.z);
            return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(q.x, q.y, q.z), 0f);
        }
        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private Vector3 C => transform.TransformPoint(center);
        private float R => radius * MaxAbs(transform.lossyScale);
        public override Bounds bounds => new(C, Vector3.one * (2f * R));
        internal override float Sdf(Vector3 p) => (p - C).magnitude - R;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal virtual Vector3 LocalCenter => center;
        internal virtual Vector3 LocalSize => size;
        private Vector3 Half { get { var s = Vector3.Scale(LocalSize, transform.lossyScale) * 0.5f; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Bounds bounds => Box(transform.TransformPoint(LocalCenter), transform.rotation, Half);
        internal override float Sdf(Vector3 p) => BoxSdf(Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(LocalCenter)), Half);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Quaternion r = transform.rotation; Vector3 c = transform.TransformPoint(LocalCenter), h = Half;
            var l = Quaternion.Inverse(r) * (p - c);
            return c + r * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }
    }

    // Treated as the box of its mesh's bounds.
    public class MeshCollider : BoxCollider
    {
        public Mesh sharedMesh { get; set; }
        internal override Vector3 LocalCenter => sharedMesh ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 LocalSize => sharedMesh ? sharedMesh.bounds.size : Vector3.zero;
        internal override bool HitsFromInside => true;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(s[direction]), across = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis * half;
            a = c - w; b = c + w;
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return bb; } }
        internal override float Sdf(Vector3 p) { Segment(out var a, out var b, out float r); return (p - OnSegment(p, a, b)).magnitude - r; }
    }

    // The ground: its surface height at (x, z) comes from Physics.GroundHeight.
    public class TerrainCollider : Collider
    {
        public TerrainCollider() { Physics._hasTerrain = true; }
        private static float H(Vector3 p) => Physics.GroundHeight?.Invoke(p.x, p.z) ?? float.NegativeInfinity;
        public override Bounds bounds => new(transform.position, new Vector3(1e5f, 1e4f, 1e5f));
        internal override float Sdf(Vector3 p) => p.y - H(p);
        internal override bool HitsFromInside => true;
        public override Vector3 ClosestPoint(Vector3 p) => p.y <= H(p) ? p : new Vector3(p.x, H(p), p.z);
        internal new Vector3 Normal(Vector3 p)
        {
            const float e = 0.1f;
            float dx = H(p + new Vector3(e, 0, 0)) - H(p - new Vector3(e, 0, 0)), dz = H(p + new Vector3(0, 0, e)) - H(p - new Vector3(0, 0, e));
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }
        // Steps along the ray and bisects the first crossing of the surface.
        internal override bool Trace(Vector3 o, Vector3 d, float max, float inflate, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.up;
            float F(float t) => Sdf(o + d * t) - inflate;
            float f0 = F(0f);
            if (float.IsInfinity(f0) || float.IsNaN(f0)) return false;
            bool inside = f0 < 0f;
            if (inside && !Physics.queriesHitBackfaces) return false;
            max = Mathf.Min(max, 1e4f);
            float t0 = 0f, prev = f0;
            while (t0 < max)
            {
                float t1 = Mathf.Min(max, t0 + Mathf.Clamp(Mathf.Abs(prev) * 0.5f, 0.25f, 10f)), f1 = F(t1);
                if ((f1 < 0f) != inside)
                {
                    for (int i = 0; i < 30; i++) { float m = (t0 + t1) / 2; if ((F(m) < 0f) != inside) t1 = m; else t0 = m; }
                    dist = t1; normal = Normal(o + d * t1);
                    return true;
                }
                t0 = t1; prev = f1;
            }
            return false;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1;
        public static bool queriesHitBackfaces { get; set; }

        // Host hook: the ground's height at (x, z); null means no ground. The game stand-in sets it and
        // puts a TerrainCollider on its terrain object; without one, a root "Ground" object (layer terrain) is made.
        public static Func<float, float, float> GroundHeight { get; set; }
        internal static bool _hasTerrain;

        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            Collider.All.RemoveAll(c => c._destroyed);
            if (GroundHeight != null && !_hasTerrain)
                new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<TerrainCollider>();
            // UseGlobal always counts triggers here. Unity does so only while its
            // queriesHitTriggers setting is on, which is its default.
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            foreach (var c in Collider.All.ToArray())
                if (c && c.enabled && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy)
                    yield return c;
        }

        private static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float inflate, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            var d = dir.normalized;
            foreach (var c in Live(mask, q))
            {
                if (c is not TerrainCollider && !RayBox(c.bounds, o, d, max, inflate)) continue;
                if (c.Trace(o, d, max, inflate, out float dist, out var n) && dist <= max)
                    hits.Add(new RaycastHit { collider = c, distance = dist, normal = n, point = inflate > 0f ? c.ClosestPoint(o + d * dist) : o + d * dist });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        private static bool RayBox(Bounds b, Vector3 o, Vector3 d, float max, float pad)
        {
            b.Expand(pad * 2f + 0.01f);
            float lo = 0f, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                lo = Mathf.Max(lo, Mathf.Min(t1, t2)); hi = Mathf.Min(hi, Mathf.Max(t1, t2));
                if (lo > hi) return false;
            }
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }
        /// <summary>
        /// The hits come back nearest first, because Cast sorts them. Unity leaves the order of
        /// RaycastAll results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Overlaps: alternating projections between the query shape and each convex collider meet when they touch.
        private static Collider[] Overlap(Func<Vector3, Vector3> closest, Vector3 start, Vector3 lowest, int mask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Live(mask, q))
            {
                // The ground is tested only at the lowest point of the query shape. For example,
                // OverlapSphere((0,1,0), 1) checks just (0,0,0), so a slope touching the sphere's
                // side is missed, unlike Unity's exact shape test.
                if (c is TerrainCollider) { if (c.Sdf(lowest) <= 0f) found.Add(c); continue; }
                Vector3 p = start;
                bool hit = false;
                for (int i = 0; i < 24 && !hit; i++)
                {
                    var onCol = c.ClosestPoint(p);
                    p = closest(onCol);
                    hit = (p - onCol).sqrMagnitude < 1e-6f;
                }
                if (hit) found.Add(c);
            }
            return found.ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(p => (p - position).sqrMagnitude <= radius * radius ? p : position + (p - position).normalized * radius, position, position - Vector3.up * radius, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = orientation.w == 0f && orientation.x == 0f && orientation.y == 0f && orientation.z == 0f ? Quaternion.identity : orientation;
            var inv = Quaternion.Inverse(r);
            Vector3 Closest(Vector3 p)
            {
                var l = inv * (p - center);
                return center + r * new Vector3(Mathf.Clamp(l.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(l.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(l.z, -halfExtents.z, halfExtents.z));
            }
            var low = Collider.Box(center, r, halfExtents).min;
            return Overlap(Closest, center, new Vector3(center.x, low.y, center.z), layerMask, queryTriggerInteraction);
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 Closest(Vector3 p) { var s = Collider.OnSegment(p, point0, point1); return (p - s).sqrMagnitude <= radius * radius ? p : s + (p - s).normalized * radius; }
            var low = (point0.y < point1.y ? point0 : point1) - Vector3.up * radius;
            return Overlap(Closest, (point0 + point1) / 2f, low, layerMask, queryTriggerInteraction);
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // Nothing here simulates contacts, so there is nothing to ignore.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
    }
}
