/*
 * Holds the save state of a drone fleet: one record per drone plus a shared module stock and a
 * turret ammo stock. TryLoad migrates and validates a snapshot, then builds the state from deep
 * copies; Snapshot produces deep copies back out, so the state never shares lists with its
 * callers. Between the two, the TryUpdate methods change one value at a time and return true only
 * when something actually changed. Drone ids are parsed as GUIDs and stored in the "N" format, so
 * any accepted spelling of an id finds the same record. Lost records stay in the list but can no
 * longer be updated.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Save
{
    /// <summary>
    /// The logical drone-fleet save state.  Snapshot payload only; identity is always
    /// the save file that contains it.  Platform serialization is kept out of Core.
    /// </summary>
    internal sealed class DroneFleetState
    {
        internal const int CurrentSchema = 6;
        internal const int MaxActive = 4;
        internal const int MaxSavedHealth = 100000;
        internal const int MaxSavedUpgrades = 32;
        internal const int MaxUpgradeIdLength = 32;
        internal const int MaxSavedModuleKinds = 64;
        internal const int MaxModuleIdLength = 32;

        /// <summary>
        /// Owned by this state and never replaced; its entries are mutated in place by the update
        /// methods.
        /// </summary>
        private readonly List<DroneSaveRecord> records;
        /// <summary>
        /// Replaced as a whole by TryUpdateStock, never edited element by element.
        /// </summary>
        private List<ModuleStockRecord> stock;
        private int ammoStock;

        /// <summary>
        /// Takes the lists as given without copying, so every caller passes lists that nothing else
        /// holds.
        /// </summary>
        private DroneFleetState(List<DroneSaveRecord> records, List<ModuleStockRecord> stock, int ammoStock = 0)
        {
            this.records = records;
            this.stock = stock;
            this.ammoStock = ammoStock;
        }

        /// <summary>
        /// Counts records that are not lost, by a full scan on each call; for example, 5 records
        /// with 1 lost gives 4.
        /// </summary>
        internal int ActiveCount
        {
            get
            {
                int count = 0;
                foreach (var record in records)
                {
                    if (!record.Lost)
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Derived from ActiveCount, so it needs no separate bookkeeping.
        /// </summary>
        internal int LostCount
        {
            get { return records.Count - ActiveCount; }
        }

        internal static DroneFleetState CreateEmpty()
        {
            return new DroneFleetState(new List<DroneSaveRecord>(), new List<ModuleStockRecord>(), 0);
        }

        /// <summary>Strictly validates a schema-6 payload.  Older payloads are migrated first.</summary>
        internal static bool TryLoad(DroneFleetSnapshot snapshot, out DroneFleetState state, out string error, int legacyMaxHealth = 5)
        {
            state = null;
            // Migration runs first and may replace the snapshot; a failure returns false with the
            // error set there.
            if (!DroneFleetMigrations.TryMigrate(snapshot, legacyMaxHealth, out snapshot, out error))
                return false;
            if (snapshot.SchemaVersion != CurrentSchema || snapshot.Drones == null)
            {
                error = "Unsupported or missing drone fleet schema.";
                return false;
            }
            // Stock and ammo stock are checked before any drone, so a bad stock rejects the whole
            // payload.
            if (!ValidStock(snapshot.Modules))
            {
                error = "Drone fleet contains an invalid module stock.";
                return false;
            }
            if (!ValidAmmoStock(snapshot.TurretAmmo))
            {
                error = "Drone fleet contains an invalid turret ammo stock.";
                return false;
            }

            var loaded = new List<DroneSaveRecord>(snapshot.Drones.Count);
            // Duplicates are detected by parsed GUID, not by text, so the braced and hyphenated
            // spellings of one id count as the same drone.
            var ids = new HashSet<Guid>();
            int active = 0;
            foreach (var record in snapshot.Drones)
            {
                string id;
                Guid guid;
                // Any single bad field rejects the whole load; no partial state is ever returned.
                if (record == null || !TryNormalizeId(record.Id, out id, out guid) || !ids.Add(guid) ||
                    !ValidHealth(record.Health) || !ValidCharges(record.ResetCharges) ||
                    !ValidUpgrades(record.Upgrades) || !ValidModules(record.Modules) || !ValidLoadedAmmo(record.TurretAmmo))
                {
                    error = "Drone fleet contains an invalid or duplicate record.";
                    return false;
                }
                // Only non-lost records use a slot: with MaxActive at 4, the fifth active record
                // fails the load, while lost records may be any number.
                if (!record.Lost && ++active > MaxActive)
                {
                    error = "Drone fleet contains more active drones than ship slots.";
                    return false;
                }

                // A record with zero hull is disabled even if an old/edited save omitted the flag.
                loaded.Add(new DroneSaveRecord
                {
                    Id = id,
                    Health = record.Health,
                    Lost = record.Lost,
                    ResetCharges = record.ResetCharges,
                    Disabled = record.Disabled || record.Health == 0,
                    Upgrades = CopyUpgrades(record.Upgrades),
                    Modules = CopyModules(record.Modules),
                    TurretAmmo = record.TurretAmmo,
                    Docked = record.Docked && !record.Lost
                });
            }

            // The stock and records are copied, so later edits to the snapshot cannot reach this
            // state.
            state = new DroneFleetState(loaded, CopyStock(snapshot.Modules), snapshot.TurretAmmo);
            error = "";
            return true;
        }

        /// <summary>
        /// Returns copies of the non-lost records only; changing them does not change this state.
        /// </summary>
        internal IReadOnlyList<DroneSaveRecord> GetRestorable()
        {
            var result = new List<DroneSaveRecord>();
            foreach (var record in records)
            {
                if (!record.Lost)
                    result.Add(Copy(record));
            }

            return result;
        }

        /// <summary>
        /// Fails on any invalid field, when MaxActive drones are already active, or when the id is
        /// already present, including as a lost record.
        /// </summary>
        internal bool TryAddOwned(string id, int health, int resetCharges, bool disabled, List<UpgradeLevelRecord> upgrades = null, List<InstalledModuleRecord> modules = null)
        {
            string normalized;
            Guid guid;
            // Find is given the normalized id, so duplicates are caught across different spellings
            // of one GUID.
            if (!TryNormalizeId(id, out normalized, out guid) || !ValidHealth(health) || !ValidCharges(resetCharges) ||
                !ValidUpgrades(upgrades) || !ValidModules(modules) || ActiveCount >= MaxActive || Find(normalized) != null)
            {
                return false;
            }

            // The new record is never lost; zero health still forces it disabled, as in TryLoad.
            records.Add(new DroneSaveRecord
            {
                Id = normalized,
                Health = health,
                ResetCharges = resetCharges,
                Disabled = disabled || health == 0,
                Upgrades = CopyUpgrades(upgrades),
                Modules = CopyModules(modules)
            });
            return true;
        }

        internal bool TryUpdateModules(string id, List<InstalledModuleRecord> modules)
        {
            DroneSaveRecord record = Find(id);
            // Returns false when the new list equals the current one in order, so true means a
            // real change.
            if (record == null || record.Lost || !ValidModules(modules) || SameModules(record.Modules, modules))
                return false;
            record.Modules = CopyModules(modules);
            return true;
        }

        internal List<ModuleStockRecord> GetStock()
        {
            return CopyStock(stock);
        }

        internal bool TryUpdateStock(List<ModuleStockRecord> modules)
        {
            // A null list compares equal to an empty stock, so replacing an empty stock with null
            // reports no change.
            if (!ValidStock(modules) || SameStock(stock, modules)) return false;
            stock = CopyStock(modules);
            return true;
        }

        internal bool TryUpdateTurretAmmo(string id, int ammo)
        {
            DroneSaveRecord record = Find(id);
            // Loaded ammo must stay between 0 and 5.
            if (record == null || record.Lost || !ValidLoadedAmmo(ammo) || record.TurretAmmo == ammo) return false;
            record.TurretAmmo = ammo;
            return true;
        }

        internal bool TryUpdateDocked(string id, bool docked)
        {
            DroneSaveRecord record = Find(id);
            if (record == null || record.Lost || record.Docked == docked) return false;
            record.Docked = docked;
            return true;
        }

        internal int AmmoStock
        {
            get { return ammoStock; }
        }

        /// <summary>
        /// The ammo stock must stay between 0 and 1000; setting the same value reports no change.
        /// </summary>
        internal bool TryUpdateAmmoStock(int bursts)
        {
            if (!ValidAmmoStock(bursts) || ammoStock == bursts)
                return false;
            ammoStock = bursts;
            return true;
        }

        internal bool TryUpdateUpgrades(string id, List<UpgradeLevelRecord> upgrades)
        {
            DroneSaveRecord record = Find(id);
            if (record == null || record.Lost || !ValidUpgrades(upgrades) || SameUpgrades(record.Upgrades, upgrades))
                return false;

            record.Upgrades = CopyUpgrades(upgrades);
            return true;
        }

        internal bool TryUpdateHull(string id, int health, int resetCharges, bool disabled)
        {
            DroneSaveRecord record = Find(id);
            // Zero health forces disabled before the comparison, so passing disabled false with
            // health 0 matches a stored disabled record and reports no change.
            disabled = disabled || health == 0;
            if (record == null || record.Lost || !ValidHealth(health) || !ValidCharges(resetCharges) ||
                ((record.Health == health && record.ResetCharges == resetCharges && record.Disabled == disabled)))
            {
                return false;
            }

            record.Health = health;
            record.ResetCharges = resetCharges;
            record.Disabled = disabled;
            return true;
        }

        /// <summary>
        /// Always writes when the record exists and is active, even if the values are unchanged;
        /// undocking and marking lost happen together, and afterwards every update method rejects
        /// this record.
        /// </summary>
        internal bool TryMarkLost(string id, int health, int resetCharges, bool disabled)
        {
            DroneSaveRecord record = Find(id);
            if (record == null || record.Lost || !ValidHealth(health) || !ValidCharges(resetCharges))
                return false;

            record.Health = health;
            record.ResetCharges = resetCharges;
            record.Disabled = disabled || health == 0;
            record.Docked = false;
            record.Lost = true;
            return true;
        }

        /// <summary>
        /// Removes a record whether or not it is lost, freeing its id for TryAddOwned.
        /// </summary>
        internal bool RemoveOwned(string id)
        {
            DroneSaveRecord record = Find(id);
            return record != null && records.Remove(record);
        }

        internal void Clear()
        {
            records.Clear();
            stock.Clear();
            ammoStock = 0;
        }

        /// <summary>
        /// Always stamps CurrentSchema and deep-copies records and stock, so the snapshot can be
        /// serialized or edited freely.
        /// </summary>
        internal DroneFleetSnapshot Snapshot()
        {
            var copies = new List<DroneSaveRecord>(records.Count);
            foreach (var record in records)
                copies.Add(Copy(record));

            return new DroneFleetSnapshot { SchemaVersion = CurrentSchema, Drones = copies, Modules = CopyStock(stock), TurretAmmo = ammoStock };
        }

        /// <summary>
        /// Normalizes first, so "N", hyphenated and braced spellings all match the stored "N" form
        /// with an ordinal compare; an id that does not parse finds nothing.
        /// </summary>
        private DroneSaveRecord Find(string id)
        {
            string normalized;
            Guid guid;
            if (!TryNormalizeId(id, out normalized, out guid))
                return null;

            foreach (var record in records)
            {
                if (string.Equals(record.Id, normalized, StringComparison.Ordinal))
                    return record;
            }

            return null;
        }

        /// <summary>
        /// Keeps null upgrade or module lists as null, while CopyUpgrades and CopyModules would
        /// turn null into an empty list.
        /// </summary>
        internal static DroneSaveRecord Copy(DroneSaveRecord record)
        {
            return new DroneSaveRecord
            {
                Id = record.Id,
                Health = record.Health,
                Lost = record.Lost,
                ResetCharges = record.ResetCharges,
                Disabled = record.Disabled,
                Upgrades = record.Upgrades == null ? null : CopyUpgrades(record.Upgrades),
                Modules = record.Modules == null ? null : CopyModules(record.Modules),
                TurretAmmo = record.TurretAmmo,
                Docked = record.Docked
            };
        }

        /// <summary>
        /// Copies each entry into a new object and keeps null entries as null; a null list becomes
        /// an empty list.
        /// </summary>
        private static List<InstalledModuleRecord> CopyModules(List<InstalledModuleRecord> modules)
        {
            var result = new List<InstalledModuleRecord>(modules == null ? 0 : modules.Count);
            if (modules != null)
                foreach (var m in modules)
                    result.Add(m == null ? null : new InstalledModuleRecord { Id = m.Id, Slot = m.Slot });
            return result;
        }

        internal static List<ModuleStockRecord> CopyStock(List<ModuleStockRecord> modules)
        {
            var result = new List<ModuleStockRecord>(modules == null ? 0 : modules.Count);
            if (modules != null)
                foreach (var m in modules)
                    result.Add(m == null ? null : new ModuleStockRecord { Id = m.Id, Count = m.Count });
            return result;
        }

        /// <summary>
        /// Compares entries pairwise by position, so the same modules in a different order count as
        /// a change; null and empty lists are equal.
        /// </summary>
        private static bool SameModules(List<InstalledModuleRecord> a, List<InstalledModuleRecord> b)
        {
            int aCount = a == null ? 0 : a.Count, bCount = b == null ? 0 : b.Count;
            if (aCount != bCount) return false;
            for (int i = 0; i < aCount; i++)
                if (a[i].Id != b[i].Id || a[i].Slot != b[i].Slot) return false;
            return true;
        }

        private static bool SameStock(List<ModuleStockRecord> a, List<ModuleStockRecord> b)
        {
            int aCount = a == null ? 0 : a.Count, bCount = b == null ? 0 : b.Count;
            if (aCount != bCount) return false;
            for (int i = 0; i < aCount; i++)
                if (a[i].Id != b[i].Id || a[i].Count != b[i].Count) return false;
            return true;
        }

        /// <summary>
        /// A null list is allowed; otherwise at most 7 entries, ids unique ignoring case, no slot
        /// used twice, and at most 4 entries in slots ModuleSlots counts toward its limit.
        /// </summary>
        private static bool ValidModules(List<InstalledModuleRecord> modules)
        {
            if (modules == null) return true;
            if (modules.Count > 7) return false;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var slots = new HashSet<int>();
            int residual = 0;
            foreach (var m in modules)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.Id) || m.Id.Length > MaxModuleIdLength || !ModuleSlots.IsValid(m.Slot) || !ids.Add(m.Id) || !slots.Add(m.Slot))
                    return false;
                if (ModuleSlots.CountsTowardsLimit(m.Slot) && ++residual > 4) return false;
            }
            return true;
        }

        /// <summary>
        /// A null stock is allowed; otherwise at most MaxSavedModuleKinds entries, each with a
        /// non-blank id, a count from 0 to 99, and an id not repeated ignoring case.
        /// </summary>
        private static bool ValidStock(List<ModuleStockRecord> modules)
        {
            if (modules == null) return true;
            if (modules.Count > MaxSavedModuleKinds) return false;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var module in modules)
            {
                if (module == null || string.IsNullOrWhiteSpace(module.Id) || module.Id.Length > MaxModuleIdLength ||
                    module.Count < 0 || module.Count > 99 || !ids.Add(module.Id))
                    return false;
            }
            return true;
        }

        private static List<UpgradeLevelRecord> CopyUpgrades(List<UpgradeLevelRecord> upgrades)
        {
            var result = new List<UpgradeLevelRecord>(upgrades == null ? 0 : upgrades.Count);
            if (upgrades != null)
            {
                foreach (var upgrade in upgrades)
                    result.Add(upgrade == null ? null : new UpgradeLevelRecord { Id = upgrade.Id, Level = upgrade.Level });
            }

            return result;
        }

        /// <summary>
        /// Order-sensitive like SameModules: the same levels listed in another order count as
        /// different.
        /// </summary>
        private static bool SameUpgrades(List<UpgradeLevelRecord> a, List<UpgradeLevelRecord> b)
        {
            int aCount = a == null ? 0 : a.Count, bCount = b == null ? 0 : b.Count;
            if (aCount != bCount) return false;
            for (int i = 0; i < aCount; i++)
            {
                if (a[i].Id != b[i].Id || a[i].Level != b[i].Level) return false;
            }

            return true;
        }

        private static bool ValidLoadedAmmo(int ammo)
        {
            return ammo >= 0 && ammo <= 5;
        }

        private static bool ValidAmmoStock(int bursts)
        {
            return bursts >= 0 && bursts <= 1000;
        }

        private static bool ValidHealth(int health)
        {
            return health >= 0 && health <= MaxSavedHealth;
        }

        private static bool ValidCharges(int charges)
        {
            return charges >= 0 && charges <= 5;
        }

        /// <summary>
        /// A null list is allowed; otherwise at most MaxSavedUpgrades entries, each with a
        /// non-blank id up to MaxUpgradeIdLength characters, a level from 0 to 15, and a unique id
        /// ignoring case.
        /// </summary>
        private static bool ValidUpgrades(List<UpgradeLevelRecord> upgrades)
        {
            if (upgrades == null) return true;
            if (upgrades.Count > MaxSavedUpgrades) return false;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var upgrade in upgrades)
            {
                if (upgrade == null || string.IsNullOrWhiteSpace(upgrade.Id) ||
                    upgrade.Id.Length > MaxUpgradeIdLength || upgrade.Level < 0 || upgrade.Level > 15 ||
                    !ids.Add(upgrade.Id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every stored id goes through here, so records always hold the 32-digit lowercase "N"
        /// form; an unparsable id or Guid.Empty is rejected.
        /// </summary>
        private static bool TryNormalizeId(string id, out string normalized, out Guid guid)
        {
            normalized = "";
            if (!Guid.TryParse(id, out guid) || guid == Guid.Empty)
                return false;
            normalized = guid.ToString("N");
            return true;
        }
    }
}
