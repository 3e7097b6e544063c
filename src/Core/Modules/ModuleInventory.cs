/*
 * Keeps a count per module for the ship's stock, keyed by module id without regard to case, and
 * converts it to and from save records. Add and TryTake change a count by one, stay within 0 to
 * MaxPerModule, and return false instead of going past either end.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Save;

namespace LCDrone.Core.Modules
{
    // How many of each module the ship stocks. Pure counters.
    public sealed class ModuleInventory
    {
        public const int MaxPerModule = 99;

        private readonly Dictionary<string, int> counts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ids that are absent read as 0. definition and its Id must be non-null, since the
        /// dictionary lookup rejects a null key.
        /// </summary>
        public int CountOf(ModuleDefinition definition)
        {
            int count;
            return counts.TryGetValue(definition.Id, out count) ? count : 0;
        }

        public bool Add(ModuleDefinition definition)
        {
            int current = CountOf(definition);
            // At 99 nothing changes and false is returned.
            if (current >= MaxPerModule)
            {
                return false;
            }
            counts[definition.Id] = current + 1;
            return true;
        }

        public bool TryTake(ModuleDefinition definition)
        {
            int current = CountOf(definition);
            if (current <= 0)
            {
                return false;
            }
            counts[definition.Id] = current - 1;
            return true;
        }

        public void Clear()
        {
            counts.Clear();
        }

        public List<ModuleStockRecord> ToRecords()
        {
            // Known modules come first, in catalog order, then ids the catalog lacks, so a stock
            // loaded from a save keeps them when it is written back.
            var records = new List<ModuleStockRecord>();
            foreach (ModuleDefinition definition in ModuleCatalog.All)
            {
                int count = CountOf(definition);
                if (count > 0)
                {
                    records.Add(new ModuleStockRecord { Id = definition.Id, Count = count });
                }
            }
            foreach (KeyValuePair<string, int> entry in counts)
            {
                // A module this build doesn't know. Keep it anyway.
                if (ModuleCatalog.FindById(entry.Key) == null && entry.Value > 0)
                {
                    records.Add(new ModuleStockRecord { Id = entry.Key, Count = entry.Value });
                }
            }
            return records;
        }

        public static ModuleInventory FromRecords(IEnumerable<ModuleStockRecord> records)
        {
            var inventory = new ModuleInventory();
            if (records == null)
            {
                return inventory;
            }
            foreach (ModuleStockRecord record in records)
            {
                // Null records, blank ids, counts of zero or less, and repeats of an id already
                // read (in any case) are skipped, so the first record for a module wins.
                if (record == null
                    || string.IsNullOrWhiteSpace(record.Id)
                    || record.Count <= 0
                    || inventory.counts.ContainsKey(record.Id))
                {
                    continue;
                }
                // Written down with another case. Same module.
                string id = ModuleCatalog.FindById(record.Id) != null
                    ? ModuleCatalog.FindById(record.Id).Id
                    : record.Id;
                // Counts that are too large are clamped: a saved 150 loads as 99.
                inventory.counts[id] = Math.Min(record.Count, MaxPerModule);
            }
            return inventory;
        }
    }
}
