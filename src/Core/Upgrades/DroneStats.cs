/*
 * Turns upgrade levels into running stat values. Compute reads the four levels, using 0 when
 * upgrades is null, and passes each through its own formula. Health and carry weight use Scale,
 * which adds 10% per level rounded up. Speed adds 15% per level as a float. Reset levels split
 * between a health bonus for the first three and extra charges after that.
 */
using System;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// The drone's running stats after its upgrades, derived from a base max
/// health plus the upgrade levels.
/// </summary>
public readonly struct DroneStats
{
    /// <summary>Percent per level: health +10% per level.</summary>
    public const int PercentPerLevel = 10;

    /// <summary>Speed reads more steeply than health: +15% per level.</summary>
    public const int SpeedPercentPerLevel = 15;

    /// <summary>The first reset levels add health; further levels add charges.</summary>
    public const int ResetHealthLevels = 3;
    public const int ResetHealthPerLevel = 1;

    public DroneStats(int maxHealth, float speedMultiplier, int maxPounds, int resetHealthBonus,
        int maxResetCharges)
    {
        MaxHealth = maxHealth;
        SpeedMultiplier = speedMultiplier;
        MaxPounds = maxPounds;
        ResetHealthBonus = resetHealthBonus;
        MaxResetCharges = maxResetCharges;
    }

    public int MaxHealth { get; }
    public float SpeedMultiplier { get; }
    public int MaxPounds { get; }
    public int ResetHealthBonus { get; }
    public int MaxResetCharges { get; }

    /// <summary>The stats for a base max health and the drone's upgrades.</summary>
    public static DroneStats Compute(int baseMaxHealth, DroneUpgrades upgrades)
    {
        // A null upgrades object yields the stock stats: every level reads as 0.
        var healthLevel = upgrades?.GetLevel(UpgradeCatalog.Health) ?? 0;
        var speedLevel = upgrades?.GetLevel(UpgradeCatalog.Speed) ?? 0;
        var weightLevel = upgrades?.GetLevel(UpgradeCatalog.Weight) ?? 0;
        var resetLevel = upgrades?.GetLevel(UpgradeCatalog.Reset) ?? 0;

        return new DroneStats(
            MaxHealthAt(baseMaxHealth, healthLevel),
            SpeedMultiplierAt(speedLevel),
            MaxPoundsAt(weightLevel),
            ResetHealthBonusAt(resetLevel),
            MaxResetChargesAt(resetLevel));
    }

    /// <summary>Max health at a level: base + base * 10% * level, rounded up so a level always shows.</summary>
    public static int MaxHealthAt(int baseMaxHealth, int level)
    {
        // The base is raised to at least 1 before scaling. Base 100 at level 2 gives 120; base 1
        // at level 1 adds (10+99)/100 = 1, giving 2.
        return Scale(Math.Max(1, baseMaxHealth), level);
    }

    /// <summary>Speed multiplier at a level: 1 + 15% per level.</summary>
    public static float SpeedMultiplierAt(int level)
    {
        // Negative levels count as 0; level 5 gives 1 + 75/100 = 1.75.
        return 1f + Math.Max(0, level) * SpeedPercentPerLevel / 100f;
    }

    /// <summary>Carry weight cap at a level: 50 lb + 5 lb per level.</summary>
    public static int MaxPoundsAt(int level)
    {
        // Level 1 adds (500+99)/100 = 5, giving 55; level 5 adds 25, giving 75.
        return Scale(50, level);
    }

    /// <summary>Health kept on a reset at a level: +1 HP for each of the first 3 reset levels.</summary>
    public static int ResetHealthBonusAt(int level)
    {
        // The level is clamped to 0..3 first, so level 5 still gives +3.
        var bonusLevel = Math.Min(Math.Max(0, level), ResetHealthLevels);
        return bonusLevel * ResetHealthPerLevel;
    }

    /// <summary>Reset charges at a level: 3 base, plus one per level past the health ones, capped at 5.</summary>
    public static int MaxResetChargesAt(int level)
    {
        // Level 3 or below gives 3 charges, level 4 gives 4 and level 5 gives 5; higher levels
        // stay at 5.
        var chargeLevels = Math.Max(0, level - ResetHealthLevels);
        return Math.Min(3 + chargeLevels, 5);
    }

    private static int Scale(int value, int level)
    {
        // The long keeps value × 10 × level from overflowing, and the +99 makes the division round
        // up. Value 7 at level 1 adds (70+99)/100 = 1 instead of 0.
        var add = ((long)value * PercentPerLevel * Math.Max(0, level) + 99L) / 100L;
        var result = value + add;
        // A result beyond int range is held at int.MaxValue.
        return result > int.MaxValue ? int.MaxValue : (int)result;
    }
}
