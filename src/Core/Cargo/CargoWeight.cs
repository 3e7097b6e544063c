using System;

namespace LCDrone.Core.Cargo;

/// <summary>
/// The conversion between the game's weight numbers and what a player reads: an item's raw
/// weight is balanced at 1, and what it costs to carry is how far above balanced it is.
/// </summary>
public static class CargoWeight
{
    /// <summary>One unit of drag, in pounds.</summary>
    public const float PoundsPerUnit = 105f;

    /// <summary>
    /// Absorbs float rounding in sums such as 0.1 + 0.2, so an exact fit is not refused.
    /// </summary>
    const float Tolerance = 0.0001f;

    /// <summary>Drag units for one weight: 1 is balanced and free, below 1 still costs nothing.</summary>
    public static float Extra(float weight) => float.IsNaN(weight) ? 0f : Math.Max(0f, weight - 1f);

    /// <summary>Drag units as whole pounds, capped at 100 units.</summary>
    public static int ToPounds(float extraWeight)
    {
        // Clamped to 0..100 units, so the result is at most 10500 lb and never negative.
        float extra = Math.Min(Math.Max(extraWeight, 0f), 100f);
        return (int)Math.Round(extra * PoundsPerUnit);
    }

    /// <summary>The most extra weight a drone may carry, as drag units.</summary>
    public static float MaxExtra(int maxPounds) => Math.Max(0, maxPounds) / PoundsPerUnit;

    /// <summary>Whether carried drag is within the limit. The epsilon keeps float noise off the test.</summary>
    public static bool IsWithin(float extraWeight, int maxPounds) =>
        extraWeight <= MaxExtra(maxPounds) + Tolerance;
}
