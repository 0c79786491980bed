// Stand-in for Unity's engine: colliders whose bounds follow their transform, and Physics.OverlapBox as an axis-aligned box test with the layer mask and trigger rule.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public virtual Bounds bounds
        {
            get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            // The transform's rotation and scale are ignored here, whereas Unity's BoxCollider
            // bounds include both.
            get { return new Bounds(transform.position + center, size); }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// orientation is ignored: the query box and each collider's bounds are axis-aligned,
        /// whereas Unity rotates the query box by orientation.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(center, halfExtents, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            return Fill(Overlap(center, halfExtents, mask, QueryTriggerInteraction.UseGlobal), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Overlap(center, halfExtents, mask, queryTriggerInteraction), results);
        }

        /// <summary>
        /// This is a no-op here because bounds are read from the transform at each query, whereas
        /// Unity pushes transform changes to physics.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        private static int Fill(List<Collider> hits, Collider[] results)
        {
            int n = 0;
            if (results == null)
            {
                return 0;
            }
            foreach (Collider c in hits)
            {
                if (n >= results.Length)
                {
                    break;
                }
                results[n++] = c;
            }
            return n;
        }

        private static List<Collider> Overlap(Vector3 center, Vector3 halfExtents, int mask, QueryTriggerInteraction query)
        {
            Vector3 lo = center - halfExtents;
            Vector3 hi = center + halfExtents;
            List<Collider> hits = new List<Collider>();
            foreach (Collider c in Registry.Colliders())
            {
                GameObject go = c.gameObject;
                if (c.destroyed || !c.enabled || go == null || !go.activeInHierarchy)
                {
                    continue;
                }
                if ((mask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                Bounds b = c.bounds;
                Vector3 bmin = b.min;
                Vector3 bmax = b.max;
                if (bmin.x < hi.x && lo.x < bmax.x && bmin.y < hi.y && lo.y < bmax.y && bmin.z < hi.z && lo.z < bmax.z)
                {
                    hits.Add(c);
                }
            }
            return hits;
        }
    }
}
