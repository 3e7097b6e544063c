/*
 * Keeps the saved drone fleet as a list of drone records, a module stock and a banked turret ammo
 * count, and holds all three within fixed bounds. TryLoad runs the snapshot through migration,
 * checks every field, rewrites ids to one canonical form, applies the disabled, docked and number
 * rules, and then renumbers clashing slot numbers. Each Try* mutator looks up a record by
 * normalized id, refuses lost drones and out-of-range values, and also returns false when the new
 * value equals the stored one, so true always means the state changed. Snapshot, GetRestorable and
 * GetStock return deep copies, so edits to them do not reach the stored records.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Save;

/// <summary>Guid-keyed persistent fleet state, all normalization, quota-based pruning and limits.</summary>
internal sealed class DroneFleetState
{
    /// <summary>
    /// TryLoad accepts a snapshot only if its version equals this after migration, and Snapshot
    /// always writes it.
    /// </summary>
    internal const int CurrentSchema = 8;
    /// <summary>
    /// Bounds three things: the number of non-lost drones, the valid slot numbers 1 to 4, and how
    /// many installed modules may sit in slots that count toward the limit.
    /// </summary>
    internal const int MaxActive = 4;
    internal const int MaxSavedHealth = 100_000;
    internal const int MaxSavedUpgrades = 32;
    internal const int MaxUpgradeIdLength = 32;
    internal const int MaxSavedModuleKinds = 64;
    internal const int MaxModuleIdLength = 32;
    /// <summary>
    /// Also holds lost drones, which keep their LostAtQuota until PruneLost removes them. Ids are
    /// unique and stored in the normalized "N" form.
    /// </summary>
    private readonly List<DroneSaveRecord> records;
    /// <summary>
    /// Not readonly because TryUpdateStock swaps in a new list instead of editing this one.
    /// </summary>
    private List<ModuleStockRecord> stock;
    private int ammoStock;

    private DroneFleetState(List<DroneSaveRecord> records, List<ModuleStockRecord> stock, int ammoStock = 0)
    {
        this.records = records;
        this.stock = stock;
        this.ammoStock = ammoStock;
    }

    /// <summary>
    /// Recounted on every read by scanning all records, lost ones included.
    /// </summary>
    internal int ActiveCount
    {
        get
        {
            int n = 0;
            foreach (DroneSaveRecord drone in records)
                if (!drone.Lost)
                    n++;
            return n;
        }
    }

    internal int LostCount => records.Count - ActiveCount;

    internal static DroneFleetState CreateEmpty() =>
        new DroneFleetState(new List<DroneSaveRecord>(), new List<ModuleStockRecord>());

    /// <summary>Whether saved player numbers had to be renumbered to keep them unique.</summary>
    internal bool NumbersRepaired { get; private set; }

    /// <summary>
    /// The first bad record fails the whole load instead of being skipped. On failure, state stays
    /// null and error holds a message. legacyMaxHealth and completedQuotas are used only by the
    /// migration step.
    /// </summary>
    internal static bool TryLoad(DroneFleetSnapshot snapshot, out DroneFleetState state, out string error, int legacyMaxHealth = 5, int completedQuotas = 0)
    {
        state = null;
        // The migrated snapshot replaces the parameter, so every check below sees the migrated
        // form.
        if (!DroneFleetMigrations.TryMigrate(snapshot, legacyMaxHealth, out snapshot, out error, completedQuotas))
            return false;
        // A null drone list is rejected here, while a null module stock passes ValidStock and
        // loads as an empty list.
        if (snapshot.SchemaVersion != CurrentSchema || snapshot.Drones == null)
        {
            error = "Unsupported or missing drone fleet schema.";
            return false;
        }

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

        var normalized = new List<DroneSaveRecord>(snapshot.Drones.Count);
        // Keyed by Guid rather than by text, so two spellings of the same id, such as with and
        // without hyphens, count as duplicates.
        var seen = new HashSet<Guid>();
        int active = 0;
        // Each record is validated and then rebuilt. Lost drones lose their docked flag and their
        // number. Active drones get LostAtQuota 0. Upgrade and module lists are deep-copied, and a
        // null list becomes an empty one.
        foreach (DroneSaveRecord record in snapshot.Drones)
        {
            if (record == null || !TryNormalizeId(record.Id, out string id, out Guid guid) || !seen.Add(guid)
                || !ValidHealth(record.Health) || !ValidCharges(record.ResetCharges) || !ValidUpgrades(record.Upgrades)
                || !ValidModules(record.Modules) || !ValidLoadedAmmo(record.TurretAmmo) || (record.Lost && record.LostAtQuota < 0))
            {
                error = "Drone fleet contains an invalid or duplicate record.";
                return false;
            }

            // Lost drones do not count here, so the fifth non-lost record fails the load even if
            // lost records come before it.
            if (!record.Lost && ++active > MaxActive)
            {
                error = "Drone fleet contains more active drones than ship slots.";
                return false;
            }

            // A drone at 0 hull is disabled, whatever the save says.
            normalized.Add(new DroneSaveRecord
            {
                Id = id,
                Health = record.Health,
                Lost = record.Lost,
                ResetCharges = record.ResetCharges,
                Disabled = record.Disabled || record.Health == 0,
                Upgrades = CopyUpgrades(record.Upgrades),
                Modules = CopyModules(record.Modules),
                TurretAmmo = record.TurretAmmo,
                Docked = record.Docked && !record.Lost,
                LostAtQuota = record.Lost ? record.LostAtQuota : 0,
                Number = record.Lost ? 0 : record.Number
            });
        }

        // Runs once every record is collected, so it sees all claimed numbers. Lost drones already
        // hold 0 and are skipped.
        bool numbersRepaired = RepairNumbers(normalized);
        // NumbersRepaired tells the caller that the loaded numbers differ from the saved ones.
        state = new DroneFleetState(normalized, CopyStock(snapshot.Modules), snapshot.TurretAmmo) { NumbersRepaired = numbersRepaired };
        error = "";
        return true;
    }

    /// <summary>
    /// Only non-lost drones are returned, each as a copy.
    /// </summary>
    internal IReadOnlyList<DroneSaveRecord> GetRestorable()
    {
        var copies = new List<DroneSaveRecord>();
        foreach (DroneSaveRecord drone in records)
            if (!drone.Lost)
                copies.Add(Copy(drone));
        return copies;
    }

    /// <summary>
    /// Fails on any invalid value, when four drones are already active, or when the id already
    /// exists, even as a lost drone. The default number 0 is never free because ValidNumber rejects
    /// it, so the drone takes the lowest free slot. For example, if active drones hold 1 and 3, it
    /// gets 2. TurretAmmo, Docked and Lost start at their defaults.
    /// </summary>
    internal bool TryAddOwned(string id, int health, int resetCharges, bool disabled, List<UpgradeLevelRecord> upgrades = null, List<InstalledModuleRecord> modules = null, int number = 0)
    {
        if (!TryNormalizeId(id, out string normalizedId, out _) || !ValidHealth(health) || !ValidCharges(resetCharges)
            || !ValidUpgrades(upgrades) || !ValidModules(modules) || ActiveCount >= MaxActive || Find(normalizedId) != null)
            return false;

        records.Add(new DroneSaveRecord
        {
            Id = normalizedId,
            Health = health,
            ResetCharges = resetCharges,
            Disabled = disabled || health == 0,
            Upgrades = CopyUpgrades(upgrades),
            Modules = CopyModules(modules),
            Number = IsNumberFree(number, null) ? number : LowestFreeNumber()
        });
        return true;
    }

    /// <summary>
    /// The record passes itself as the exception, so only another active drone's number blocks the
    /// change. An unchanged number returns false before that check.
    /// </summary>
    internal bool TryUpdateNumber(string id, int number)
    {
        DroneSaveRecord record = Find(id);
        if (record == null || record.Lost || record.Number == number || !IsNumberFree(number, record))
            return false;
        record.Number = number;
        return true;
    }

    /// <summary>
    /// Tries slots 1 to 4 in order and returns 0 when an active drone uses every one of them.
    /// </summary>
    internal int LowestFreeNumber()
    {
        for (int slot = 1; slot <= MaxActive; slot++)
            if (IsNumberFree(slot, null))
                return slot;
        return 0;
    }

    internal static bool ValidNumber(int number) => number >= 1 && number <= MaxActive;

    /// <summary>
    /// Matches the exception by reference, so a record can keep or re-check its own number. Lost
    /// drones never block a number.
    /// </summary>
    private bool IsNumberFree(int number, DroneSaveRecord except)
    {
        if (!ValidNumber(number))
            return false;
        foreach (DroneSaveRecord drone in records)
            if (!ReferenceEquals(drone, except) && !drone.Lost && drone.Number == number)
                return false;
        return true;
    }

    /// <summary>
    /// First pass: the first active drone that claims each valid number keeps it. Later duplicates
    /// and out-of-range numbers are queued. Second pass: each queued drone gets the lowest
    /// unclaimed slot. For example, active drones numbered 2, 2 and 0 end up as 2, 1 and 3.
    /// </summary>
    private static bool RepairNumbers(List<DroneSaveRecord> records)
    {
        // Sized MaxActive + 1 so that numbers index the array directly. Index 0 is never marked.
        var taken = new bool[MaxActive + 1];
        var unnumbered = new List<DroneSaveRecord>();
        bool repaired = false;
        foreach (DroneSaveRecord drone in records)
        {
            if (drone.Lost)
                continue;
            if (ValidNumber(drone.Number) && !taken[drone.Number])
                taken[drone.Number] = true;
            else
                unnumbered.Add(drone);
        }

        int next = 1;
        foreach (DroneSaveRecord drone in unnumbered)
        {
            // next only moves forward, because every slot below it is already taken. After
            // TryLoad's check of at most four active drones, it cannot pass 4.
            while (taken[next])
                next++;
            drone.Number = next;
            taken[next] = true;
            repaired = true;
        }

        return repaired;
    }

    /// <summary>
    /// SameModules compares by position, so the same modules in a different order count as a change
    /// and are stored.
    /// </summary>
    internal bool TryUpdateModules(string id, List<InstalledModuleRecord> modules)
    {
        DroneSaveRecord record = Find(id);
        if (record == null || record.Lost || !ValidModules(modules) || SameModules(record.Modules, modules))
            return false;
        record.Modules = CopyModules(modules);
        return true;
    }

    /// <summary>
    /// Returns a copy, so the caller can edit it freely and then pass it back through
    /// TryUpdateStock.
    /// </summary>
    internal List<ModuleStockRecord> GetStock() => CopyStock(stock);

    internal bool TryUpdateStock(List<ModuleStockRecord> modules)
    {
        if (!ValidStock(modules) || SameStock(stock, modules))
            return false;
        // Stores a copy, so later edits to the argument do not change the stock.
        stock = CopyStock(modules);
        return true;
    }

    /// <summary>
    /// Loaded ammo must be between 0 and 5 bursts.
    /// </summary>
    internal bool TryUpdateTurretAmmo(string id, int ammo)
    {
        DroneSaveRecord record = Find(id);
        if (record == null || record.Lost || !ValidLoadedAmmo(ammo) || record.TurretAmmo == ammo)
            return false;
        record.TurretAmmo = ammo;
        return true;
    }

    /// <summary>Records whether a drone is docked, so a later restore can park it.</summary>
    internal bool TryUpdateDocked(string id, bool docked)
    {
        DroneSaveRecord record = Find(id);
        if (record == null || record.Lost || record.Docked == docked)
            return false;
        record.Docked = docked;
        return true;
    }

    /// <summary>Unused turret bursts banked across cycles.</summary>
    internal int AmmoStock => ammoStock;

    /// <summary>
    /// The banked stock must be between 0 and 1000 bursts.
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

    /// <summary>
    /// A zero health value forces disabled before the comparison. Without that, a report of (0, not
    /// disabled) against a stored (0, disabled) would look like a change and be saved.
    /// </summary>
    internal bool TryUpdateHull(string id, int health, int resetCharges, bool disabled)
    {
        DroneSaveRecord record = Find(id);
        disabled |= health == 0;
        if (record == null || record.Lost || !ValidHealth(health) || !ValidCharges(resetCharges)
            || (record.Health == health && record.ResetCharges == resetCharges && record.Disabled == disabled))
            return false;
        record.Health = health;
        record.ResetCharges = resetCharges;
        record.Disabled = disabled;
        return true;
    }

    /// <summary>
    /// Sets number 0 and clears the docked flag, which frees the slot for IsNumberFree.
    /// completedQuotas is stored as LostAtQuota for PruneLost.
    /// </summary>
    internal bool TryMarkLost(string id, int health, int resetCharges, bool disabled, int completedQuotas)
    {
        DroneSaveRecord record = Find(id);
        if (record == null || record.Lost || !ValidHealth(health) || !ValidCharges(resetCharges) || completedQuotas < 0)
            return false;
        record.Health = health;
        record.ResetCharges = resetCharges;
        record.Disabled = disabled || health == 0;
        record.Docked = false;
        record.Lost = true;
        record.Number = 0;
        record.LostAtQuota = completedQuotas;
        return true;
    }

    /// <summary>
    /// A retention below 1 is raised to 1. A lost drone is removed once at least that many quotas
    /// have passed since its loss. For example, with LostAtQuota 3 and keepQuotas 2, the drone
    /// stays at 4 completed quotas and is removed at 5. The subtraction is done in long so large
    /// values cannot wrap around. Returns the removed ids.
    /// </summary>
    internal IReadOnlyList<string> PruneLost(int completedQuotas, int keepQuotas)
    {
        int retention = Math.Max(1, keepQuotas);
        var removed = new List<string>();
        records.RemoveAll(record =>
        {
            if (!record.Lost || (long)completedQuotas - record.LostAtQuota < retention)
                return false;
            removed.Add(record.Id);
            return true;
        });
        return removed;
    }

    /// <summary>
    /// Removes the record whether it is active or lost. An unknown or unparsable id returns false.
    /// </summary>
    internal bool RemoveOwned(string id) => Find(id) is DroneSaveRecord record && records.Remove(record);

    /// <summary>Drop every drone, the module stock and the banked ammo (a fresh save starts with none).</summary>
    internal void Clear()
    {
        records.Clear();
        stock.Clear();
        ammoStock = 0;
    }

    /// <summary>
    /// Includes lost drones, so their quota count carries through to the next load.
    /// </summary>
    internal DroneFleetSnapshot Snapshot()
    {
        var copy = new List<DroneSaveRecord>(records.Count);
        foreach (DroneSaveRecord drone in records)
            copy.Add(Copy(drone));
        return new DroneFleetSnapshot { SchemaVersion = CurrentSchema, Drones = copy, Modules = CopyStock(stock), TurretAmmo = ammoStock };
    }

    /// <summary>
    /// The id is normalized first, so any Guid spelling finds the record. An unparsable or empty
    /// Guid returns null, and every caller then returns false.
    /// </summary>
    private DroneSaveRecord Find(string id)
    {
        if (!TryNormalizeId(id, out string normalized, out _))
            return null;
        foreach (DroneSaveRecord drone in records)
            if (string.Equals(drone.Id, normalized, StringComparison.Ordinal))
                return drone;
        return null;
    }

    /// <summary>
    /// Keeps null lists as null, unlike CopyUpgrades and CopyModules, which turn null into an empty
    /// list.
    /// </summary>
    internal static DroneSaveRecord Copy(DroneSaveRecord record) =>
        new DroneSaveRecord
        {
            Id = record.Id,
            Health = record.Health,
            Lost = record.Lost,
            ResetCharges = record.ResetCharges,
            Disabled = record.Disabled,
            Upgrades = record.Upgrades == null ? null : CopyUpgrades(record.Upgrades),
            Modules = record.Modules == null ? null : CopyModules(record.Modules),
            TurretAmmo = record.TurretAmmo,
            Docked = record.Docked,
            LostAtQuota = record.LostAtQuota,
            Number = record.Number
        };

    /// <summary>
    /// A null list becomes an empty one. A null entry stays null.
    /// </summary>
    private static List<InstalledModuleRecord> CopyModules(List<InstalledModuleRecord> modules)
    {
        var copies = new List<InstalledModuleRecord>(modules?.Count ?? 0);
        if (modules != null)
            foreach (InstalledModuleRecord module in modules)
                copies.Add(module == null ? null : new InstalledModuleRecord { Id = module.Id, Slot = module.Slot });
        return copies;
    }

    internal static List<ModuleStockRecord> CopyStock(List<ModuleStockRecord> modules)
    {
        var copies = new List<ModuleStockRecord>(modules?.Count ?? 0);
        if (modules != null)
            foreach (ModuleStockRecord module in modules)
                copies.Add(module == null ? null : new ModuleStockRecord { Id = module.Id, Count = module.Count });
        return copies;
    }

    /// <summary>
    /// Null and empty lists compare equal. Ids are compared case-sensitively by position.
    /// </summary>
    private static bool SameModules(List<InstalledModuleRecord> a, List<InstalledModuleRecord> b)
    {
        int count = a?.Count ?? 0, otherCount = b?.Count ?? 0;
        if (count != otherCount)
            return false;
        for (int i = 0; i < count; i++)
            if (a[i].Id != b[i].Id || a[i].Slot != b[i].Slot)
                return false;
        return true;
    }

    private static bool SameStock(List<ModuleStockRecord> a, List<ModuleStockRecord> b)
    {
        int count = a?.Count ?? 0, otherCount = b?.Count ?? 0;
        if (count != otherCount)
            return false;
        for (int i = 0; i < count; i++)
            if (a[i].Id != b[i].Id || a[i].Count != b[i].Count)
                return false;
        return true;
    }

    /// <summary>
    /// Allows at most 7 entries. Ids must be unique ignoring case, and slots must be unique. Only
    /// slots that ModuleSlots counts toward the limit are capped at MaxActive.
    /// </summary>
    private static bool ValidModules(List<InstalledModuleRecord> modules)
    {
        if (modules == null)
            return true;
        if (modules.Count > 7)
            return false;
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSlots = new HashSet<int>();
        int gated = 0;
        foreach (InstalledModuleRecord module in modules)
        {
            if (module == null || string.IsNullOrWhiteSpace(module.Id) || module.Id.Length > MaxModuleIdLength
                || !ModuleSlots.IsValid(module.Slot) || !seenIds.Add(module.Id) || !seenSlots.Add(module.Slot))
                return false;
            if (ModuleSlots.CountsTowardsLimit(module.Slot) && ++gated > MaxActive)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Allows up to 64 distinct ids, each with a count from 0 to 99. Ids must be unique ignoring
    /// case.
    /// </summary>
    private static bool ValidStock(List<ModuleStockRecord> modules)
    {
        if (modules == null)
            return true;
        if (modules.Count > MaxSavedModuleKinds)
            return false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ModuleStockRecord module in modules)
        {
            if (module == null || string.IsNullOrWhiteSpace(module.Id) || module.Id.Length > MaxModuleIdLength
                || module.Count < 0 || module.Count > 99 || !seen.Add(module.Id))
                return false;
        }

        return true;
    }

    private static List<UpgradeLevelRecord> CopyUpgrades(List<UpgradeLevelRecord> upgrades)
    {
        var copies = new List<UpgradeLevelRecord>(upgrades?.Count ?? 0);
        if (upgrades != null)
            foreach (UpgradeLevelRecord upgrade in upgrades)
                copies.Add(upgrade == null ? null : new UpgradeLevelRecord { Id = upgrade.Id, Level = upgrade.Level });
        return copies;
    }

    private static bool SameUpgrades(List<UpgradeLevelRecord> a, List<UpgradeLevelRecord> b)
    {
        int count = a?.Count ?? 0, otherCount = b?.Count ?? 0;
        if (count != otherCount)
            return false;
        for (int i = 0; i < count; i++)
            if (a[i].Id != b[i].Id || a[i].Level != b[i].Level)
                return false;
        return true;
    }

    /// <summary>
    /// Turret bursts loaded into one drone.
    /// </summary>
    private static bool ValidLoadedAmmo(int ammo) => ammo >= 0 && ammo <= 5;

    private static bool ValidAmmoStock(int bursts) => bursts >= 0 && bursts <= 1000;

    private static bool ValidHealth(int health) => health >= 0 && health <= MaxSavedHealth;

    /// <summary>
    /// Reset charges may range from 0 to 5.
    /// </summary>
    private static bool ValidCharges(int charges) => charges >= 0 && charges <= 5;

    /// <summary>
    /// Allows up to 32 upgrades, each at level 0 to 15, with ids unique ignoring case.
    /// </summary>
    private static bool ValidUpgrades(List<UpgradeLevelRecord> upgrades)
    {
        if (upgrades == null)
            return true;
        if (upgrades.Count > MaxSavedUpgrades)
            return false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UpgradeLevelRecord upgrade in upgrades)
        {
            if (upgrade == null || string.IsNullOrWhiteSpace(upgrade.Id) || upgrade.Id.Length > MaxUpgradeIdLength
                || upgrade.Level < 0 || upgrade.Level > 15 || !seen.Add(upgrade.Id))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts any format that Guid.TryParse reads, except the all-zero Guid. The result is 32 hex
    /// digits without hyphens.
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
