using System;
using System.Collections.Generic;
using LCDrone.Core.Commands;
using LCDrone.Core.Lamp;
using LCDrone.Core.Scanning;
using LCDrone.Core.Teleport;
using LCDrone.Core.Tow;
using LCDrone.Core.Turret;

namespace LCDrone.Core.Modules;

// Every module with its id and default buy price. The id and index are saved,
// so their order and spelling must not change; new modules take the next free
// index.
public static class ModuleCatalog
{
    // Indices are packed 8 bits per slot (0 = empty), so 254 is the highest
    // index any module can take.
    public const int MaxPackedIndex = 254;

    /// <summary>
    /// Scanner and receiver share the corner kind, so they compete for the same slots.
    /// </summary>
    public static readonly ModuleDefinition Scanner = new ModuleDefinition(
        "scanner", 0, ModuleSlotKind.Corner, 150, "Scans a room for scrap.",
        static () => new ScannerModule());

    public static readonly ModuleDefinition Lamp = new ModuleDefinition(
        "lamp", 1, ModuleSlotKind.Lamp, 100, "A light on the drone's front.",
        static () => new LampModule());

    /// <summary>
    /// CheckBuy refuses it until the ship owns a teleporter.
    /// </summary>
    public static readonly ModuleDefinition Receiver = new ModuleDefinition(
        "receiver", 2, ModuleSlotKind.Corner, 300, "Teleports the drone home at take-off.",
        static () => new TeleportReceiverModule(), needsShipTeleporter: true);

    public static readonly ModuleDefinition Tow = new ModuleDefinition(
        "tow", 3, ModuleSlotKind.Back, 200, "Tows one two-handed item or body.",
        static () => new TowModule());

    /// <summary>
    /// The "5 bursts" in the help text must match the amount ModuleActions.Buy adds.
    /// </summary>
    public static readonly ModuleDefinition Turret = new ModuleDefinition(
        "turret", 4, ModuleSlotKind.Top, 450, "Fires bursts at enemies. Comes with 5 bursts.",
        static () => new TurretModule());

    public static IReadOnlyList<ModuleDefinition> All { get; } =
        [Scanner, Lamp, Receiver, Tow, Turret];

    /// <summary>
    /// Case-insensitive; null when no module has that id.
    /// </summary>
    public static ModuleDefinition? FindById(string id)
    {
        foreach (var definition in All)
            if (string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase))
                return definition;
        return null;
    }

    /// <summary>
    /// Matches the saved Index, not the position in All.
    /// </summary>
    public static ModuleDefinition? FindByIndex(int index)
    {
        foreach (var definition in All)
            if (definition.Index == index)
                return definition;
        return null;
    }

    // The exact id, or a unique prefix of at least three characters: typing
    // "sca" means the scanner, typing "tu" matches nothing.
    public static ModuleDefinition? FindByName(string typed) => FindByName(All, typed);

    internal static ModuleDefinition? FindByName(IReadOnlyList<ModuleDefinition> modules, string typed)
    {
        // Exact ids are tried first, so an id that is also a prefix of a longer id still resolves
        // to itself.
        var name = NameMatch.Normalize(typed);
        foreach (var module in modules)
            if (string.Equals(module.Id, name, StringComparison.OrdinalIgnoreCase))
                return module;
        // A prefix has to be unique and at least three characters.
        if (name.Length < 3)
            return null;
        ModuleDefinition? found = null;
        foreach (var module in modules)
        {
            if (!module.Id.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                continue;
            // A second prefix hit makes the name ambiguous, and an ambiguous name matches nothing.
            if (found != null)
                return null;
            found = module;
        }
        return found;
    }
}
