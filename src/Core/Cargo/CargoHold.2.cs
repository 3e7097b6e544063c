using System;
using System.Collections.Generic;

namespace LCDrone.Core.Cargo;

/// <summary>
/// What the drone is carrying right now: the order items were picked up in, how full it
/// is, and how much it is worth.
/// </summary>
public interface IDroneCargo
{
    /// <summary>
    /// The single record of what is carried. Pickups add to it and drops remove from it.
    /// </summary>
    CargoHold Hold { get; }

    /// <summary>Works out how far the drone can currently collect, and why it may not be able to at all.</summary>
    bool TryGetCollectScope(out CollectScope scope, out string? error);

    /// <summary>
    /// Everything within the scope that the drone could take, whether it can carry it or not:
    /// its kind, its weight, whether it's taken, and the spot to collect it from.
    /// </summary>
    IReadOnlyList<ScrapCandidate> FindScrap(CollectScope scope);

    /// <summary>
    /// Takes a network object id. An id that does not resolve counts as out of reach.
    /// </summary>
    bool IsWithinReach(ulong itemId);
    bool TryGrab(ulong itemId, out string? error);
    bool TryDrop(ulong itemId, out bool inShip);
}

/// <summary>A cargo that may also take gear, not only scrap.</summary>
public interface IEquipmentDroneCargo
{
    bool TryGrabEquipment(ulong itemId, out string? error);
}

/// <summary>A cargo with a tow that can carry a disabled drone.</summary>
public interface ITowDroneCargo
{
    /// <summary>
    /// Outdoors, other drones count as in tow range up to 50 away. Inside the limit is 15, but any
    /// drone in the same room counts.
    /// </summary>
    public const float TowDroneRange = 50f;
    public const float TowDroneRangeInside = 15f;

    bool IsInside { get; }

    bool TryGrabTow(ulong itemId, out string? error);
    DroneTowRefusal CheckTowDrone(int droneId);
    bool IsDroneInRange(int droneId);
    int FindNearestTowableDrone(out bool othersOutOfRange);
    bool IsDroneWithinReach(int droneId);
    bool TryTowDrone(int droneId, out string? error);
}

/// <summary>What the collect command frees it up to pick up.</summary>
public enum PickupKind
{
    /// <summary>
    /// Scrap is the default kind.
    /// </summary>
    Scrap,
    Equipment,
    Tow,
}

/// <summary>What the drone knows about one item, without reading the object itself.</summary>
[Flags]
public enum ScrapItemFlags
{
    /// <summary>
    /// Each flag is defined by its bit, not its declaration order. Equipment took bit 12, so the
    /// next free bit is 13.
    /// </summary>
    None = 0,
    Scrap = 1 << 0,                  // Worth items, as opposed to gear.
    Equipment = 1 << 12,             // Gear the player uses; Scrap and Equipment are separate kinds of item.
    Grabbable = 1 << 1,              // The player can pick it up.
    GrabbableToEnemies = 1 << 2,     // Enemies can pick it up.
    TwoHanded = 1 << 3,
    Deactivated = 1 << 4,
    UsedUp = 1 << 5,
    Held = 1 << 6,
    HeldByEnemy = 1 << 7,
    HeldByPlayerOnServer = 1 << 8,
    Pocketed = 1 << 9,
    InShip = 1 << 10,
    DockedApparatus = 1 << 11,
}

/// <summary>Why the drone won't take something.</summary>
public enum ScrapRejection
{
    /// <summary>
    /// None is the default, so an unset rejection means the item may be taken.
    /// </summary>
    None,                      // Free to take.
    NotScrap,
    NotEquipment,
    NotGrabbable,
    TwoHanded,
    Unusable,                  // Broken or used up.
    Taken,                     // Someone's got it in hand (or an enemy has).
    InShip,                    // Already in the ship.
    DockedApparatus,
    OutOfScope,                // Outside the area being collected.
    TooHeavy,                  // Won't fit within the cargo's load limit.
    Carried,                   // Already in the cargo.
    Skipped,                   // Left out on purpose by the command.
    NotTowable,
    TowFull,                   // The tow only carries one drone at a time.
}
