using System;
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation
{
    /// <summary>Measures how far along a route the drone still has to go.</summary>
    /// <remarks>
    /// The length is taken from the leg the drone stands on: the distance to that leg's end corner plus the
    /// legs after it.
    /// </remarks>
    public static class PathLength
    {
        /// <summary>Squared distance from a leg within which the drone counts as on it.</summary>
        public const float OnPathTolerance = 1f;

        /// <summary>Metres along the route to the end, starting from whichever leg the drone has put itself
        /// on.</summary>
        public static float Remaining(Vec3[] corners, int count, Vec3 position)
        {
            // An empty route has nothing left to go.
            if (count <= 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                // With one corner there is no leg, so the straight-line distance is used.
                return Distance(position, corners[0]);
            }

            int leg = FindSegment(corners, count, position);
            // Only the part of the current leg ahead of the drone counts. With corners (0,0,0),
            // (10,0,0) and (10,0,10), and the drone at (4,0,0), this gives 6 + 10 = 16 m.
            float total = Distance(position, corners[leg + 1]);
            for (int i = leg + 1; i < count - 1; i++)
            {
                total += Distance(corners[i], corners[i + 1]);
            }
            return total;
        }

        /// <summary>The leg the drone is presumably on.</summary>
        /// <remarks>The first leg within <see cref="OnPathTolerance"/> is taken, moving on to following legs
        /// while they are nearer still; when no leg is that close, the nearest one.</remarks>
        public static int FindSegment(Vec3[] corners, int count, Vec3 position)
        {
            int bestLeg = 0;
            float bestDistance = float.MaxValue;
            // A route of count corners has count - 1 legs. Leg 0 is the fallback.
            for (int leg = 0; leg < count - 1; leg++)
            {
                float distance = DistanceSquaredToSegment(position, corners[leg], corners[leg + 1]);
                // The tolerance is squared, so this means within 1 m of the leg.
                if (distance <= OnPathTolerance)
                {
                    // At a shared corner, both legs are equally near and the earlier one is kept.
                    // The remaining distance comes out the same either way.
                    for (; leg + 1 < count - 1; leg++)
                    {
                        float next = DistanceSquaredToSegment(position, corners[leg + 1], corners[leg + 2]);
                        if (next >= distance)
                        {
                            break;
                        }
                        distance = next;
                    }
                    return leg;
                }
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestLeg = leg;
                }
            }
            return bestLeg;
        }

        private static float DistanceSquaredToSegment(Vec3 point, Vec3 a, Vec3 b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;

            float lengthSquared = dx * dx + dy * dy + dz * dz;
            // A zero-length leg measures to its start corner instead of dividing by zero.
            float t = lengthSquared > 0f
                ? ((point.X - a.X) * dx + (point.Y - a.Y) * dy + (point.Z - a.Z) * dz) / lengthSquared
                : 0f;
            // The clamp keeps the closest point on the leg itself, not on the line beyond its
            // ends.
            t = Math.Max(0f, Math.Min(1f, t));

            Vec3 closest = new Vec3(a.X + dx * t, a.Y + dy * t, a.Z + dz * t);
            return Vec3.DistanceSquared(point, closest);
        }

        private static float Distance(Vec3 a, Vec3 b)
        {
            return (float)Math.Sqrt(Vec3.DistanceSquared(a, b));
        }
    }
}
