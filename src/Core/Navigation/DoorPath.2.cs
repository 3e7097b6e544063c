using System;
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation
{
    /// <summary>An oriented door box: a center, three local axes and half extents along them.</summary>
    public readonly struct DoorBox
    {
        /// <summary>
        /// ToLocal projects with plain dot products, so the axes must be unit length and at right
        /// angles for HalfSize to be in world units.
        /// </summary>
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

        public static DoorBox AxisAligned(Vec3 center, Vec3 halfSize)
        {
            return new DoorBox(center, new Vec3(1f, 0f, 0f), new Vec3(0f, 1f, 0f), new Vec3(0f, 0f, 1f), halfSize);
        }
    }

    /// <summary>
    /// Finds how far along a route the drone first enters a door's box.
    /// </summary>
    public static class DoorPath
    {
        /// <summary>Walks <paramref name="points"/> and finds the first passage through the door's box.</summary>
        public static bool TryGetEntryDistance(DoorBox box, Vec3[] points, int count, Vec3 margin, float maxDistance, out float distance)
        {
            // count must not exceed points.Length, and fewer than two points gives false. Segments
            // that start past maxDistance are never tested. Example: points (0,0,0), (4,0,0),
            // (8,0,0) with a box at (6,0,0), half size 1 and no margin give a distance of 4 + 0.25
            // x 4 = 5.
            float before = 0f;
            for (int i = 0; i < count - 1 && before <= maxDistance; i++)
            {
                Vec3 a = points[i];
                Vec3 b = points[i + 1];
                float length = (float)Math.Sqrt(Vec3.DistanceSquared(a, b));

                float fraction;
                if (TryGetSegmentEntry(box, a, b, margin, out fraction))
                {
                    distance = before + fraction * length;
                    // Only the first entry counts. If it lies past maxDistance, the result is
                    // false, although distance is still set.
                    return distance <= maxDistance;
                }

                before += length;
            }

            distance = 0f;
            return false;
        }

        /// <summary>First <paramref name="entry"/> at which this segment is inside the margin-grown box,
        /// or false if it never is.  Liang-Barsky over the box's three local slabs.</summary>
        private static bool TryGetSegmentEntry(DoorBox box, Vec3 a, Vec3 b, Vec3 margin, out float entry)
        {
            Vec3 from = ToLocal(box, a);
            Vec3 to = ToLocal(box, b);

            float tMin = 0f;
            float tMax = 1f;
            entry = 0f;

            return Clip(from.X, to.X, box.HalfSize.X + margin.X, ref tMin, ref tMax)
                && Clip(from.Y, to.Y, box.HalfSize.Y + margin.Y, ref tMin, ref tMax)
                && Clip(from.Z, to.Z, box.HalfSize.Z + margin.Z, ref tMin, ref tMax)
                && ((entry = tMin) >= 0f);
        }

        /// <summary>Clips the segment's parameter range to one slab.  A segment parallel to the slab is
        /// either inside it entirely or not at all.</summary>
        private static bool Clip(float from, float to, float half, ref float tMin, ref float tMax)
        {
            float direction = to - from;
            // Avoids dividing by a near-zero length along this axis.
            if (Math.Abs(direction) < 1e-6f)
                return from >= -half && from <= half;

            // Example: from -3 to 1 with half 1 gives t values 0.5 and 1.
            float t1 = (-half - from) / direction;
            float t2 = (half - from) / direction;
            if (t1 > t2)
            {
                float swap = t2;
                t2 = t1;
                t1 = swap;
            }

            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            // An empty range means the segment misses the box.
            return tMin <= tMax;
        }

        private static Vec3 ToLocal(DoorBox box, Vec3 point)
        {
            float x = point.X - box.Center.X;
            float y = point.Y - box.Center.Y;
            float z = point.Z - box.Center.Z;
            return new Vec3(Dot(x, y, z, box.AxisX), Dot(x, y, z, box.AxisY), Dot(x, y, z, box.AxisZ));
        }

        private static float Dot(float x, float y, float z, Vec3 axis)
        {
            return x * axis.X + y * axis.Y + z * axis.Z;
        }
    }
}
