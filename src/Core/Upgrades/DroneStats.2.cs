using System;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// The shape of a drone after its upgrades are applied.
    /// </summary>
    public readonly struct DroneStats
    {
        /// <summary>
        /// Percent more health and carry weight per level.
        /// </summary>
        public const int PercentPerLevel = 10;
        /// <summary>
        /// Speed has its own step: 15 percent per level, not PercentPerLevel.
        /// </summary>
        public const int SpeedPercentPerLevel = 15;

        /// <summary>
        /// Reset's first levels, which give health back after a reset instead of charges.
        /// </summary>
        public const int ResetHealthLevels = 3;

        /// <summary>
        /// Each one of those gives this much more health after a reset.
        /// </summary>
        public const int ResetHealthPerLevel = 1;

        public DroneStats(int maxHealth, float speedMultiplier, int maxPounds, int resetHealthBonus, int maxResetCharges)
        {
            MaxHealth = maxHealth;
            SpeedMultiplier = speedMultiplier;
            MaxPounds = maxPounds;
            ResetHealthBonus = resetHealthBonus;
            MaxResetCharges = maxResetCharges;
        }

        /// <summary>
        /// Starting health with the health bonus applied.
        /// </summary>
        public int MaxHealth { get; }

        /// <summary>
        /// How much faster the drone moves (15% more per speed level; 1.0 with none).
        /// </summary>
        public float SpeedMultiplier { get; }
        public int MaxPounds { get; }

        /// <summary>
        /// Extra health the drone comes back with after a reset.
        /// </summary>
        public int ResetHealthBonus { get; }

        /// <summary>
        /// How many resets the drone has in it.
        /// </summary>
        public int MaxResetCharges { get; }

        /// <summary>
        /// The stats for the given upgrade levels. Null upgrades means none.
        /// </summary>
        public static DroneStats Compute(int baseMaxHealth, DroneUpgrades upgrades)
        {
            // A null upgrades object counts as level 0 for each stat.
            var health = upgrades?.GetLevel(UpgradeCatalog.Health) ?? 0;
            var speed = upgrades?.GetLevel(UpgradeCatalog.Speed) ?? 0;
            var weight = upgrades?.GetLevel(UpgradeCatalog.Weight) ?? 0;
            var reset = upgrades?.GetLevel(UpgradeCatalog.Reset) ?? 0;
            return new DroneStats(
                MaxHealthAt(baseMaxHealth, health),
                SpeedMultiplierAt(speed),
                MaxPoundsAt(weight),
                ResetHealthBonusAt(reset),
                MaxResetChargesAt(reset));
        }

        /// <summary>
        /// Base health under 1 is raised to 1, so max health is always at least 1.
        /// </summary>
        public static int MaxHealthAt(int baseMaxHealth, int level) => Scale(Math.Max(1, baseMaxHealth), level);

        /// <summary>
        /// A negative level counts as 0. Level 5 gives 1 + 75/100 = 1.75.
        /// </summary>
        public static float SpeedMultiplierAt(int level) => 1f + (Math.Max(0, level) * SpeedPercentPerLevel / 100f);

        /// <summary>
        /// Carry weight starts from 50 lb. Level 3 gives 50 + 15 = 65.
        /// </summary>
        public static int MaxPoundsAt(int level) => Scale(50, level);

        /// <summary>
        /// Health a drone gets back after a reset, up to <see cref="ResetHealthLevels"/> in
        /// (<see cref="ResetHealthPerLevel"/> each).
        /// </summary>
        public static int ResetHealthBonusAt(int level)
        {
            // Level 5 still gives only 3, because levels past ResetHealthLevels add charges
            // instead.
            var levels = Math.Min(Math.Max(0, level), ResetHealthLevels);
            return levels * ResetHealthPerLevel;
        }

        /// <summary>
        /// 3 resets in it to start, one more with each of the last two levels, 5 at most.
        /// </summary>
        public static int MaxResetChargesAt(int level)
        {
            // Levels 0 to 3 give 3 charges, level 4 gives 4 and level 5 gives 5. Anything higher
            // stays at 5.
            var extra = Math.Max(0, level - ResetHealthLevels);
            return Math.Min(3 + extra, 5);
        }

        private static int Scale(int value, int level)
        {
            // The bonus rounds up and is worked out in long so a large base can't overflow. Base
            // 12 at level 1 gives (120 + 99) / 100 = 2, so 14.
            var bonus = ((long)value * PercentPerLevel * Math.Max(0, level) + 99) / 100;
            var scaled = (long)value + bonus;
            // Past int.MaxValue the result is held at int.MaxValue.
            return scaled > int.MaxValue ? int.MaxValue : (int)scaled;
        }
    }
}
