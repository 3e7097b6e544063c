using System;
using System.Collections.Generic;

namespace LCDrone.Core.Mapping
{
    // A 2D rectangle in world units, along the floor (x and z).
    public readonly struct MapRect
    {
        public readonly float MinX;
        public readonly float MinZ;
        public readonly float MaxX;
        public readonly float MaxZ;

        public MapRect(float minX, float minZ, float maxX, float maxZ)
        {
            MinX = minX;
            MinZ = minZ;
            MaxX = maxX;
            MaxZ = maxZ;
        }

        // A tile's floor rectangle from its centre and size. The vertical
        // axis is ignored.
        public static MapRect Around(Vec3 center, Vec3 size)
        {
            // Negative sizes count by their magnitude.
            float halfX = Math.Abs(size.X) * 0.5f;
            float halfZ = Math.Abs(size.Z) * 0.5f;
            return new MapRect(
                center.X - halfX,
                center.Z - halfZ,
                center.X + halfX,
                center.Z + halfZ);
        }

        /// <summary>
        /// Rejects NaN or infinite edges. Also rejects rectangles with no width or an inverted side
        /// on either axis.
        /// </summary>
        internal bool IsUsable =>
            IsFinite(MinX) && IsFinite(MinZ) && IsFinite(MaxX) && IsFinite(MaxZ)
            && MaxX > MinX && MaxZ > MinZ;

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    // One corner of a traced room outline, in world units.
    public readonly struct MapPoint : IEquatable<MapPoint>
    {
        public readonly float X;
        public readonly float Z;

        public MapPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public bool Equals(MapPoint other) => X.Equals(other.X) && Z.Equals(other.Z);

        public override bool Equals(object obj) => obj is MapPoint other && Equals(other);

        public override int GetHashCode() => unchecked(X.GetHashCode() * 397 ^ Z.GetHashCode());

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", X, Z);
    }

    // Whole-room outlines.
    public static class RoomOutline
    {
        // Rooms needing more cells than this on a side are skipped.
        public const int MaxCellsPerSide = 1024;

        // Traces the outline round a room's tile rectangles: the union
        // boundary as closed floor-plane polygons, drawn in from each side
        // by insetCells whole cells.
        //
        // The union comes from a cell rasterisation: each cell whose centre
        // lies inside any rectangle is filled, the filled area is eroded
        // insetCells times, and the boundary of what is left is traced.
        public static List<List<MapPoint>> Build(IReadOnlyList<MapRect> rects, float cellSize = 0.5f, int insetCells = 1)
        {
            if (rects == null)
                throw new ArgumentNullException(nameof(rects));

            var loops = new List<List<MapPoint>>();
            // The negated test also rejects a NaN cell size. Bad arguments give no loops rather
            // than an error.
            if (!(cellSize > 0f) || insetCells < 0)
                return loops;

            // Bounds and the usable rectangle list over one pass.
            float minX = float.MaxValue;
            float minZ = float.MaxValue;
            float maxX = float.MinValue;
            float maxZ = float.MinValue;
            var cells = new List<MapRect>(rects.Count);
            foreach (var rect in rects)
            {
                // A skipped rectangle does not widen the bounds either.
                if (!rect.IsUsable)
                    continue;
                cells.Add(rect);
                minX = Math.Min(minX, rect.MinX);
                minZ = Math.Min(minZ, rect.MinZ);
                maxX = Math.Max(maxX, rect.MaxX);
                maxZ = Math.Max(maxZ, rect.MaxZ);
            }
            if (cells.Count == 0)
                return loops;

            // The grid is aligned to whole cells, with one spare cell all
            // round the bounds to trace against.
            double originX = (Math.Floor(minX / cellSize) - 1d) * cellSize;
            double originZ = (Math.Floor(minZ / cellSize) - 1d) * cellSize;
            double spanX = Math.Ceiling((maxX - originX) / cellSize) + 1d;
            double spanZ = Math.Ceiling((maxZ - originZ) / cellSize) + 1d;
            // This is checked on the double before the int cast, so a huge spread cannot overflow
            // the cast. The fill also costs nx × nz × rectangle count.
            if (spanX > MaxCellsPerSide || spanZ > MaxCellsPerSide)
                return loops;
            int nx = (int)spanX;
            int nz = (int)spanZ;

            var filled = new bool[nx, nz];
            for (int cx = 0; cx < nx; cx++)
            {
                double x = originX + ((cx + 0.5) * cellSize);
                for (int cz = 0; cz < nz; cz++)
                {
                    double z = originZ + ((cz + 0.5) * cellSize);
                    foreach (var cell in cells)
                    {
                        // Only cell centres count, with the min edge inclusive and the max edge
                        // exclusive. A rectangle narrower than a cell can therefore fill no cell
                        // at all.
                        if (x >= cell.MinX && x < cell.MaxX && z >= cell.MinZ && z < cell.MaxZ)
                        {
                            filled[cx, cz] = true;
                            break;
                        }
                    }
                }
            }

            // Each pass strips one cell from every side. With insetCells 1, a shape 3 cells wide
            // keeps 1 and a shape 2 wide disappears, giving no loops. An insetCells of 0 skips
            // erosion.
            for (int pass = 0; pass < insetCells; pass++)
                filled = Erode(filled, nx, nz);

            foreach (var loop in Trace(filled, nx, nz))
            {
                var points = new List<MapPoint>(loop.Count);
                foreach (var node in loop)
                    points.Add(new MapPoint((float)(originX + (node.x * cellSize)), (float)(originZ + (node.z * cellSize))));
                loops.Add(points);
            }
            return loops;
        }

        // Keeps a cell only when it and all eight of its neighbours are
        // inside; the border cells are always cleared.
        private static bool[,] Erode(bool[,] filled, int nx, int nz)
        {
            bool[,] next = new bool[nx, nz];
            int[] offset = { -1, 0, 1 };
            for (int cx = 1; cx < nx - 1; cx++)
            {
                for (int cz = 1; cz < nz - 1; cz++)
                {
                    bool inside = true;
                    for (int dx = 0; dx < 3 && inside; dx++)
                        for (int dz = 0; dz < 3 && inside; dz++)
                            inside = filled[cx + offset[dx], cz + offset[dz]];
                    next[cx, cz] = inside;
                }
            }
            return next;
        }

        // One loop per boundary component: the outside boundary and each
        // hole. Boundary edges are emitted keeping the room on the left; at
        // a node with more than one way on, the walk prefers the left turn,
        // then any edge not yet used.
        private static List<List<(int x, int z)>> Trace(bool[,] filled, int nx, int nz)
        {
            var outgoing = new Dictionary<(int, int), List<(int, int)>>();
            var starts = new List<((int, int), (int, int))>();

            bool Filled(int x, int z) => x >= 0 && z >= 0 && x < nx && z < nz && filled[x, z];

            void Emit((int x, int z) from, (int x, int z) to)
            {
                if (!outgoing.TryGetValue(from, out var options))
                    outgoing[from] = options = new List<(int, int)>();
                options.Add(to);
                starts.Add((from, to));
            }

            for (int cz = 0; cz < nz; cz++)
            {
                for (int cx = 0; cx < nx; cx++)
                {
                    if (!filled[cx, cz])
                        continue;
                    // Each exposed side becomes one unit edge going anticlockwise round the cell
                    // (x right, z up). Outer boundaries therefore run anticlockwise and holes run
                    // clockwise.
                    if (!Filled(cx, cz - 1))
                        Emit((cx, cz), (cx + 1, cz));
                    if (!Filled(cx + 1, cz))
                        Emit((cx + 1, cz), (cx + 1, cz + 1));
                    if (!Filled(cx, cz + 1))
                        Emit((cx + 1, cz + 1), (cx, cz + 1));
                    if (!Filled(cx - 1, cz))
                        Emit((cx, cz + 1), (cx, cz));
                }
            }

            var used = new HashSet<((int, int), (int, int))>();
            var loops = new List<List<(int x, int z)>>();
            foreach (var start in starts)
            {
                var (from, to) = start;
                if (used.Contains(start))
                    continue;

                var loop = new List<(int x, int z)>();
                // The walk ends on reaching an edge already taken, normally its own first edge.
                // Every boundary node has as many edges out as in, so outgoing[to] always has an
                // entry.
                while (used.Add((from, to)))
                {
                    loop.Add(from);
                    var next = PickNext(outgoing[to], from, to, used);
                    from = to;
                    to = next;
                }
                loops.Add(Simplify(loop));
            }
            return loops;
        }

        private static (int x, int z) PickNext(List<(int x, int z)> options, (int x, int z) from, (int x, int z) at, HashSet<((int, int), (int, int))> used)
        {
            if (options.Count == 1)
                return options[0];

            int dirX = at.x - from.x;
            int dirZ = at.z - from.z;
            // This is the current direction turned 90° left. Where two cells touch only at a
            // corner, taking it keeps each cell's boundary in its own loop instead of one
            // figure-eight.
            var straight = (at.x - dirZ, at.z + dirX);
            foreach (var option in options)
                if (option.x == straight.Item1 && option.z == straight.Item2 && !used.Contains((at, option)))
                    return option;
            foreach (var option in options)
                if (!used.Contains((at, option)))
                    return option;
            // Reached only when every way on is used. The caller's used.Add then fails and the
            // loop closes.
            return options[0];
        }

        // Drops the points where the walk goes straight on and keeps every
        // real corner.
        private static List<(int x, int z)> Simplify(List<(int x, int z)> loop)
        {
            var simplified = new List<(int x, int z)>(loop.Count);
            for (int i = 0; i < loop.Count; i++)
            {
                var previous = loop[(i + loop.Count - 1) % loop.Count];
                var corner = loop[i];
                var next = loop[(i + 1) % loop.Count];
                // A zero cross product means the point lies on a straight run. Edges are unit
                // length and never reverse, so only straight-on points are dropped: (0,0), (1,0),
                // (2,0) loses (1,0).
                bool collinear = (corner.x - previous.x) * (next.z - corner.z) == (corner.z - previous.z) * (next.x - corner.x);
                if (!collinear)
                    simplified.Add(corner);
            }
            return simplified;
        }
    }
}
