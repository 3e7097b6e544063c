// Stand-in for the host assembly UnityEngine (Unity's engine): colliders and physics queries, as rays
// and sphere casts against the bounds of enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        // The layers the plug-in knows by number stand at those numbers; any other name takes the next free one.
        static readonly string[] names = { "Default", null, null, null, null, null, null, null, null, null, null, "Colliders", null, null, "MapRadar",
            "NavigationSurface", null, null, null, "Enemies", null, null, "ScanNode", null, null, null, null, null, null, null, null, null };
        public static int NameToLayer(string name)
        {
            int i = Array.IndexOf(names, name);
            // A name that is not listed takes the first free slot and keeps it, unlike Unity,
            // which returns -1 for a layer name that is not defined.
            if (i < 0) names[i = Array.IndexOf(names, null)] = name;
            return i;
        }
        /// <summary>
        /// Every name adds a bit here because each one gets a layer, whereas Unity leaves out names
        /// that are not defined.
        /// </summary>
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Bounds here are axis-aligned boxes built from position and size alone: rotation is
        /// ignored, sphere and capsule sizes ignore scale, and a MeshCollider's mesh is not used.
        /// Unity's bounds enclose the real rotated and scaled shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// The point is on these bounds, not on the collider's own surface as in Unity.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.position, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public override Bounds bounds => new Bounds(transform.position, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class CharacterController : Collider { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            // The pairs are only recorded, in the order given, and nothing in this stub reads
            // them.
            if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b));
        }

        // Every enabled collider on the mask that the swept sphere touches, nearest first.
        static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                // UseGlobal counts as Collide here, whereas Unity follows
                // Physics.queriesHitTriggers.
                if (!c.enabled || (mask & 1 << c.gameObject.layer) == 0 || c.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                    continue;
                Bounds b = c.bounds;
                b.Expand(radius * 2f);
                // Shapes are tested as their bounds. A ray that starts inside one hits it at
                // distance 0, unlike Unity, which does not report colliders that contain the ray
                // origin.
                if (Enter(b, origin, direction, out float d, out Vector3 normal) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + direction * d, normal = normal });
            }
            return hits.OrderBy(h => h.distance);
        }

        // Slab test of a ray against a box: the distance at which the ray enters it, 0 when it starts inside.
        static bool Enter(Bounds b, Vector3 o, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.PositiveInfinity;
            normal = -dir;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1E-8f)
                {
                    if (o[axis] < b.min[axis] || o[axis] > b.max[axis]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[axis] - o[axis]) / dir[axis], t2 = (b.max[axis] - o[axis]) / dir[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[axis] = -Mathf.Sign(dir[axis]);
                }
                far = Mathf.Min(far, t2);
                if (near > far) { distance = 0f; return false; }
            }
            distance = near;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = Cast(origin, 0f, direction, maxDistance, layerMask, q).FirstOrDefault();
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        /// <summary>Overlap of the two colliders' world bounds: the way out along the shallowest axis.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // The rotation arguments are ignored and the test uses bounds, not the real shapes as
            // in Unity.
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            direction = default;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            Vector3 push = Vector3.Min(b.max - a.min, a.max - b.min);
            int axis = push.x <= push.y && push.x <= push.z ? 0 : push.y <= push.z ? 1 : 2;
            distance = push[axis];
            Vector3 d = default;
            d[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
            direction = d;
            return true;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hit, Vector3.Distance(start, end), layerMask, q);

        /// <summary>
        /// Hits come sorted nearest first, and the NonAlloc forms keep the nearest ones, whereas
        /// Unity gives no order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, 0f, direction, maxDistance, layerMask, q), results);

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, radius, ray.direction, maxDistance, layerMask, q).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, q).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, q), results);

        static int Fill(IEnumerable<RaycastHit> hits, RaycastHit[] results)
        {
            int n = 0;
            foreach (RaycastHit h in hits.Take(results.Length))
                results[n++] = h;
            return n;
        }
    }
}
