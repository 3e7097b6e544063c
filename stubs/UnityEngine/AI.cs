// Stand-in for the host assembly UnityEngine (Unity's engine): the navmesh, as a set of walkable boxes that
// the level adds (NavMesh.Areas); two boxes that overlap are joined. Agents walk their path each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
        public int mask;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        public void ClearCorners() { points = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, points.Length); Array.Copy(points, results, n); return n; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>The walkable boxes of the loaded level.</summary>
        public static readonly List<Bounds> Areas = new List<Bounds>();

        static IEnumerable<int> AreasAt(Vector3 p) => Enumerable.Range(0, Areas.Count).Where(i => Areas[i].Contains(p));

        /// <summary>
        /// areaMask is ignored, and each hit has mask 1 and an upward normal; Unity filters samples
        /// by the area mask and reports the real area and surface normal.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (Bounds area in Areas)
            {
                Vector3 p = area.ClosestPoint(source);
                p.y = area.min.y;
                float d = Vector3.Distance(p, source);
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit = new NavMeshHit { position = p, distance = d, hit = true, normal = Vector3.up, mask = 1 };
                }
            }
            return hit.hit;
        }

        static bool OnMesh(Vector3 p) => Areas.Any(a => a.Contains(p) || a.Contains(p + Vector3.up * 0.05f));

        // Breadth-first over overlapping boxes; each crossing goes through the middle of the overlap.
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            var start = AreasAt(from + Vector3.up * 0.05f).ToList();
            var goal = new HashSet<int>(AreasAt(to + Vector3.up * 0.05f));
            // Unlike Unity, areaMask is ignored and a path is never PathPartial: false comes back
            // whenever no chain of overlapping boxes links the two ends.
            if (start.Count == 0 || goal.Count == 0)
                return false;
            var previous = start.ToDictionary(i => i, i => -1);
            var queue = new Queue<int>(start);
            while (queue.Count > 0)
            {
                int a = queue.Dequeue();
                if (goal.Contains(a))
                {
                    var corners = new List<Vector3> { to };
                    for (int b = a; previous[b] >= 0; b = previous[b])
                        corners.Add(Overlap(Areas[previous[b]], Areas[b]));
                    corners.Add(from);
                    corners.Reverse();
                    path.points = corners.ToArray();
                    path.status = NavMeshPathStatus.PathComplete;
                    return true;
                }
                for (int b = 0; b < Areas.Count; b++)
                    if (!previous.ContainsKey(b) && Areas[a].Intersects(Areas[b]))
                    {
                        previous[b] = a;
                        queue.Enqueue(b);
                    }
            }
            return false;
        }

        static Vector3 Overlap(Bounds a, Bounds b)
        {
            Vector3 lo = Vector3.Max(a.min, b.min), hi = Vector3.Min(a.max, b.max);
            return new Vector3((lo.x + hi.x) * 0.5f, lo.y, (lo.z + hi.z) * 0.5f);
        }

        /// <summary>
        /// Checks only 20 evenly spaced points, so a gap narrower than one step can be missed;
        /// Unity traces along the mesh and reports the exact edge, its normal and its distance,
        /// while here the hit holds only the last sampled point that was on the mesh.
        /// </summary>
        public static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, int areaMask)
        {
            const int steps = 20;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
                if (!OnMesh(p))
                {
                    hit = new NavMeshHit { position = Vector3.Lerp(from, to, (i - 1) / (float)steps), hit = true };
                    return true;
                }
            }
            hit = new NavMeshHit { position = to };
            return false;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        NavMeshPath current = new NavMeshPath();
        int corner;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = -1;
        public int agentTypeID { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => isStopped ? Vector3.zero : velocity;
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position - Vector3.up * baseOffset, out _, 0.5f, areaMask);
        public bool isOnOffMeshLink => false;
        public bool hasPath => current.status != NavMeshPathStatus.PathInvalid && corner < current.points.Length;
        /// <summary>
        /// The path is built at once inside SetDestination, so this stays false, unlike Unity,
        /// where a path request can take frames to complete.
        /// </summary>
        public bool pathPending => false;
        public Vector3 destination { get; private set; }
        public Vector3 steeringTarget => hasPath ? current.points[corner] : transform.position;
        public NavMeshPath path { get { var p = new NavMeshPath(); CopyPathTo(p); return p; } set => current = value; }

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float d = Vector3.Distance(Origin(), current.points[corner]);
                for (int i = corner + 1; i < current.points.Length; i++)
                    d += Vector3.Distance(current.points[i - 1], current.points[i]);
                return d;
            }
        }

        internal Vector3 Origin() => transform.position - Vector3.up * baseOffset;

        void CopyPathTo(NavMeshPath target)
        {
            target.points = hasPath ? new[] { Origin() }.Concat(current.points.Skip(corner)).ToArray() : Array.Empty<Vector3>();
            target.status = current.status;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, areaMask))
                return false;
            destination = hit.position;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(Origin(), hit.position, areaMask, p))
                return false;
            current = p;
            corner = 1;
            return true;
        }

        public void ResetPath() { current = new NavMeshPath(); velocity = Vector3.zero; }
        /// <summary>
        /// Always succeeds; Unity's Warp returns false when the position is not near the navmesh.
        /// </summary>
        public bool Warp(Vector3 position) { transform.position = position; ResetPath(); return true; }
        /// <summary>
        /// Adds the offset with no constraint; Unity keeps the agent on the navmesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;

        // The engine's own step of the agent along its path.
        void Update()
        {
            if (!hasPath || isStopped || !updatePosition)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 from = Origin(), to = current.points[corner];
            float step = speed * Time.deltaTime, d = Vector3.Distance(from, to);
            if (corner == current.points.Length - 1 && d <= Math.Max(stoppingDistance, 0.01f))
            {
                ResetPath();
                return;
            }
            // Moves at full speed from the first frame and turns instantly; acceleration,
            // angularSpeed and autoBraking are not used as Unity uses them.
            Vector3 next = Vector3.MoveTowards(from, to, step);
            velocity = Time.deltaTime > 0f ? (next - from) / Time.deltaTime : Vector3.zero;
            transform.position = next + Vector3.up * baseOffset;
            if (updateRotation && (to - from).sqrMagnitude > 1E-6f)
                transform.rotation = Quaternion.LookRotation(new Vector3(to.x - from.x, 0f, to.z - from.z));
            if (step >= d)
                corner++;
        }
    }
}

namespace UnityEngine.Experimental.AI
{
    public struct NavMeshWorld
    {
        public static NavMeshWorld GetDefaultWorld() => default;
    }

    public struct NavMeshLocation
    {
        public Vector3 position;
        internal bool valid;
    }

    public struct NavMeshQuery : IDisposable
    {
        public NavMeshQuery(NavMeshWorld world, Allocator allocator, int pathNodePoolSize = 0) { }
        public NavMeshLocation MapLocation(Vector3 position, Vector3 extents, int agentTypeID, int areaMask = -1)
            => UnityEngine.AI.NavMesh.SamplePosition(position, out var hit, extents.magnitude, areaMask)
                ? new NavMeshLocation { position = hit.position, valid = true }
                : default;
        public bool IsValid(NavMeshLocation location) => location.valid;
        public void Dispose() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] items;
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public int Length => items.Length;
        public void Dispose() { }
    }

    public struct FixedString64Bytes
    {
        string value;
        public FixedString64Bytes(string value) { this.value = value; }
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public override string ToString() => value ?? "";
        /// <summary>Keeps at most 61 UTF-8 bytes of the text, as a 64-byte fixed string holds.</summary>
        public void CopyFromTruncated(string text)
        {
            var s = text ?? "";
            while (System.Text.Encoding.UTF8.GetByteCount(s) > 61) s = s.Substring(0, s.Length - 1);
            value = s;
        }
        public bool IsEmpty => string.IsNullOrEmpty(value);
        public int Length => value?.Length ?? 0;
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
    }
}

namespace UnityEngine
{
    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces, hitBackfaces;
        public QueryTriggerInteraction hitTriggers;
        public QueryParameters(int layerMask, bool hitMultipleFaces, QueryTriggerInteraction hitTriggers, bool hitBackfaces)
        { this.layerMask = layerMask; this.hitMultipleFaces = hitMultipleFaces; this.hitTriggers = hitTriggers; this.hitBackfaces = hitBackfaces; }
    }

    public struct RaycastCommand
    {
        public Vector3 from, direction;
        public float distance;
        public QueryParameters queryParameters;
        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance)
        { this.from = from; this.direction = direction; this.queryParameters = queryParameters; this.distance = distance; }

        // Runs the rays at once; the results are ready when the handle completes.
        public static Unity.Jobs.JobHandle ScheduleBatch(Unity.Collections.NativeArray<RaycastCommand> commands, Unity.Collections.NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits)
        {
            // Every ray runs on the calling thread before this returns, with one hit per ray, and
            // maxHits, minCommandsPerJob, hitBackfaces and hitMultipleFaces are ignored.
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                Physics.Raycast(c.from, c.direction, out RaycastHit hit, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                results[i] = hit;
            }
            return default;
        }
    }

}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }
}
