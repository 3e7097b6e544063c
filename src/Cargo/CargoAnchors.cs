using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Cargo;

/// <summary>
/// The cargo anchor system.
///
/// The game moves every item held by an enemy to its `parentObject` Transform. So each drone gets four
/// small transforms of its own (four slots, because the drone carries several items at once) plus a tow
/// slot at the end of a cable, and "the item is on the drone" is simply "its `parentObject` is one of
/// this drone's anchors".
/// </summary>
internal sealed class CargoAnchors
{
    // Four slots so the single drone carries several loads at once. The fifth is the tow slot: the cable
    // end, on its own anchor so that it hangs below the frame.
    internal const int SlotCount = 4;
    internal const int TowSlot = SlotCount;
    internal const float TowCableLength = 1.1f;
    private const float TowRestLength = 0.9f;
    private const float TowStiffness = 25f;
    private const float TowDamping = 6f;
    private const float TowFloorClearance = 0.15f;
    private const float TowWarpDistance = 4f;
    private const float SlotRadius = 0.35f;
    private const float SlotDepth = 0.45f;   // below the drone

    private readonly int droneId;
    private readonly Transform drone;
    private readonly Transform[] slots = new Transform[SlotCount];
    private readonly Transform towSlot;
    private readonly Transform towOrigin;
    private Vector3 towPosition;
    private Vector3 towVelocity;
    private bool towPlaced;
    private Vector3 lastTowOrigin;
    // Networked object ids of everything currently carried.
    private readonly Dictionary<ulong, GrabbableObject> attached = new();

    internal GrabbableObject Towed { get; private set; }
    internal Transform TowedDrone { get; set; }
    internal Vector3 TowOriginPosition => towOrigin.position;    // cable start
    internal Vector3 TowSlotPosition => towSlot.position;        // cable end

    internal void UpdateTow(float deltaTime)
    {
        if (towSlot == null) return;
        // The C# reference is still set but the Unity object behind it has been destroyed, so drop
        // it from the carried set and stop towing.
        if (Towed is not null && !Towed)
        {
            attached.Remove(Towed.NetworkObjectId);
            Towed = null;
        }

        Vector3 restPoint = TowRestPoint();
        Vector3 origin = towOrigin.position;
        // A jump of more than 4 units (TowWarpDistance) in one update counts as a teleport:
        // restart the cable at rest instead of letting the spring whip it across.
        if ((origin - lastTowOrigin).sqrMagnitude > TowWarpDistance * TowWarpDistance) towPlaced = false;
        lastTowOrigin = origin;
        bool needsRealtimeTow = Towed != null || TowedDrone != null;
        // With no load, on the first update after placement, or with no time elapsed, the end just
        // sits at the rest point. towPlaced turns true only when there is a load, so simulation
        // starts from rest on the next update.
        if (!towPlaced || !needsRealtimeTow || deltaTime <= 0f)
        {
            towPlaced = needsRealtimeTow;
            towVelocity = Vector3.zero;
            towPosition = restPoint;
            towSlot.SetPositionAndRotation(restPoint, drone.rotation);
            SnapTowed();
            return;
        }

        Vector3 desired = towPosition;
        // Capping the step at 0.05 s keeps the stiffness-25, damping-6 spring from overshooting
        // and blowing up on a long frame.
        float cappedDelta = Mathf.Min(deltaTime, 0.05f);
        // Velocity is updated before position. For example, an end 0.2 units beside the rest
        // point, standing still, gains 25 × 0.2 × 0.05 = 0.25 units/s in one capped step.
        towVelocity += ((restPoint - desired) * TowStiffness - towVelocity * TowDamping) * cappedDelta;
        desired += towVelocity * cappedDelta;
        Vector3 stretch = desired - origin;
        // The cable never stretches past 1.1 units. Outward speed is removed so the end does not
        // keep pushing against the limit; inward speed is kept.
        if (stretch.sqrMagnitude > TowCableLength * TowCableLength)
        {
            Vector3 direction = stretch.normalized;
            desired = origin + direction * TowCableLength;
            float outward = Vector3.Dot(towVelocity, direction);
            if (outward > 0f) towVelocity -= direction * outward;
        }
        StartOfRound start = StartOfRound.Instance;
        // The ray starts 0.5 above the higher of the cable start and the end, so it begins above
        // the floor even when the end has sunk into it.
        Vector3 rayOrigin = new(desired.x, Mathf.Max(origin.y, desired.y) + 0.5f, desired.z);
        if (start != null &&
            Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit floor, rayOrigin.y - desired.y + TowCableLength,
                start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) &&
            desired.y < floor.point.y + TowFloorClearance)
        {
            // Keep the end 0.15 above the floor and cancel any downward speed so it rests instead
            // of bouncing.
            desired.y = floor.point.y + TowFloorClearance;
            towVelocity.y = Mathf.Max(0f, towVelocity.y);
        }
        towPosition = desired;
        // When the end hangs straight below the start, the flattened direction is zero, so the
        // drone's forward is used and LookRotation never gets a zero vector.
        towSlot.SetPositionAndRotation(desired, Quaternion.LookRotation(Flat(origin - desired, drone.forward), Vector3.up));
        SnapTowed();
    }

    private void SnapTowed()
    {
        GrabbableObject item = Towed;
        // Once a player or something else has re-parented the item, the tow no longer moves it.
        if (item == null || item.parentObject != towSlot) return;
        Transform transform = item.transform;
        transform.rotation = towSlot.rotation;
        if (item.itemProperties != null)
        {
            transform.Rotate(item.itemProperties.rotationOffset);
            transform.position = towSlot.position + towSlot.rotation * item.itemProperties.positionOffset;
        }
        else transform.position = towSlot.position;
    }

    internal float TowTension
    {
        get
        {
            float length = Vector3.Distance(towOrigin.position, towSlot.position);
            // 0 at the 0.9 rest length and 1 at the 1.1 limit. For example, a length of 1.0 gives
            // 0.5.
            return Mathf.Clamp01((length - TowRestLength) / (TowCableLength - TowRestLength));
        }
    }

    private Vector3 TowRestPoint() => towOrigin.position + Vector3.down * TowRestLength;

    private static Vector3 Flat(Vector3 direction, Vector3 fallback)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0001f) return direction;
        Vector3 flattenedFallback = new(fallback.x, 0f, fallback.z);
        return flattenedFallback.sqrMagnitude > 0.0001f ? flattenedFallback : Vector3.forward;
    }

    internal CargoAnchors(Transform drone, int droneId, Transform towOrigin = null)
    {
        this.droneId = droneId;
        this.drone = drone;
        // Unity's bool check, so a destroyed tow origin also falls back to the drone.
        this.towOrigin = towOrigin ? towOrigin : drone;
        for (int index = 0; index < SlotCount; index++)
        {
            Transform slot = new GameObject($"CargoSlot{index}").transform;
            slot.SetParent(drone, false);
            // Angles of 45°, 135°, 225° and 315°. Slot 0 sits at about (0.247, -0.45, 0.247) in
            // the drone's local space.
            float angle = (45f + index * 90f) * Mathf.Deg2Rad;   // a diamond around the drone
            Vector3 localOffset = new(Mathf.Sin(angle) * SlotRadius, -SlotDepth, Mathf.Cos(angle) * SlotRadius);
            slot.SetPositionAndRotation(drone.position + drone.rotation * localOffset, drone.rotation);
            slots[index] = slot;
        }
        towSlot = new GameObject("CargoTowSlot").transform;
        towSlot.SetParent(drone, false);
        towSlot.SetPositionAndRotation(TowRestPoint(), drone.rotation);
    }

    internal void Attach(GrabbableObject item, int slot)
    {
        // Out-of-range slot numbers are clamped to 0–3, and only exactly TowSlot (4) selects the
        // cable end.
        Transform anchor = slot == TowSlot ? towSlot : slots[Mathf.Clamp(slot, 0, SlotCount - 1)];
        if (slot == TowSlot)
        {
            Towed = item;
            towPlaced = false;
        }
        // A carried item must not stay a Hoarding Bug target.
        HoarderBugAI.grabbableObjectsInMap.Remove(item.gameObject);
        item.parentObject = anchor;
        item.hasHitGround = false;
        item.isHeldByEnemy = true;
        item.isInShipRoom = false;
        item.EnablePhysics(false);
        try
        {
            // Item overrides may throw. The exception is logged so the item is still recorded as
            // carried.
            item.GrabItemFromEnemy(null);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning($"[Drone {droneId}] {ScrapItems.GetName(item)} threw in GrabItemFromEnemy: {error.Message}");
        }
        attached[item.NetworkObjectId] = item;
    }

    /// <summary>
    /// Hands an item back to the world: it ends up parented to the ship (when dropped in the ship) or to
    /// the props container, is set down at its floor target, and is re-offered to the Hoarding Bug's
    /// candidate list.
    /// </summary>
    internal void Detach(GrabbableObject item, Vector3 localTarget, bool inShip, bool inFactory)
    {
        attached.Remove(item.NetworkObjectId);
        ForgetTowed(item);
        StartOfRound start = StartOfRound.Instance;
        Transform dropParent = start == null ? null : inShip ? start.elevatorTransform : start.propsContainer;
        // Put the item at its anchor one final time before it leaves the drone.
        if (IsDroneCargoAnchor(item.parentObject)) item.transform.position = item.parentObject.position;
        item.parentObject = null;
        item.transform.SetParent(dropParent, worldPositionStays: true);
        try
        {
            EnemyAI.SetItemInElevatorNonPlayer(inShip, inShip, item);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning($"[Drone {droneId}] Couldn't update the ship state of {ScrapItems.GetName(item)}: {error.Message}");
        }
        item.EnablePhysics(true);
        item.EnableItemMeshes(true);
        item.transform.localScale = item.originalScale;
        item.isHeldByEnemy = false;
        item.isInFactory = inFactory;
        item.fallTime = 0f;
        // Stored in the drop parent's local space, the same space as localTarget, or in world
        // space when there is no parent.
        item.startFallingPosition = dropParent != null
            ? dropParent.InverseTransformPoint(item.transform.position)
            : item.transform.position;
        item.targetFloorPosition = localTarget;
        item.floorYRot = -1;
        try
        {
            item.DiscardItemFromEnemy();
        }
        catch (Exception error)
        {
            Plugin.Logger.LogWarning($"[Drone {droneId}] {ScrapItems.GetName(item)} threw in DiscardItemFromEnemy: {error.Message}");
        }
        AddToHoarderCandidates(item);
    }

    /// <summary>
    /// Clears an item's drone-carry state without setting it down. Used when a player takes the item
    /// over from the drone.
    /// </summary>
    internal void Release(GrabbableObject item)
    {
        attached.Remove(item.NetworkObjectId);
        ForgetTowed(item);
        bool heldByPlayer = item.isHeld || item.heldByPlayerOnServer || item.isPocketed;
        bool hadCargoAnchor = IsDroneCargoAnchor(item.parentObject);
        bool hoarderOwnedParent = item.parentObject != null &&
                                  item.parentObject.GetComponentInParent<HoarderBugAI>() != null;
        if (hadCargoAnchor) item.parentObject = null;
        // A Hoarding Bug's hold on the item is kept unless a player has it.
        if (heldByPlayer || !hoarderOwnedParent) item.isHeldByEnemy = false;
        if (hadCargoAnchor) HoarderBugAI.grabbableObjectsInMap.Remove(item.gameObject);
    }

    /// <summary>
    /// Called when this drone goes away. Every item it still carries is dropped to the floor below it;
    /// items already in a player's hands are just let go.
    /// </summary>
    internal void DropAllLocally()
    {
        if (attached.Count == 0) return;
        StartOfRound start = StartOfRound.Instance;
        Transform dropParent = start != null ? start.propsContainer : null;
        // Iterate over a copy because Detach removes entries from attached.
        foreach (GrabbableObject item in new List<GrabbableObject>(attached.Values))
        {
            if (item == null) continue;
            if (item.isHeld)
            {
                // Already in a player's hands: only clear the drone's hold.
                if (IsDroneCargoAnchor(item.parentObject))
                {
                    item.parentObject = null;
                    item.isHeldByEnemy = false;
                }
                continue;
            }
            if (!IsDroneCargoAnchor(item.parentObject)) continue;   // never overwrite something else's anchor
            try
            {
                Vector3 restingPlace = item.GetItemFloorPosition(default);
                Vector3 localResting = dropParent != null ? dropParent.InverseTransformPoint(restingPlace) : restingPlace;
                // Always dropped outside the ship, so the target is converted to the props
                // container's space to match Detach.
                Detach(item, localResting, inShip: false, inFactory: item.isInFactory);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning($"[Drone {droneId}] Couldn't drop {item.name} while the drone went away: {error.Message}");
            }
        }
        // Also forgets items skipped above, which are held by players or sit on another anchor.
        attached.Clear();
        Towed = null;
    }

    private void ForgetTowed(GrabbableObject item)
    {
        if (Towed == item) Towed = null;
    }

    /// <summary>
    /// Every slot and the tow slot are parented directly to the drone, which is what this test
    /// relies on.
    /// </summary>
    internal static bool IsDroneCargoAnchor(Transform anchor) =>
        anchor != null && anchor.parent != null && anchor.parent.GetComponent<DroneController>() != null;

    /// <summary>
    /// Gets dropped items that enemies may grab back into the vanilla Hoarding Bug loop.
    /// </summary>
    private static void AddToHoarderCandidates(GrabbableObject item)
    {
        if (item.grabbableToEnemies && !item.deactivated && !item.isHeld && !item.heldByPlayerOnServer &&
            !item.isPocketed && !HoarderBugAI.grabbableObjectsInMap.Contains(item.gameObject))
            HoarderBugAI.grabbableObjectsInMap.Add(item.gameObject);
    }

    /// <summary>
    /// Only the anchors are destroyed here; carried items are not released by this method.
    /// </summary>
    internal void Destroy()
    {
        foreach (Transform slot in slots)
            if (slot != null) UnityEngine.Object.Destroy(slot.gameObject);
        if (towSlot != null) UnityEngine.Object.Destroy(towSlot.gameObject);
        Towed = null;
    }
}
