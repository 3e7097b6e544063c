using System.Diagnostics.CodeAnalysis;
using LCDrone.Core.Cargo;
using LCDrone.Mapping;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Cargo;

/// <summary>
/// Reads grabbable objects straight off the network spawn list, no matter who holds
/// them or where they sit.
/// </summary>
internal static class ScrapItems
{
    // How far up and out to look when finding which room a spot is in: some scrap sits
    // on racks and counters, a little above the mapped floor.
    private const float RoomLookupHeight = 0.5f;
    /// <summary>
    /// Search radius for the nearest room when the raised point falls in no room.
    /// </summary>
    private const float RoomLookupDistance = 0.5f;

    internal static bool TryGet(ulong id, [NotNullWhen(true)] out GrabbableObject? item)
    {
        item = null;
        // With no network running, no id can be resolved.
        NetworkManager? network = NetworkManager.Singleton;
        if (network == null || network.SpawnManager == null
            || !network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject? networkObject)
            || networkObject == null)
        {
            return false;
        }
        // A spawned object without a GrabbableObject component also gives false.
        item = networkObject.GetComponent<GrabbableObject>();
        return item != null;
    }

    internal static bool IsAvailable(ulong id)
    {
        return TryGet(id, out GrabbableObject? item) && IsAvailable(item);
    }

    /// <summary>True if the item is loose, spawned, and allowed for the drone to take.</summary>
    internal static bool IsAvailable(ulong id, bool allowEquipment)
    {
        return TryGet(id, out GrabbableObject? item) && IsAvailable(item, allowEquipment);
    }

    internal static bool IsAvailable(ulong id, PickupKind kind)
    {
        return TryGet(id, out GrabbableObject? item) && IsAvailable(item, kind);
    }

    internal static bool IsAvailable(GrabbableObject item, PickupKind kind)
    {
        return item != null && item.IsSpawned && ScrapSelection.Check(GetFlags(item), kind) == ScrapRejection.None;
    }

    internal static bool IsAvailable(GrabbableObject item)
    {
        return item != null && item.IsSpawned && ScrapSelection.Check(GetFlags(item)) == ScrapRejection.None;
    }

    internal static bool IsAvailable(GrabbableObject item, bool allowEquipment)
    {
        if (item == null || !item.IsSpawned)
        {
            return false;
        }
        var flags = GetFlags(item);
        return (allowEquipment ? ScrapSelection.CheckEquipment(flags) : ScrapSelection.Check(flags)) == ScrapRejection.None;
    }

    /// <summary>Reads what can be true of a grabbable object: what it is, and whether it's loose or taken.</summary>
    internal static ScrapItemFlags GetFlags(GrabbableObject item)
    {
        ScrapItemFlags flags = ScrapItemFlags.None;

        // A missing item just means "don't know from here"; it isn't an error.
        Item? properties = item.itemProperties;
        if (properties != null)
        {
            // Without properties, an item is neither Scrap nor Equipment.
            flags |= properties.isScrap ? ScrapItemFlags.Scrap : ScrapItemFlags.Equipment;
            if (properties.twoHanded)
            {
                flags |= ScrapItemFlags.TwoHanded;
            }
        }

        if (item.grabbable)
        {
            flags |= ScrapItemFlags.Grabbable;
        }
        if (item.grabbableToEnemies)
        {
            flags |= ScrapItemFlags.GrabbableToEnemies;
        }
        if (item.deactivated)
        {
            flags |= ScrapItemFlags.Deactivated;
        }
        if (item.itemUsedUp)
        {
            flags |= ScrapItemFlags.UsedUp;
        }
        if (item.isHeld)
        {
            flags |= ScrapItemFlags.Held;
        }
        if (item.isHeldByEnemy)
        {
            flags |= ScrapItemFlags.HeldByEnemy;
        }
        if (item.heldByPlayerOnServer)
        {
            flags |= ScrapItemFlags.HeldByPlayerOnServer;
        }
        if (item.isPocketed)
        {
            flags |= ScrapItemFlags.Pocketed;
        }
        // Either the ship room or the elevator counts as in the ship.
        if (item.isInShipRoom || item.isInElevator)
        {
            flags |= ScrapItemFlags.InShip;
        }
        // Only apparatus props can carry the docked flag, whether docked in the building or in the
        // elevator.
        if (item is LungProp apparatus && (apparatus.isLungDocked || apparatus.isLungDockedInElevator))
        {
            flags |= ScrapItemFlags.DockedApparatus;
        }

        return flags;
    }

    internal static string GetName(GrabbableObject item)
    {
        Item? properties = item.itemProperties;
        // A blank item name falls back to the Unity object name.
        return properties != null && !string.IsNullOrWhiteSpace(properties.itemName)
            ? properties.itemName
            : item.name;
    }

    internal static float GetWeight(GrabbableObject item)
    {
        // An item without properties counts as weighing 1.
        return item.itemProperties != null ? item.itemProperties.weight : 1.0f;
    }

    /// <summary>Packages one item's position, weight and whether it's taken for picking and the panel.</summary>
    internal static ScrapCandidate ToCandidate(GrabbableObject item, bool lookUpRoom)
    {
        Vector3 position = item.transform.position;
        // Room 0 here means it was not looked up, not that the spot is unmapped.
        int room = lookUpRoom ? RoomOf(position) : 0;
        return new ScrapCandidate(
            item.NetworkObjectId,
            GetName(item),
            item.scrapValue,
            GetWeight(item),
            GetFlags(item),
            room,
            InteriorMapper.ToVec3(position)
        );
    }

    /// <summary>The mapped room a spot is in, or 0 when there is no map or the spot is outside it.</summary>
    internal static int RoomOf(Vector3 position)
    {
        // Checking a little up and out, so that scrap sitting slightly above or beside the
        // exact floor sample point is still found.
        Vector3 probe = position + Vector3.up * RoomLookupHeight;

        // An exact room hit is tried first. The nearest room within 0.5 is the fallback.
        if (MapService.TryGetRoomAt(probe, out int room) || MapService.TryGetNearestRoom(probe, RoomLookupDistance, out room))
        {
            return room;
        }

        return 0;
    }

    /// <summary>Reads an item by its stable network id; falls back to a placeholder.</summary>
    internal static string GetName(ulong id)
    {
        // An unresolvable id gives the fixed text "the item".
        return TryGet(id, out GrabbableObject? item) ? GetName(item!) : "the item";
    }
}
