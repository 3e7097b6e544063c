using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LCDrone.Core.Cargo;
using LCDrone.Drone;
using LCDrone.Mapping;
using LCDrone.Navigation;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Cargo;

/// <summary>
/// Holds what the drone has grabbed and has it follow the drone around (the claw).
/// One of these belongs to each drone.
/// </summary>
internal sealed class DroneCargo : IDroneCargo, IEquipmentDroneCargo, ITowDroneCargo
{
    /// <summary>
    /// Horizontal grab radius around the drone, compared as a squared distance.
    /// </summary>
    internal const float GrabReach = 1.6f;
    /// <summary>
    /// Largest height difference for a grab, above or below the drone.
    /// </summary>
    internal const float GrabReachHeight = 2.5f;

    /// <summary>
    /// Radius of the random offset that keeps dropped items from stacking on one spot.
    /// </summary>
    private const float DropSpread = 0.3f;
    /// <summary>
    /// Seconds between cargo checks, so at most four checks a second.
    /// </summary>
    private const float CheckInterval = 0.25f;
    /// <summary>
    /// Lifts the floor point before the ship bounds test, so a point lying on the floor surface
    /// still counts as inside.
    /// </summary>
    private const float ShipCheckHeight = 0.5f;

    private readonly DroneController drone;
    private readonly Func<DroneNavigator> getNavigator;
    private float nextCheck;

    private int DroneId => drone.DroneId;

    // Server side state, keyed by network object id. Used when putting an item down.
    private readonly Dictionary<ulong, GrabbableObject> objects = new();
    /// <summary>
    /// Slot per carried item id. A towed item gets slot 4, which is past the end of slotUse, so it
    /// is never counted.
    /// </summary>
    private readonly Dictionary<ulong, int> slots = new();

    // How many carried items sit in each slot; picking a new one takes the emptiest slot.
    private readonly int[] slotUse = new int[4];

    public CargoHold Hold { get; } = new();

    internal DroneCargo(DroneController drone, Func<DroneNavigator> getNavigator)
    {
        this.drone = drone;
        this.getNavigator = getNavigator;
    }

    /// <summary>How far this drone can collect right now, and what stops it.</summary>
    public bool TryGetCollectScope(out CollectScope scope, out string? error)
    {
        scope = default;

        if (IsShipLeaving)
        {
            error = "Not while the ship is taking off.";
            return false;
        }

        // Outside, the drone collects what is near it.
        if (!drone.IsInside)
        {
            // Outdoors there are no mapped rooms, so the scope is an area centred on the drone.
            scope = CollectScope.Around(InteriorMapper.ToVec3(drone.transform.position), 15f, 15f);
            error = null;
            return true;
        }

        // A missing navigator gives room 0. Zero or below means the room is unknown.
        int room = getNavigator()?.CurrentRoom ?? 0;
        if (room <= 0)
        {
            error = MapService.HasMap
                  ? "Don't know which room the drone is in."
                  : "There is no map of the building yet.";
            return false;
        }

        scope = CollectScope.InRoom(room);
        error = null;
        return true;
    }

    /// <summary>Everything within scope that the drone could take, whether it can carry it or not.</summary>
    public IReadOnlyList<ScrapCandidate> FindScrap(CollectScope scope)
    {
        var candidates = new List<ScrapCandidate>();

        // Once the ship is leaving nothing can be taken.
        if (IsShipLeaving)
        {
            return candidates;
        }

        // Every spawned grabbable item in the scene that the selection can find.
        foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            // Uses Unity's null check, so destroyed objects are skipped as well.
            if (item == null || !item.IsSpawned || !ScrapSelection.IsFindable(ScrapItems.GetFlags(item)))
            {
                continue;
            }

            // A room lookup is done only inside. Outside, every candidate gets room 0.
            candidates.Add(ScrapItems.ToCandidate(item, scope.IsInside));
        }

        return candidates;
    }

    public bool IsWithinReach(ulong itemId)
    {
        return ScrapItems.TryGet(itemId, out var item) && IsWithinReach(item);
    }

    public bool TryGrab(ulong itemId, out string? error)
    {
        return TryGrabCore(itemId, PickupKind.Scrap, out error);
    }

    /// <summary>Like TryGrab, for a command that may take valuable gear too.</summary>
    public bool TryGrabEquipment(ulong itemId, out string? error)
    {
        return TryGrabCore(itemId, PickupKind.Equipment, out error);
    }

    /// <summary>For the tow drone, for a disabled drone waiting to be picked up.</summary>
    public bool TryGrabTow(ulong itemId, out string? error)
    {
        if (!drone.HasTow)
        {
            error = "This drone has no tow.";
            return false;
        }
        return TryGrabCore(itemId, PickupKind.Tow, out error);
    }

    /// <summary>Whether a drone can be picked up, even if it is out of reach right now.</summary>
    public DroneTowRefusal CheckTowDrone(int droneId)
    {
        return CheckTowDrone(droneId, out _);
    }

    private DroneTowRefusal CheckTowDrone(int droneId, out DroneController? target)
    {
        // A drone never tows itself. Only this branch clears target; the later refusals return
        // with target still set.
        if (!DroneRegistry.TryGet(droneId, out target) || target == null || !target.IsSpawned || target == drone)
        {
            target = null;
            return DroneTowRefusal.NotFound;
        }
        if (!target.IsDisabled)
        {
            return DroneTowRefusal.NotDisabled;
        }
        // A drone already towed by this one passes, so re-checking the current tow is not refused.
        if (target.IsTowed && target.TowedByDroneId != DroneId)
        {
            return DroneTowRefusal.TowedByOther;
        }
        if (target.IsOnShipNow)
        {
            return DroneTowRefusal.OnShip;
        }
        return DroneTowRefusal.None;
    }

    /// <summary>Whether the drone is in the same room or close enough to go and get it.</summary>
    public bool IsDroneInRange(int droneId)
    {
        return DroneRegistry.TryGet(droneId, out var target) && target != null && RangeOf(target) != TowRange.Out;
    }

    /// <summary>
    /// The towable drone that is nearest: in the same room if inside first,
    /// then anything else within range. Zero if there is none.
    /// Drones that can't be towed at all are skipped.
    /// </summary>
    public int FindNearestTowableDrone(out bool othersOutOfRange)
    {
        othersOutOfRange = false;
        int best = 0;
        TowRange bestRange = TowRange.Out;
        float bestDistance = float.MaxValue;
        foreach (DroneController candidate in DroneRegistry.Snapshot)
        {
            if (candidate == null || CheckTowDrone(candidate.DroneId, out _) != DroneTowRefusal.None)
            {
                continue;
            }
            TowRange range = RangeOf(candidate);
            // Out-of-range drones only set the flag. They can never become the best pick.
            if (range == TowRange.Out)
            {
                othersOutOfRange = true;
                continue;
            }
            float distance = (candidate.transform.position - drone.transform.position).sqrMagnitude;
            // Relies on the TowRange order: a higher value wins, and distance breaks ties. A
            // same-room drone 12 away beats a drone 3 away that is merely near.
            if (range > bestRange || (range == bestRange && distance < bestDistance))
            {
                best = candidate.DroneId;
                bestRange = range;
                bestDistance = distance;
            }
        }
        if (best != 0)
        {
            // The flag is only reported when no drone was found.
            othersOutOfRange = false;
        }
        return best;
    }

    bool ITowDroneCargo.IsInside => drone.IsInside;

    /// <summary>How close another drone is: in the same room, within range, or out of range.</summary>
    private TowRange RangeOf(DroneController target)
    {
        if (drone.IsInside != target.IsInside)
        {
            return TowRange.Out;
        }
        // Inside, the same room counts more than being merely within range.
        if (drone.IsInside)
        {
            int room = getNavigator()?.CurrentRoom ?? 0;
            if (room > 0 && ScrapItems.RoomOf(target.transform.position) == room)
            {
                return TowRange.SameRoom;
            }
        }
        // Squares are compared, so inside a drone 15 away (225) is in range and 15.1 away (228.01)
        // is not.
        float max = drone.IsInside ? ITowDroneCargo.TowDroneRangeInside : ITowDroneCargo.TowDroneRange;
        return (target.transform.position - drone.transform.position).sqrMagnitude <= max * max
            ? TowRange.Near
            : TowRange.Out;
    }

    public bool IsDroneWithinReach(int droneId)
    {
        return DroneRegistry.TryGet(droneId, out var target) && target != null && IsWithinReach(target.transform.position);
    }

    public bool TryTowDrone(int droneId, out string? error)
    {
        if (!drone.HasTow)
        {
            error = "This drone has no tow.";
            return false;
        }
        if (IsShipLeaving)
        {
            error = "Not while the ship is taking off.";
            return false;
        }
        if (drone.IsDisabled)
        {
            error = $"Drone {DroneId} is disabled.";
            return false;
        }
        // The tow holds one drone at a time.
        if (Hold.TryGetTowed(out var already))
        {
            error = $"The tow already holds {already.Name}.";
            return false;
        }

        DroneTowRefusal refusal = CheckTowDrone(droneId, out DroneController? target);
        if (refusal != DroneTowRefusal.None || target == null)
        {
            error = Core.Tow.TowCommands.DroneRefused(refusal, droneId);
            return false;
        }
        if (!IsWithinReach(target.transform.position))
        {
            error = $"Drone {droneId} is out of reach.";
            return false;
        }

        // Remember it first: the drone only hangs from the tow while the cargo holds it.
        Hold.Add(CargoItem.ForDrone(target.NetworkObjectId, droneId));
        target.AttachToTowFromServer(drone);
        error = null;
        return true;
    }

    /// <summary>Whether the cargo is towing exactly that drone.</summary>
    internal bool IsTowing(DroneController target)
        => Hold.TryGetTowed(out CargoItem towed)
        && towed.IsDrone && towed.DroneId == target.DroneId && towed.Id == target.NetworkObjectId;

    /// <summary>Lets go of whatever the tow drone holds, and tells the player why.</summary>
    internal void DropTowedDrone(string why)
    {
        if (!Hold.TryGetTowed(out CargoItem towed) || !towed.IsDrone)
        {
            return;
        }
        // If TryDrop returns false, the player is told the drone was lost.
        bool ok = TryDrop(towed.Id, out bool inShip); // clears whatever bond the towed drone had
        Hold.Remove(towed.Id, out _);
        drone.Core?.Report(ok
            ? why + ": " + CargoText.FormatDropped(new DropSummary(0, 0, 0, 0, null, towed.Name, inShip))
            : why + ": lost " + towed.Name + " from the tow.");
    }

    /// <summary>The drone just let go of its bond to the towed drone, for whatever reason.</summary>
    internal void ForgetTowedDrone(DroneController target, string reason)
    {
        if (!IsTowing(target))
        {
            return;
        }
        Hold.Remove(target.NetworkObjectId, out CargoItem towed);
        drone.Core?.Report($"Let go of {towed.Name}: {reason}.");
    }

    /// <summary>Shared by the normal, equipment and tow pickups.</summary>
    private bool TryGrabCore(ulong itemId, PickupKind kind, out string? error)
    {
        if (IsShipLeaving)
        {
            error = "Not while the ship is taking off.";
            return false;
        }
        if (!ScrapItems.TryGet(itemId, out GrabbableObject item) || !item.IsSpawned)
        {
            error = "The item is gone.";
            return false;
        }

        string name = ScrapItems.GetName(item);
        if (Hold.Contains(itemId))
        {
            error = $"{name} is already in the cargo.";
            return false;
        }

        ScrapItemFlags flags = ScrapItems.GetFlags(item);
        ScrapRejection rejection = ScrapSelection.Check(flags, kind);
        if (rejection != ScrapRejection.None)
        {
            // A held item gets the shared "gone" text rather than the rejection name.
            error = rejection == ScrapRejection.Taken
                ? CargoText.Gone(name)
                : $"Can't take {name} ({rejection}).";
            return false;
        }

        // The tow claw holds one drone, no matter how small: it doesn't count against the load.
        bool isTow = kind == PickupKind.Tow;
        if (isTow && Hold.TryGetTowed(out var held))
        {
            error = $"The tow already holds {held.Name}.";
            return false;
        }

        float weight = ScrapItems.GetWeight(item);
        // Tow pickups skip the load check.
        if (!isTow && !Hold.Fits(weight))
        {
            error = $"{name} is too heavy ({CargoWeight.ToPounds(CargoWeight.Extra(weight))} lb, carrying {Hold.FormatLoad()}).";
            return false;
        }

        if (!IsWithinReach(item))
        {
            error = $"{name} is out of reach.";
            return false;
        }

        // Tow pickups use slot 4. The others take the least used of slots 0 to 3.
        int slot = isTow ? 4 : GetFreeSlot();

        // Record the item before touching it, so that a failed carry never strands it.
        Hold.Add(new CargoItem(itemId, name, item.scrapValue, weight, isTow));
        objects[itemId] = item;
        slots[itemId] = slot;
        if (!isTow)
        {
            // Only slots 0 to 3 are counted, matching Forget.
            slotUse[slot]++;
        }

        drone.SendCargoGrab(item, slot);
        error = null;
        return true;
    }

    /// <summary>Puts one item down where it is. False if it could not be found.</summary>
    public bool TryDrop(ulong itemId, out bool inShip)
    {
        // The entry leaves the hold before anything else is checked, so it is gone even when this
        // returns false.
        inShip = false;
        if (!Hold.Remove(itemId, out CargoItem entry))
        {
            return false;
        }

        // A towed drone is let go of by the drone itself.
        if (entry.IsDrone)
        {
            return ReleaseDrone(entry, out inShip);
        }

        objects.TryGetValue(itemId, out GrabbableObject? item);
        // Slot bookkeeping is released whether or not the drop below succeeds.
        Forget(itemId);

        if (item == null || !item.IsSpawned)
        {
            return false;
        }

        // Someone has it in their hand now: that is the clients' business, not ours.
        if (IsHeldByPlayer(item) || !CargoAnchors.IsDroneCargoAnchor(item.parentObject))
        {
            drone.SendCargoRelease(item);
            return false;
        }

        Vector3 target = GetDropTarget(item, out inShip);
        // The last flag is true only for a drop on a building floor.
        drone.SendCargoDrop(item, target, inShip, !inShip && drone.IsInside);
        return true;
    }

    /// <summary>Releases a towed drone from this drone's tow.</summary>
    private bool ReleaseDrone(CargoItem towed, out bool inShip)
    {
        inShip = false;
        // Releases only if the registered drone is still the same network object and still bound
        // to this drone. Otherwise it returns false with the entry already removed.
        if (!DroneRegistry.TryGet(towed.DroneId, out DroneController? target)
            || target == null || !target.IsSpawned || target.NetworkObjectId != towed.Id
            || target.TowedByDroneId != DroneId)
        {
            return false;
        }
        inShip = target.ReleaseFromTowFromServer(drone);
        return true;
    }

    /// <summary>Drops everything. For the drone returning and the round ending.</summary>
    internal void DropAll(string why)
    {
        if (Hold.IsEmpty)
        {
            return;
        }
        // Skips the report when nothing is carried.
        var summary = CargoDrops.DropAll(this);
        drone.Core?.Report($"{why}: {CargoText.FormatDropped(summary)}");
    }

    /// <summary>
    /// Checks that the carried items are where they should be, a few times a second.
    /// </summary>
    internal void ServerUpdate()
    {
        // nextCheck is not advanced while the hold is empty, so the first check after a grab can
        // run at once.
        if (Hold.IsEmpty || Time.time < nextCheck)
        {
            return;
        }
        nextCheck = Time.time + CheckInterval;

        // Without a tow, a towed drone can't be held.
        if (!drone.HasTow && Hold.TryGetTowed(out CargoItem towed))
        {
            bool dropped = TryDrop(towed.Id, out _);
            Hold.Remove(towed.Id, out _);
            drone.Core?.Report(dropped ? $"No tow: dropped {towed.Name}." : $"No tow: lost {towed.Name}.");
        }

        // An item is removed from the hold at most once per pass, by the first condition it meets
        // below.
        foreach (CargoItem entry in Hold.GetDropOrder())
        {
            if (entry.IsDrone)
            {
                // Towed drones are checked against the registry, not against objects or slots.
                CheckTowedDrone(entry);
                continue;
            }

            objects.TryGetValue(entry.Id, out GrabbableObject? item);

            // Destroyed, or gone away for good.
            if (item == null || !item.IsSpawned)
            {
                Hold.Remove(entry.Id, out _);
                Forget(entry.Id);
                drone.Core?.Report($"Lost {entry.Name} from the cargo.");
                continue;
            }

            // Someone else took it.
            if (!CargoAnchors.IsDroneCargoAnchor(item.parentObject))
            {
                Hold.Remove(entry.Id, out _);
                Forget(entry.Id);
                drone.SendCargoRelease(item);
                drone.Core?.Report($"{entry.Name} was taken from the cargo.");
                continue;
            }

            // Also in hand at the same moment: the player has it, the drone does not.
            if (IsHeldByPlayer(item))
            {
                Hold.Remove(entry.Id, out _);
                Forget(entry.Id);
                drone.SendCargoRelease(item);
                drone.Core?.Report($"{entry.Name} was taken from the cargo.");
            }
        }
    }

    /// <summary>Lets go of a towed drone the moment the tow stops holding it.</summary>
    private void CheckTowedDrone(CargoItem towed)
    {
        string? reason = null;
        if (!DroneRegistry.TryGet(towed.DroneId, out DroneController? target)
            || target == null || !target.IsSpawned || target.NetworkObjectId != towed.Id)
        {
            // Kept only while the target is the same network object, still disabled, and still
            // towed by this drone.
            reason = "it is gone";
        }
        else if (!target.IsDisabled)
        {
            reason = "it is back online";
            if (target.TowedByDroneId == DroneId)
            {
                // Released only when the bond is still ours, so another drone's tow is never cut.
                target.ReleaseFromTowFromServer(drone);
            }
        }
        else if (target.TowedByDroneId != DroneId)
        {
            reason = "it came loose";
        }
        if (reason == null)
        {
            return;
        }
        // Only the hold entry is removed. A towed drone never has an objects or slots record.
        Hold.Remove(towed.Id, out _);
        drone.Core?.Report($"Let go of {towed.Name}: {reason}.");
    }

    /// <summary>Close enough to reach, even when the item is above the drone (a high shelf).</summary>
    private bool IsWithinReach(GrabbableObject item)
    {
        return IsWithinReach(item.transform.position);
    }

    /// <summary>Close enough to reach, even when the spot is above the drone.</summary>
    private bool IsWithinReach(Vector3 position)
    {
        Vector3 delta = position - drone.transform.position;
        // The vertical gap is checked alone, so an item 2 up and 1.5 across is in reach (2.25 ≤
        // 2.56), while one 3 up is not.
        if (Mathf.Abs(delta.y) > GrabReachHeight)
        {
            return false;
        }

        delta.y = 0.0f;
        return delta.sqrMagnitude <= GrabReach * GrabReach;
    }

    private static bool IsShipLeaving
    {
        get
        {
            StartOfRound round = StartOfRound.Instance;
            // With no round present, everything counts as leaving and all collecting is refused.
            return round == null || round.shipIsLeaving;
        }
    }

    private static bool IsHeldByPlayer(GrabbableObject item)
    {
        // "pocketed" is how the game shows something put away in a pocket or a slot.
        return item.isHeld || item.heldByPlayerOnServer || item.isPocketed;
    }

    /// <summary>The slot carrying the fewest items right now.</summary>
    private int GetFreeSlot()
    {
        // Ties go to the lowest index. Counts of 1, 0, 0, 2 give slot 1.
        int best = 0;
        for (int index = 1; index < slotUse.Length; index++)
        {
            if (slotUse[index] < slotUse[best])
            {
                best = index;
            }
        }
        return best;
    }

    private void Forget(ulong itemId)
    {
        objects.Remove(itemId);

        if (slots.TryGetValue(itemId, out int slot))
        {
            slots.Remove(itemId);
            // Skips the tow slot 4, which was never counted.
            if (slot < slotUse.Length)
            {
                // Clamped at zero, so an extra release cannot make the count negative.
                slotUse[slot] = Math.Max(0, slotUse[slot] - 1);
            }
        }
    }

    /// <summary>
    /// Where a dropped item should end up: on the floor right there, a short way from the
    /// drone, or on the ship floor if that is where the drone is.
    /// </summary>
    private Vector3 GetDropTarget(GrabbableObject item, out bool inShip)
    {
        Vector3 drone = this.drone.transform.position;

        // From where it sits, a little around.
        Vector3 from = item.parentObject != null ? item.parentObject.position : item.transform.position;
        Vector2 spread = UnityEngine.Random.insideUnitCircle * DropSpread;
        // Uses the drone's height so the line test below runs level from the drone.
        Vector3 near = new(from.x + spread.x, drone.y, from.z + spread.y);

        StartOfRound round = StartOfRound.Instance;
        // If anything lies between the drone and that point, the item goes straight under the
        // drone instead, so it cannot land past a wall.
        if (round != null && Physics.Linecast(drone, near, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            near = drone;
        }

        Vector3 floor = item.GetItemFloorPosition(near);
        Collider? bounds = round != null ? round.shipInnerRoomBounds : null;
        // Ship drops are only possible outdoors.
        inShip = !this.drone.IsInside
              && bounds != null
              && round!.elevatorTransform != null
              && bounds.bounds.Contains(floor + Vector3.up * ShipCheckHeight);

        // The point is returned local to the elevator or the props container when one exists, and
        // in world space otherwise.
        Transform? parent = round == null ? null : inShip ? round.elevatorTransform : round.propsContainer;
        return parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>How close another drone is, the closest last.</summary>
    private enum TowRange
    {
        /// <summary>
        /// Order matters: FindNearestTowableDrone treats a higher value as closer.
        /// </summary>
        Out,
        Near,
        SameRoom,
    }
}
