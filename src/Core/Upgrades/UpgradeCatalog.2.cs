using System;
using System.Collections.Generic;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// One upgrade a drone can have. <see cref="Index"/> fixes its four bits in the packed level
    /// value the host sends, and never changes once drones have been saved.
    /// </summary>
    public sealed class UpgradeDefinition
    {
        /// <summary>
        /// Internal, so upgrades are only defined inside this assembly.
        /// </summary>
        internal UpgradeDefinition(string id, int index, int maxLevel, string help)
        {
            Id = id;
            Index = index;
            MaxLevel = maxLevel;
            Help = help;
        }

        public string Id { get; }
        public int Index { get; }
        public int MaxLevel { get; }
        public string Help { get; }

        public override string ToString() => Id;
    }

    /// <summary>
    /// What a drone can be upgraded with. Each upgrade has its own ceiling: four bits per upgrade
    /// in the value the host sends to clients gives a ceiling of 15.
    /// </summary>
    public static class UpgradeCatalog
    {
        /// <summary>
        /// Highest value four bits hold.
        /// </summary>
        public const int MaxPackedLevel = 15;

        /// <summary>
        /// How many upgrades fit in the 32 bits a packed drone sends to a client, four bits each.
        /// </summary>
        public const int MaxPackedUpgrades = 8;

        /// <summary>
        /// Max level for each upgrade - so they can only be bought up to this point.
        /// </summary>
        public const int DefaultMaxLevel = 5;

        /// <summary>
        /// Index 0 puts this upgrade in bits 0-3 of the packed value. A different index would
        /// change what packed values mean.
        /// </summary>
        public static readonly UpgradeDefinition Health = new UpgradeDefinition(
            id: "health",
            index: 0,
            maxLevel: DefaultMaxLevel,
            help: "+10% max health per level");

        public static readonly UpgradeDefinition Speed = new UpgradeDefinition(
            id: "speed",
            index: 1,
            maxLevel: DefaultMaxLevel,
            help: "+15% speed per level");

        public static readonly UpgradeDefinition Weight = new UpgradeDefinition(
            id: "weight",
            index: 2,
            maxLevel: DefaultMaxLevel,
            help: "+10% carry weight per level");

        public static readonly UpgradeDefinition Reset = new UpgradeDefinition(
            id: "reset",
            index: 3,
            maxLevel: DefaultMaxLevel,
            help: "more health after a reset, then extra charges");

        /// <summary>
        /// This order sets the shop list order, the save record order and the indexes FindByName
        /// maps back into.
        /// </summary>
        public static IReadOnlyList<UpgradeDefinition> All { get; } = new[]
        {
            Health,
            Speed,
            Weight,
            Reset
        };

        public static UpgradeDefinition FindById(string id)
        {
            foreach (var definition in All)
            {
                // Case is ignored, so a saved "Health" still finds this upgrade.
                if (string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds an upgrade by what the player typed, matched against the upgrade ids.
        /// </summary>
        public static UpgradeDefinition FindByName(string typed)
        {
            // Built in All order so the index NameMatch returns points at the same upgrade in All.
            var ids = new List<string>(All.Count);
            foreach (var definition in All)
            {
                ids.Add(definition.Id);
            }

            var index = NameMatch.Find(ids, typed);
            // A negative index counts as no match.
            return index < 0 ? null : All[index];
        }
    }
}
