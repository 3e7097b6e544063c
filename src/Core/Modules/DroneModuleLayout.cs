using System;
using System.Collections.Generic;
using LCDrone.Core.Save;

namespace LCDrone.Core.Modules;

// Which slot every installed module occupies. Ids are stored at the fixed slot
// index so lowering the limit or disabling a module can't shift any of this.
public sealed class DroneModuleLayout
{
    /// <summary>
    /// Seven slots whose kinds come from ModuleSlots. Ids are stored rather than definitions, so
    /// ids missing from the catalog survive a save round trip.
    /// </summary>
    private readonly string?[] slots = new string?[7];

    public string? At(int slot) => ModuleSlots.IsValid(slot) ? slots[slot] : null;

    public int Count
    {
        get
        {
            var count = 0;
            foreach (var slot in slots)
                if (slot != null)
                    count++;
            return count;
        }
    }

    /// <summary>
    /// Only slots that count towards the limit are counted, so the lamp never uses up room.
    /// </summary>
    public int LimitedCount
    {
        get
        {
            var count = 0;
            for (var slot = 0; slot < slots.Length; slot++)
                if (slots[slot] != null && ModuleSlots.CountsTowardsLimit(slot))
                    count++;
            return count;
        }
    }

    /// <summary>
    /// The match ignores case, so "Scanner" and "scanner" are the same module. Returns -1 when the
    /// id isn't fitted.
    /// </summary>
    public int SlotOf(string id)
    {
        for (var slot = 0; slot < slots.Length; slot++)
            if (slots[slot] != null
                && string.Equals(slots[slot], id, StringComparison.OrdinalIgnoreCase))
                return slot;
        return -1;
    }

    public bool Contains(ModuleDefinition definition) => SlotOf(definition.Id) >= 0;

    // Picks the first free slot of that kind; out is -1 unless the result is None.
    public ModuleRefusal CheckPlace(ModuleDefinition definition, out int slot)
    {
        slot = -1;
        if (Contains(definition))
            return ModuleRefusal.AlreadyInstalled;
        // A full drone refuses a module of any kind but the lamp.
        if (IsFull(definition))
            return ModuleRefusal.DroneFull;
        for (var index = 0; index < slots.Length; index++)
        {
            if (slots[index] != null || ModuleSlots.KindOf(index) != definition.SlotKind)
                continue;
            slot = index;
            return ModuleRefusal.None;
        }
        // Every slot of that kind is taken, or the frame has none of that kind.
        return ModuleRefusal.SlotTaken;
    }

    public bool Place(ModuleDefinition definition, int slot)
    {
        // Repeats every CheckPlace rule, so a slot that went stale between check and place can't
        // get past them.
        if (!ModuleSlots.IsValid(slot) || slots[slot] != null
            || ModuleSlots.KindOf(slot) != definition.SlotKind
            || Contains(definition) || IsFull(definition))
            return false;
        slots[slot] = definition.Id;
        return true;
    }

    // At most four limited slots may be taken; the lamp is never refused for it.
    private bool IsFull(ModuleDefinition definition) =>
        definition.SlotKind != ModuleSlotKind.Lamp && LimitedCount >= 4;

    public bool Remove(ModuleDefinition definition)
    {
        var slot = SlotOf(definition.Id);
        if (slot < 0)
            return false;
        slots[slot] = null;
        return true;
    }

    /// <summary>
    /// In slot order. Ids missing from the catalog are left out here but kept by ToRecords.
    /// </summary>
    public List<ModuleDefinition> Known()
    {
        var result = new List<ModuleDefinition>();
        foreach (var slot in slots)
        {
            var definition = slot == null ? null : ModuleCatalog.FindById(slot);
            if (definition != null)
                result.Add(definition);
        }
        return result;
    }

    public List<InstalledModuleRecord> ToRecords()
    {
        var result = new List<InstalledModuleRecord>();
        for (var slot = 0; slot < slots.Length; slot++)
            if (slots[slot] != null)
                result.Add(new InstalledModuleRecord { Id = slots[slot]!, Slot = slot });
        return result;
    }

    // Enforces the same limits as Place(): a module can only take a slot that
    // still exists, so normal use can never produce an overflowing layout and
    // none has to be reinterpreted. A record the current mods don't provide is
    // kept under its stored id, so installing those mods later restores it.
    // Known modules Place() would reject are reported through displaced
    // instead of wearing somebody else's slot.
    public static DroneModuleLayout FromRecords(IEnumerable<InstalledModuleRecord>? records,
        List<ModuleDefinition>? displaced = null)
    {
        var layout = new DroneModuleLayout();
        if (records == null)
            return layout;
        foreach (var record in records)
        {
            // With duplicate ids in any case, the first record wins.
            if (record == null || string.IsNullOrWhiteSpace(record.Id)
                || layout.SlotOf(record.Id) >= 0)
                continue;
            var definition = ModuleCatalog.FindById(record.Id);
            // An unknown id skips the kind check but still needs a valid, free slot and room under
            // the limit.
            if (!ModuleSlots.IsValid(record.Slot) || layout.slots[record.Slot] != null
                || (ModuleSlots.CountsTowardsLimit(record.Slot)
                    && layout.LimitedCount >= 4)
                || (definition != null && definition.SlotKind != ModuleSlots.KindOf(record.Slot)))
            {
                if (definition != null)
                    displaced?.Add(definition);
                continue;
            }
            // A known module is stored under its catalog spelling, so a record saved as "Scanner"
            // comes back as "scanner".
            layout.slots[record.Slot] = definition?.Id ?? record.Id;
        }
        return layout;
    }

    /// <summary>
    /// One byte per slot holding catalog index + 1, with 0 meaning empty. For example, a turret
    /// (index 4) in slot 0 and a scanner (index 0) in slot 2 pack to 0x05 | 0x01 &lt;&lt; 16 =
    /// 0x010005. Ids missing from the catalog pack as empty.
    /// </summary>
    public ulong Pack()
    {
        ulong packed = 0;
        for (var slot = 0; slot < slots.Length; slot++)
        {
            var definition = slots[slot] == null ? null : ModuleCatalog.FindById(slots[slot]!);
            if (definition != null)
                packed |= (ulong)(definition.Index + 1) << (slot * 8);
        }
        return packed;
    }

    public static ModuleDefinition? UnpackSlot(ulong packed, int slot)
    {
        if (!ModuleSlots.IsValid(slot))
            return null;
        var index = (int)((packed >> (slot * 8)) & 0xFF);
        // A byte whose index has no catalog entry also reads as empty.
        return index == 0 ? null : ModuleCatalog.FindByIndex(index - 1);
    }
}
