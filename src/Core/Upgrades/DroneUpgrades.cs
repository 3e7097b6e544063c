/*
 * Stores a drone's upgrade levels in a string-keyed dictionary with ordinal comparison, clamping
 * each level against its definition's MaxLevel on both read and write. Built-in levels reach saves
 * through ToRecords and FromRecords, and the network through Pack and UnpackLevel, at 4 bits per
 * catalog index. Ids not in the catalog stay in the dictionary, so they survive a load and save,
 * but they are left out of Pack and IsEmpty.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// A drone's purchased upgrade levels. Unitless data: it serializes to records
/// for the save, packs into sync state, and reads by definition directly.
/// </summary>
public sealed class DroneUpgrades
{
    /// <summary>A definition's level, 0..its max.</summary>
    public int GetLevel(UpgradeDefinition definition)
    {
        // A missing id reads as 0; a stored value is clamped again on every read.
        return levels.TryGetValue(definition.Id, out var value)
            ? Clamp(value, 0, definition.MaxLevel)
            : 0;
    }

    /// <summary>Sets a level, returning whether it changed.</summary>
    public bool SetLevel(UpgradeDefinition definition, int level)
    {
        var clamped = Clamp(level, 0, definition.MaxLevel);
        // Compares against the clamped current level, so setting 9 on a level already at max 5
        // returns false and writes nothing.
        if (GetLevel(definition) == clamped)
        {
            return false;
        }

        levels[definition.Id] = clamped;
        return true;
    }

    public bool IsEmpty
    {
        get
        {
            // Only catalog definitions are checked; levels stored for unknown ids do not make the
            // set non-empty.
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

    /// <summary>The levels as save records (nonzero only), built-in definitions first by index.</summary>
    public List<Save.UpgradeLevelRecord> ToRecords()
    {
        var records = new List<Save.UpgradeLevelRecord>();
        foreach (var definition in UpgradeCatalog.All)
        {
            var level = GetLevel(definition);
            if (level > 0)
            {
                records.Add(new Save.UpgradeLevelRecord { Id = definition.Id, Level = level });
            }
        }

        // Levels for upgrades this build doesn't know round-trip untouched.
        foreach (var pair in levels)
        {
            if (UpgradeCatalog.FindById(pair.Key) == null && pair.Value > 0)
            {
                records.Add(new Save.UpgradeLevelRecord { Id = pair.Key, Level = pair.Value });
            }
        }

        return records;
    }

    /// <summary>Rebuilds from save records. Unknown ids are kept in case a later build uses them.</summary>
    public static DroneUpgrades FromRecords(IEnumerable<Save.UpgradeLevelRecord> records)
    {
        var result = new DroneUpgrades();
        if (records == null)
        {
            return result;
        }

        foreach (var record in records)
        {
            // Null records, empty ids and non-positive levels are skipped.
            if (record == null || string.IsNullOrEmpty(record.Id) || record.Level <= 0)
            {
                continue;
            }

            var definition = UpgradeCatalog.FindById(record.Id);
            if (definition != null)
            {
                // Known ids go through SetLevel, so they are clamped to MaxLevel and stored under
                // the canonical id; for a repeated id, the later record wins.
                result.SetLevel(definition, record.Level);
            }
            else
            {
                // Unknown ids are kept as-is, capped only at 15.
                result.levels[record.Id] = Math.Min(record.Level, UpgradeCatalog.MaxPackedLevel);
            }
        }

        return result;
    }

    /// <summary>
    /// The packed wire form: 4 bits per built-in index.
    /// </summary>
    public uint Pack()
    {
        uint packed = 0;
        foreach (var definition in UpgradeCatalog.All)
        {
            // Each level shifts into its index's nibble. With health at 2 and speed at 5 the
            // result is 0x52: 2 in bits 0–3 and 5 in bits 4–7.
            packed |= (uint)GetLevel(definition) << (definition.Index * 4);
        }

        return packed;
    }

    /// <summary>One upgrade's level out of a packed value.</summary>
    public static int UnpackLevel(uint packed, UpgradeDefinition definition)
    {
        var mask = (1u << 4) - 1u;
        // The mask 0xF isolates one nibble; unpacking speed from 0x52 gives 5, which is then
        // clamped to the definition's max.
        return Clamp((int)((packed >> (definition.Index * 4)) & mask),
            0, definition.MaxLevel);
    }

    private static int Clamp(int value, int min, int max)
    {
        return value < min ? min : value > max ? max : value;
    }

    private readonly Dictionary<string, int> levels = new Dictionary<string, int>(StringComparer.Ordinal);
}
