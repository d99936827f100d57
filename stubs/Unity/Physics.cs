// Stand-in for Unity's physics queries (UnityEngine.Physics): rays, lines and sphere casts against enabled box
// colliders by layer mask, with real geometry.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
        /// Casts a sphere of the given radius (0 for a ray) along a unit direction; a start inside is no hit.
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, float max, out RaycastHit hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        Vector3 Half => Vector3.Scale(size, transform.lossyScale) * .5f;
        Vector3 Middle => transform.TransformPoint(center);

        public override Bounds bounds
        {
            get
            {
                var h = Half; var q = transform.rotation; var e = Vector3.zero;
                foreach (var axis in new[] { Vector3.right * h.x, Vector3.up * h.y, Vector3.forward * h.z })
                {
                    var w = q * axis; e += new Vector3(Math.Abs(w.x), Math.Abs(w.y), Math.Abs(w.z));
                }
                return new Bounds(Middle, e * 2);
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var q = transform.rotation; var h = Half;
            var local = Quaternion.Inverse(q) * (p - Middle);
            for (int i = 0; i < 3; i++) local[i] = Mathf.Clamp(local[i], -Math.Abs(h[i]), Math.Abs(h[i]));
            return Middle + q * local;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            var q = transform.rotation; var inv = Quaternion.Inverse(q); var h = Half;
            var o = inv * (origin - Middle); var d = inv * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int face = -1;
            for (int i = 0; i < 3; i++)
            {
                // Growing each slab by the radius casts against a box with square edges and
                // corners, so near them a sphere cast here can hit, and hit sooner, where Unity's
                // sphere cast sweeps against rounded edges and misses or hits later.
                float e = Math.Abs(h[i]) + radius;
                if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > e) return false; continue; }
                float a = (-e - o[i]) / d[i], b = (e - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; face = i; }
                far = Math.Min(far, b);
                if (near > far) return false;
            }
            if (face < 0 || near < 0 || near > max) return false;
            var n = Vector3.zero; n[face] = d[face] > 0 ? -1 : 1;
            var normal = q * n;
            hit = new RaycastHit { distance = near, normal = normal, point = origin + direction * near - normal * radius, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        static bool Cast(Vector3 origin, Vector3 direction, float radius, float max, int mask, QueryTriggerInteraction triggers, out RaycastHit hit)
        {
            hit = default;
            float length = direction.magnitude; if (length < 1e-9f) return false;
            direction /= length;
            bool found = false;
            foreach (var c in Object.live.OfType<Collider>().ToArray())
            {
                // UseGlobal is treated as Collide, which matches Unity only while
                // Physics.queriesHitTriggers keeps its default of true; there is no such setting
                // here.
                if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & 1 << c.gameObject.layer) == 0 ||
                    c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, direction, radius, max, out var h)) { hit = h; max = h.distance; found = true; }
            }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, 0, maxDistance, layerMask, q, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, 0, maxDistance, layerMask, q, out hit);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Cast(start, end - start, 0, (end - start).magnitude, layerMask, q, out _);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, radius, maxDistance, layerMask, q, out hit);
    }
}
