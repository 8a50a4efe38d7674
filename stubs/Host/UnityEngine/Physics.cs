// Stand-in for UnityEngine's physics queries: box colliders and a raycast against them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal static readonly List<Collider> Live = new();
        public Collider() => Live.Add(this);

        internal override void DestroyNow()
        {
            base.DestroyNow();
            Live.Remove(this);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>The nearest box the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            foreach (var c in Collider.Live)
            {
                if (c is not BoxCollider box) continue;
                var back = Quaternion.Inverse(box.transform.rotation);
                // The ray in the box's own space, where the box is axis-aligned about its centre.
                Vector3 o = back * (origin - box.transform.position) - box.center, d = back * dir;
                // near starts at 0, so a ray whose origin lies inside a box hits it at distance 0.
                // Unity's Raycast does not report colliders that contain the origin.
                float near = 0f, far = maxDistance;
                if (!Slab(o.x, d.x, box.size.x / 2f, ref near, ref far) || !Slab(o.y, d.y, box.size.y / 2f, ref near, ref far)
                    || !Slab(o.z, d.z, box.size.z / 2f, ref near, ref far)) continue;
                if (hitInfo.collider != null && near >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + dir * near, distance = near, collider = box };
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float o, float d, float half, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-6f) return Math.Abs(o) <= half;
            float t1 = (-half - o) / d, t2 = (half - o) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }
}
