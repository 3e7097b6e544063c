using System;
using System.Collections.Generic;
using LCDrone.Core.Save;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// How far one drone's upgrades have gone. They are kept per drone, so no two drones have to
    /// share one. <see cref="Pack"/> and <see cref="UnpackLevel"/> are how the host sends those
    /// levels to a client.
    /// </summary>
    public sealed class DroneUpgrades
    {
        /// <summary>
        /// Keys are compared exactly. Known upgrades are stored under their catalog id, and unknown
        /// ids as they were read.
        /// </summary>
        private readonly Dictionary<string, int> levels = new Dictionary<string, int>(StringComparer.Ordinal);

        public int GetLevel(UpgradeDefinition definition)
        {
            if (!levels.TryGetValue(definition.Id, out var level))
            {
                return 0;
            }

            // A stored level outside 0..MaxLevel is pulled back in on read.
            return Clamp(level, 0, definition.MaxLevel);
        }

        public bool SetLevel(UpgradeDefinition definition, int level)
        {
            var clamped = Clamp(level, 0, definition.MaxLevel);
            // Compared against the clamped current level. Setting 9 on a level already at max 5
            // reports no change.
            if (GetLevel(definition) == clamped)
            {
                // no change
                return false;
            }

            levels[definition.Id] = clamped;
            return true;
        }

        /// <summary>
        /// Only looks at catalog upgrades, so unknown ids kept from a save don't make it non-empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                foreach (var definition in UpgradeCatalog.All)
                {
                    if (GetLevel(definition) > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public List<UpgradeLevelRecord> ToRecords()
        {
            var records = new List<UpgradeLevelRecord>();
            foreach (var definition in UpgradeCatalog.All)
            {
                var level = GetLevel(definition);
                if (level > 0)
                {
                    records.Add(new UpgradeLevelRecord { Id = definition.Id, Level = level });
                }
            }

            // a level read for something this version doesn't know, kept for the ids that come back
            foreach (var pair in levels)
            {
                if (UpgradeCatalog.FindById(pair.Key) == null && pair.Value > 0)
                {
                    records.Add(new UpgradeLevelRecord { Id = pair.Key, Level = pair.Value });
                }
            }

            return records;
        }

        /// <summary>
        /// Rebuilds one drone's upgrades from its save record. Null records means no upgrades.
        /// </summary>
        public static DroneUpgrades FromRecords(IEnumerable<UpgradeLevelRecord> records)
        {
            var upgrades = new DroneUpgrades();
            if (records == null)
            {
                return upgrades;
            }

            foreach (var record in records)
            {
                // Null records, records without an id and levels of 0 or below are dropped.
                if (record == null || string.IsNullOrEmpty(record.Id) || record.Level <= 0)
                {
                    continue;
                }

                var definition = UpgradeCatalog.FindById(record.Id);
                if (definition != null)
                {
                    // SetLevel clamps to the upgrade's ceiling, so a saved health level of 9 comes
                    // back as 5.
                    upgrades.SetLevel(definition, record.Level);
                }
                else
                {
                    // an id this version doesn't know, kept for the ones that do come back
                    upgrades.levels[record.Id] = Math.Min(record.Level, UpgradeCatalog.MaxPackedLevel);
                }
            }

            return upgrades;
        }

        /// <summary>
        /// All of this drone's levels in one 32 bit value, four bits per upgrade.
        /// </summary>
        public uint Pack()
        {
            uint packed = 0;
            foreach (var definition in UpgradeCatalog.All)
            {
                // Index 0 fills bits 0-3 and index 3 fills bits 12-15. Health 2 and speed 5 pack
                // to 0x52. Each level fits in its four bits only while MaxLevel stays at 15 or
                // below.
                packed |= (uint)GetLevel(definition) << (definition.Index * 4);
            }

            return packed;
        }

        /// <summary>
        /// Pulls one upgrade's level back out of a packed value, clamped to what that upgrade
        /// allows.
        /// </summary>
        public static int UnpackLevel(uint packed, UpgradeDefinition definition)
        {
            // The mask keeps just this upgrade's four bits. For 0x52, Speed (index 1) unpacks to
            // 5.
            var rawLevel = (int)(packed >> (definition.Index * 4)) & UpgradeCatalog.MaxPackedLevel;
            return Clamp(rawLevel, 0, definition.MaxLevel);
        }

        private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
    }
}
