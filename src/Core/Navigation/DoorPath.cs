/*
 * Finds where a drone's path first enters the oriented box around a door. TryGetEntryDistance
 * walks the polyline one segment at a time, adding up length. For each segment it runs a slab test
 * in the box's local frame to get the fraction at which the segment enters the margin-grown box.
 * The first segment that touches the box decides the result. IntersectsSegment runs the same test
 * with no margin.
 */
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation;

/// <summary>
/// An oriented box around an interior door opening, in the facility's own units.
/// </summary>
public readonly struct DoorBox
{
    public readonly Vec3 Center;
    public readonly Vec3 AxisX;
    public readonly Vec3 AxisY;
    public readonly Vec3 AxisZ;
    public readonly Vec3 HalfSize;

    public DoorBox(Vec3 center, Vec3 axisX, Vec3 axisY, Vec3 axisZ, Vec3 halfSize)
    {
        Center = center;
        AxisX = axisX;
        AxisY = axisY;
        AxisZ = axisZ;
        HalfSize = halfSize;
    }

    public static DoorBox AxisAligned(Vec3 center, Vec3 halfSize) =>
        new DoorBox(center, new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), halfSize);
}

public static class DoorPath
{
    /// <summary>
    /// Distance along the polyline where it first crosses the door box grown by
    /// the margin, false when that is further along than maxDistance.
    /// </summary>
    public static bool TryGetEntryDistance(DoorBox box, Vec3[] points, int count, Vec3 margin,
        float maxDistance, out float distance)
    {
        float traversed = 0f;
        // Stops once the walked length passes maxDistance, because any later entry would be
        // rejected anyway. Only the first count points are read.
        for (int i = 0; i < count - 1 && traversed <= maxDistance; i++)
        {
            Vec3 from = points[i], to = points[i + 1];
            float segment = (float)System.Math.Sqrt(Vec3.DistanceSquared(from, to));
            if (TryGetSegmentEntry(box, from, to, margin, out float entry))
            {
                // For example, with a first segment of 4 units and entry at fraction 0.25 of a
                // 2-unit second segment, the distance is 4 + 0.5 = 4.5.
                distance = traversed + entry * segment;
                // Reaching the box beyond maxDistance still sets distance but returns false.
                return distance <= maxDistance;
            }

            traversed += segment;
        }

        distance = 0f;
        return false;
    }

    /// <summary>Whether a straight run from one point to another crosses the door box.</summary>
    internal static bool IntersectsSegment(DoorBox box, Vec3 from, Vec3 to) =>
        TryGetSegmentEntry(box, from, to, default, out _);

    private static bool TryGetSegmentEntry(DoorBox box, Vec3 a, Vec3 b, Vec3 margin, out float entry)
    {
        // Slab test against the box.
        Vec3 from = ToLocal(box, a), to = ToLocal(box, b);
        // Starting t0 at 0 means a segment that begins inside the box reports entry 0.
        float t0 = 0f, t1 = 1f;
        entry = 0f;
        if (!Clip(from.X, to.X, box.HalfSize.X + margin.X, ref t0, ref t1)
            || !Clip(from.Y, to.Y, box.HalfSize.Y + margin.Y, ref t0, ref t1)
            || !Clip(from.Z, to.Z, box.HalfSize.Z + margin.Z, ref t0, ref t1))
            return false;

        entry = t0;
        return true;
    }

    /// <summary>
    /// Narrows [tMin, tMax] to the part of the segment whose coordinate lies within ±half on this
    /// axis. A segment with almost no movement on this axis passes only if it already lies inside
    /// the slab.
    /// </summary>
    private static bool Clip(float from, float to, float half, ref float tMin, ref float tMax)
    {
        float delta = to - from;
        if (System.Math.Abs(delta) < 1e-6f)
            return from >= -half && from <= half;

        // For example, a segment from -3 to 1 with half 1 has delta 4, ta 0.5 and tb 1, so it is
        // inside from halfway on.
        float ta = (-half - from) / delta, tb = (half - from) / delta;
        if (ta > tb)
        {
            float swap = tb;
            tb = ta;
            ta = swap;
        }

        tMin = System.Math.Max(tMin, ta);
        tMax = System.Math.Min(tMax, tb);
        return tMin <= tMax;
    }

    /// <summary>
    /// Projects the offset from the center onto each box axis. Clip compares these projections with
    /// HalfSize, so the lengths of the axis vectors scale the box.
    /// </summary>
    private static Vec3 ToLocal(DoorBox box, Vec3 point)
    {
        float dx = point.X - box.Center.X, dy = point.Y - box.Center.Y, dz = point.Z - box.Center.Z;
        return new Vec3(Dot(dx, dy, dz, box.AxisX), Dot(dx, dy, dz, box.AxisY), Dot(dx, dy, dz, box.AxisZ));
    }

    private static float Dot(float x, float y, float z, Vec3 axis) => x * axis.X + y * axis.Y + z * axis.Z;
}
