using System;

namespace LCDrone.Core.Navigation
{
    /// <summary>Gives each drone its own place to stand in the ship, as an X offset from a sampled
    /// spot.</summary>
    public static class ShipRestSlots
    {
        /// <summary>How many slots there are; the drone after the fourth takes the first slot again.</summary>
        public const int SlotCount = 4;

        /// <summary>Metres between neighbouring slots.</summary>
        public const float Spacing = 2.2f;

        /// <summary>The X offset the drone numbered <paramref name="droneId"/> stands at, relative to the
        /// sampled spot: the first slot is the spot itself, and the others alternate above and below it, a
        /// spacing further out each pair. Ids below 1 take the first slot.</summary>
        public static float GetOffsetX(int droneId)
        {
            // Ids 1 to 4 give 0, +2.2, -2.2 and +4.4 m. Id 5 shares slot 1 with id 1 again.
            int normalizedIndex = droneId < 1 ? 0 : (droneId - 1) % SlotCount;
            if (normalizedIndex == 0)
            {
                return 0f;
            }

            int ring = (normalizedIndex + 1) / 2;
            float sign = normalizedIndex % 2 == 1 ? 1f : -1f;
            return sign * ring * Spacing;
        }

        /// <summary>Every slot's X offset from the sampled spot, in drone-number order.</summary>
        /// <returns>An array of <see cref="SlotCount"/> offsets.</returns>
        public static float[] GetAllOffsets()
        {
            var offsets = new float[SlotCount];
            for (int i = 0; i < SlotCount; i++)
            {
                offsets[i] = GetOffsetX(i + 1);
            }
            return offsets;
        }

        /// <summary>Whether every slot fits around <paramref name="middleX"/>, between <paramref name="minX"/>
        /// and <paramref name="maxX"/>, keeping <paramref name="halfWidth"/> from either, and the slots are
        /// far enough apart that two drones don't overlap.</summary>
        public static bool AllFit(float middleX, float minX, float maxX, float halfWidth)
        {
            foreach (float offset in GetAllOffsets())
            {
                float x = middleX + offset;
                // Touching a bound still fits.
                if (x - halfWidth < minX || x + halfWidth > maxX)
                {
                    return false;
                }
            }

            // With 2.2 m spacing, drones up to 2.2 m wide (half-width 1.1) fit side by side.
            return Math.Abs(Spacing) >= halfWidth * 2f;
        }
    }
}
