using System;

namespace LCDrone.Core.Modules;

// A drone module the buy menu and upgrade layout know about. The module
// instance itself is created on demand through the factory.
public sealed class ModuleDefinition
{
    private readonly Func<DroneModule> create;

    internal ModuleDefinition(string id, int index, ModuleSlotKind slotKind, int defaultPrice,
        string help, Func<DroneModule> create, bool needsShipTeleporter = false)
    {
        Id = id;
        Index = index;
        SlotKind = slotKind;
        DefaultPrice = defaultPrice;
        Help = help;
        NeedsShipTeleporter = needsShipTeleporter;
        // A missing factory fails when the catalog is built, not on the first Create.
        this.create = create ?? throw new ArgumentNullException(nameof(create));
    }

    public string Id { get; }

    /// <summary>
    /// Saved and packed as index + 1 in one byte. It must be unique and no higher than
    /// ModuleCatalog.MaxPackedIndex.
    /// </summary>
    public int Index { get; }

    public ModuleSlotKind SlotKind { get; }

    public int DefaultPrice { get; }

    public string Help { get; }

    // Can only be bought once the ship owns a teleporter.
    public bool NeedsShipTeleporter { get; }

    public DroneModule Create() => create();

    public override string ToString() => Id;
}
