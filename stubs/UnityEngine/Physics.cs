// Stand-in for Unity's physics queries: a plain stand-in with axis-aligned box colliders and sphere
// colliders, picked by layer, and no simulation of its own.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers are the positions in this fixed list, not a project's layer settings as in
        /// Unity.
        /// </summary>
        private static readonly string[] s_names = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "smoke" };

        public int value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        internal override void Added() => s_all.Add(this);
        internal override void Removed() => s_all.Remove(this);

        // How far the point is from the collider, 0 inside it.
        internal abstract float Distance(Vector3 point);
        internal bool Overlaps(Vector3 centre, float radius) => Distance(centre) < radius;
        internal abstract bool Raycast(Vector3 origin, Vector3 dir, out float distance);
    }

    // An axis-aligned box of the given size around the object's position.
    public sealed class BoxCollider : Collider
    {
        /// <summary>
        /// The size is applied around the object's position with no center offset, rotation or
        /// scale, unlike Unity's BoxCollider. SphereCollider's radius likewise ignores scale.
        /// </summary>
        public Vector3 size = Vector3.one;

        internal override float Distance(Vector3 point)
        {
            Vector3 d = point - transform.position;
            float dx = Math.Max(0f, Math.Abs(d.x) - size.x / 2f);
            float dy = Math.Max(0f, Math.Abs(d.y) - size.y / 2f);
            float dz = Math.Max(0f, Math.Abs(d.z) - size.z / 2f);
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        internal override bool Raycast(Vector3 origin, Vector3 dir, out float distance)
        {
            Vector3 lo = transform.position - size / 2f, hi = transform.position + size / 2f;
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, v = { dir.x, dir.y, dir.z };
            float[] a = { lo.x, lo.y, lo.z }, b = { hi.x, hi.y, hi.z };
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(v[i]) < 1e-8f)
                {
                    if (o[i] < a[i] || o[i] > b[i]) return false;
                    continue;
                }
                float t1 = (a[i] - o[i]) / v[i], t2 = (b[i] - o[i]) / v[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            // A ray that starts inside the box hits at distance 0 here, while Unity's raycasts do
            // not report colliders the ray starts inside. SphereCollider behaves the same way.
            distance = near;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float Distance(Vector3 point) => Math.Max(0f, (point - transform.position).magnitude - radius);

        internal override bool Raycast(Vector3 origin, Vector3 dir, out float distance)
        {
            Vector3 m = origin - transform.position;
            float b = Vector3.Dot(m, dir), c = m.sqrMagnitude - radius * radius;
            float disc = b * b - c;
            distance = Math.Max(0f, -b - Mathf.Sqrt(Math.Max(0f, disc)));
            return disc >= 0f && (c <= 0f || b < 0f);
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        // The collider is on a layer of the mask and its object is active.
        internal static bool Live(Collider c, int layerMask) =>
            (layerMask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy;

        /// <summary>
        /// queryTriggerInteraction is ignored here and in the other two queries.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            foreach (Collider c in Collider.s_all)
            {
                if (count == results.Length) break;
                if (Live(c, layerMask) && c.Raycast(origin, dir, out float d) && d <= maxDistance)
                    results[count++] = new RaycastHit { distance = d, collider = c };
            }
            return count;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Collider.s_all)
                if (Live(c, layerMask) && c.Overlaps(position, radius)) return true;
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Collider.s_all)
                if (count < results.Length && Live(c, layerMask) && c.Overlaps(position, radius)) results[count++] = c;
            return count;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var pair = Pair(a, b);
            if (ignore) s_ignored.Add(pair);
            else s_ignored.Remove(pair);
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains(Pair(a, b));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
    }
}
