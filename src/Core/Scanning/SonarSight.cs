using LCDrone.Core.Mapping;

namespace LCDrone.Core.Scanning
{
    /// <summary>Which mapped points the drone can see — the projection the
    /// scan pulse's pictures are made of.  The panorama is an equirectangular
    /// grid: longitude across, latitude down.</summary>
    public static class SonarSight
    {
        /// <summary>
        /// Width 256 is the High quality; the other qualities scale the bias in Stored against it.
        /// </summary>
        public const int Width = 256;   // selected quality; Low 64, Medium 128, High 256
        public const int Height = 128;  // Width / 2

        /// <summary>
        /// Any quality other than Low or Medium gets the full width.
        /// </summary>
        public static int WidthOf(SonarQuality quality) => quality switch
        {
            SonarQuality.Low => 64,
            SonarQuality.Medium => 128,
            _ => Width,
        };

        public static int HeightOf(SonarQuality quality) => WidthOf(quality) / 2;

        /// <summary>What the depth test adds to a store distance at a width —
        /// the same fraction everywhere, so a nearer low-resolution texel
        /// can't hide a farther surface the high-resolution data showed.</summary>
        public static float Stored(float hitDistance, int width)
        {
            if (width >= Width || width <= 0) return hitDistance;
            // The factor grows with how much coarser the grid is. Width 64: 1 + 0.04 × (256/64 −
            // 1) = 1.12, so a 10 m hit is stored as 11.2 m. Width 128 gives 1.04.
            return hitDistance * (1f + BiasPerMetre * (Width / (float)width - 1f));
        }

        /// <summary>The mapped direction of a panorama texel's centre.</summary>
        public static Vec3 Direction(int x, int y, int width = Width, int height = Height)
        {
            // Texel centres: x = 0 at width 256 gives a longitude just above −π, and the last
            // column one just below +π.
            double longitude = ((x + 0.5) / width - 0.5) * 2 * System.Math.PI;
            // Row 0 is latitude near −π/2, so its directions have a negative Y.
            double latitude = ((y + 0.5) / height - 0.5) * System.Math.PI;
            double cosLatitude = System.Math.Cos(latitude);
            return new Vec3(
                (float)(cosLatitude * System.Math.Cos(longitude)),
                (float)System.Math.Sin(latitude),
                (float)(cosLatitude * System.Math.Sin(longitude)));
        }

        /// <summary>The texel a direction lands in — the inverse of Direction,
        /// longitude wrapped into the grid; a zero vector lands in the first
        /// column of the middle row.</summary>
        public static (int X, int Y) Texel(Vec3 direction,
                                           int width = Width, int height = Height)
        {
            double length = System.Math.Sqrt(direction.X * direction.X
                + direction.Y * direction.Y + direction.Z * direction.Z);
            // A zero vector would make the division below NaN.
            if (length <= 0) return (0, height / 2);
            // Atan2 spans −π..π, so this maps to 0..1. A result of exactly 1.0 gives column width,
            // which the modulo wraps to 0.
            double longitude = System.Math.Atan2(direction.Z, direction.X) / (2 * System.Math.PI) + 0.5;
            // Clamped because rounding can push Y/length just past ±1, where Asin returns NaN.
            double latitude = System.Math.Asin(
                System.Math.Max(-1.0, System.Math.Min(1.0, direction.Y / length))) / System.Math.PI + 0.5;
            int x = (int)System.Math.Floor(longitude * width) % width;
            // Latitude 1.0 (straight along +Y) would land one row past the grid, so it is clamped
            // to the last row.
            int y = System.Math.Min(height - 1, System.Math.Max(0, (int)System.Math.Floor(latitude * height)));
            return (x < 0 ? x + width : x, y);
        }

        // the depth test's slack, in metres at the reference resolution, and
        // how it grows with distance
        public const float BaseBias = 0.3f;
        /// <summary>
        /// Bias examples: 0.3 m at 0 m, 0.7 m at 10 m, 2.3 m at 50 m. A point at 10 m behind a 9.8
        /// m hit is still seen, since 10 ≤ 10.5.
        /// </summary>
        public const float BiasPerMetre = 0.04f;

        /// <summary>Distance-aware bias: small at the listening point, growing
        /// with range.</summary>
        public static float Bias(float distance) =>
            BaseBias + System.Math.Max(0f, distance) * BiasPerMetre;

        /// <summary>Seen up to a hit, with the bias slack.</summary>
        public static bool IsVisible(float distance, float hitDistance) =>
            distance <= hitDistance + Bias(distance);
    }
}
