// Stand-in for the Unity engine's physics: a collider is an axis-aligned box (center and size around
// its transform), queries run over the colliders of live objects. No simulation.
using System;
using System.Linq;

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
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public Bounds bounds => new Bounds(transform.position + center, size);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>Slab test of the ray against the bounds.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float near = 0f, far = maxDistance;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z };
            float[] d = { ray.direction.x, ray.direction.y, ray.direction.z };
            Bounds b = bounds;
            float[] min = { b.min.x, b.min.y, b.min.z };
            float[] max = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-06f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * near, distance = near };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            // The layerMask argument is ignored here, while Unity returns only colliders on layers
            // in the mask.
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy))
            {
                if (count >= results.Length) break;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = c;
            }
            return count;
        }
    }
}
