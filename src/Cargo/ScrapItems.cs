/*
 * Turns live game loot into the flags, names, weights and room numbers that ScrapSelection and
 * ScrapCandidate work with, and tests whether a straight path to an item is open before it is
 * grabbed. Id-based callers resolve a network id with TryGet. The IsAvailable overloads then build
 * flags with GetFlags and accept an item only when the chosen ScrapSelection check returns
 * ScrapRejection.None. HasClearPickupPath casts segments in both directions from a start point to
 * several points on each solid item collider, and it asks PickupDoors about doors. Room lookups go
 * through MapService, with a small upward offset and a nearest-room fallback.
 */
using System.Diagnostics.CodeAnalysis;
using LCDrone.Core.Cargo;
using LCDrone.Mapping;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Cargo;

// Game checks behind the pure ScrapSelection decisions: item flags, object
// lookup, readable names and weights, and current room position.
internal static class ScrapItems
{
    /// <summary>
    /// Returns true as soon as any tested point on any eligible collider is reachable. The item's
    /// pivot is cast to only when no collider qualified, so an item whose colliders were all tested
    /// and blocked counts as unreachable instead of falling back to the pivot.
    /// </summary>
    internal static bool HasClearPickupPath(GrabbableObject item, Vector3 from)
    {
        StartOfRound? round = StartOfRound.Instance;
        // Uses the round's world mask when a round exists, otherwise the Default, Room and
        // Colliders mask, and always adds the InteractableObject layer so that door colliders can
        // stop the line.
        int layers = (round != null
                         ? round.collidersAndRoomMaskAndDefault
                         : fallbackWorldLayers)
                     | doorLayer;
        bool testedCollider = false;
        if (item.propColliders != null)
        {
            foreach (Collider collider in item.propColliders)
            {
                // Null, disabled, inactive, trigger and scan-node colliders are passed over and do
                // not count as tested, so an item made only of these still gets the pivot
                // fallback.
                if (collider == null || !collider.enabled || !collider.gameObject
                        .activeInHierarchy || collider.isTrigger
                    || collider
                       .GetComponent<ScanNodeProperties>() != null)
                {
                    continue;
                }
                // This is set before any cast, so from here on the pivot fallback is off, even if
                // every cast below fails.
                testedCollider = true;
                Bounds bounds = collider.bounds;
                // The centre of the world-space bounds is tried first, because it needs no shape
                // support.
                if (PickupSegmentClear(item.transform, from, bounds.center,
                        layers))
                {
                    return true;
                }
                // Unity's Collider.ClosestPoint works only on box, sphere, capsule and convex mesh
                // colliders, so any other shape gets only the centre test.
                if ((collider is not BoxCollider
                        and not SphereCollider
                        and not CapsuleCollider)
                    && (
                        collider is not MeshCollider mesh
                        || !mesh.convex))
                {
                    continue;
                }
                // The top point sits straight above the bounds centre at the bounds' highest y.
                // For example, centre (2, 0.3, 5) with max y 0.6 gives (2, 0.6, 5), which is then
                // snapped onto the collider surface. After that, the surface point nearest the
                // start is tried.
                Vector3 top = new(
                    bounds.center.x,
                    bounds.max.y,
                    bounds.center.z);
                if (PickupSegmentClear(
                        item.transform,
                        from,
                        collider.ClosestPoint(top),
                        layers)
                    || PickupSegmentClear(
                        item.transform,
                        from,
                        collider.ClosestPoint(from),
                        layers))
                {
                    return true;
                }
            }
        }
        return !testedCollider
            && PickupSegmentClear(
                item.transform,
                from,
                item.transform.position,
                layers);
    }

    /// <summary>
    /// A segment is clear only when the casts in both directions find no blocker and PickupDoors
    /// reports no door. The reverse cast matters because Unity raycasts do not report a collider
    /// they start inside.
    /// </summary>
    private static bool PickupSegmentClear(
        Transform item,
        Vector3 from,
        Vector3 to,
        int layers) =>
        !PickupPathBlocked(from, to, item, layers)
        && !PickupPathBlocked(to, from, item, layers)
        && !PickupDoors.Blocks(from, to);

    /// <summary>
    /// The Linecast is a quick first test. When its nearest hit is the item or a drone, RaycastAll
    /// over the same segment checks every other collider along it for a real blocker.
    /// </summary>
    private static bool PickupPathBlocked(
        Vector3 from,
        Vector3 to,
        Transform item,
        int layers)
    {
        if (!Physics.Linecast(
                from,
                to,
                out RaycastHit hit,
                layers,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        if (BlocksPickup(hit.collider, item))
        {
            return true;
        }
        // The magnitude of delta is the segment length, so RaycastAll covers exactly the span from
        // from to to and no further.
        Vector3 delta = to - from;
        foreach (RaycastHit next in Physics.RaycastAll(
                     from,
                     delta.normalized,
                     delta.magnitude,
                     layers,
                     QueryTriggerInteraction.Ignore))
        {
            if (BlocksPickup(next.collider, item))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hits on the item's own transform or its children, and on anything under a DroneController,
    /// never count as blocking.
    /// </summary>
    private static bool BlocksPickup(Collider collider, Transform item) =>
        !collider.transform.IsChildOf(item)
        && collider.GetComponentInParent<LCDrone.Drone.DroneController>() ==
           null;

    /// <summary>
    /// Resolves the id through the Netcode spawn table. The method returns false, with item null,
    /// when the network manager or spawn manager is missing, the id is not spawned, or the object
    /// has no GrabbableObject.
    /// </summary>
    internal static bool TryGet(
        ulong id,
        [NotNullWhen(true)] out GrabbableObject? item)
    {
        item = null;
        NetworkManager? net = NetworkManager.Singleton;
        if (net == null || net.SpawnManager == null ||
            !net.SpawnManager.SpawnedObjects.TryGetValue(
                id,
                out NetworkObject? obj) || obj == null)
        {
            return false;
        }
        item = obj.GetComponent<GrabbableObject>();
        return item != null;
    }

    internal static bool IsAvailable(ulong id) =>
        TryGet(id, out GrabbableObject? item) &&
        IsAvailable(item);

    internal static bool IsAvailable(ulong id, bool allowEquipment) =>
        TryGet(id, out GrabbableObject? item) &&
        IsAvailable(item, allowEquipment);

    internal static bool IsAvailable(ulong id, PickupKind kind) =>
        TryGet(id, out GrabbableObject? item) && IsAvailable(item, kind);

    /// <summary>
    /// The id-based overloads reach this through TryGet. Every form also requires the item to be
    /// network-spawned before any flag check.
    /// </summary>
    internal static bool IsAvailable(GrabbableObject? item, PickupKind kind) =>
        item != null && item.IsSpawned &&
        ScrapSelection.Check(GetFlags(item), kind)
        == ScrapRejection.None;

    internal static bool IsAvailable(GrabbableObject? item) =>
        item != null && item.IsSpawned &&
        ScrapSelection.Check(GetFlags(item)) == ScrapRejection.None;

    /// <summary>
    /// allowEquipment swaps the default Check for CheckEquipment. Both must return None for the
    /// item to count as available.
    /// </summary>
    internal static bool IsAvailable(
        GrabbableObject? item,
        bool allowEquipment)
    {
        if (item == null || !item.IsSpawned)
        {
            return false;
        }
        ScrapItemFlags flags = GetFlags(item);
        return (allowEquipment
                   ? ScrapSelection.CheckEquipment(flags)
                   : ScrapSelection.Check(flags)) ==
               ScrapRejection.None;
    }

    /// <summary>
    /// Without itemProperties none of Scrap, Equipment or TwoHanded is set, so Equipment means that
    /// properties exist and isScrap is false. Ship room and elevator both map to InShip.
    /// DockedApparatus applies only to a LungProp docked in either place.
    /// </summary>
    internal static ScrapItemFlags GetFlags(GrabbableObject item)
    {
        ScrapItemFlags flags = ScrapItemFlags.None;
        Item? props = item.itemProperties;
        if (props != null)
        {
            flags |= props.isScrap
                         ? ScrapItemFlags.Scrap
                         : ScrapItemFlags.Equipment;
            if (props.twoHanded)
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
        if (item.isInShipRoom || item.isInElevator)
        {
            flags |= ScrapItemFlags.InShip;
        }
        if (item is LungProp lung && (lung.isLungDocked ||
                                      lung.isLungDockedInElevator))
        {
            flags |= ScrapItemFlags.DockedApparatus;
        }
        return flags;
    }

    /// <summary>
    /// Falls back to the GameObject name when itemName is null, empty or whitespace.
    /// </summary>
    internal static string GetName(GrabbableObject item)
    {
        Item? props = item.itemProperties;
        return props != null && !string.IsNullOrWhiteSpace(props.itemName)
                   ? props.itemName
                   : item.name;
    }

    /// <summary>
    /// Items without properties weigh 1.
    /// </summary>
    internal static float GetWeight(GrabbableObject item) =>
        item.itemProperties != null ? item.itemProperties.weight : 1f;

    /// <summary>
    /// When lookUpRoom is false the room stays 0, the same value RoomOf gives when no room is
    /// found.
    /// </summary>
    internal static ScrapCandidate ToCandidate(
        GrabbableObject item,
        bool lookUpRoom)
    {
        Vector3 position = item.transform.position;
        int room = lookUpRoom ? RoomOf(position) : 0;
        return new ScrapCandidate(
            item.NetworkObjectId,
            GetName(item),
            item.scrapValue,
            GetWeight(item),
            GetFlags(item),
            room,
            InteriorMapper.ToVec3(position));
    }

    /// <summary>
    /// Looks 0.5 above the position, for example (10, 0, 4) becomes (10, 0.5, 4). It tries an exact
    /// room first and then the nearest room within 0.5. When both fail it returns 0.
    /// </summary>
    internal static int RoomOf(Vector3 position)
    {
        Vector3 point = position + Vector3.up * RoomLookupHeight;
        if (!MapService.TryGetRoomAt(point, out int room) &&
            !MapService.TryGetNearestRoom(
                point,
                RoomLookupDistance,
                out room))
        {
            return 0;
        }
        return room;
    }

    // Best-effort name for already-spawned objects, such as carried loot.
    internal static string GetName(ulong id) =>
        TryGet(id, out GrabbableObject? item)
            ? GetName(item)
            : "the item";

    private const float RoomLookupHeight = 0.5f;
    private const float RoomLookupDistance = 0.5f;

    /// <summary>
    /// Used only when StartOfRound.Instance is null.
    /// </summary>
    private static readonly int fallbackWorldLayers =
        LayerMask.GetMask(["Default", "Room", "Colliders"]);

    /// <summary>
    /// Always added to the cast mask, so interactable objects such as doors block pickup lines.
    /// </summary>
    private static readonly int doorLayer =
        LayerMask.GetMask(["InteractableObject"]);
}
