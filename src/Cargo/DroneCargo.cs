/*
 * Keeps track of what a drone carries and moves it in and out of the world: loose items sit in one
 * of four cargo slots, and one extra tow load can be an item or a disabled drone. Grabs go through
 * TryGrabCore, which checks ship state, item rules, weight, reach and a clear path, then records
 * the item in Hold, the object map and the slot map before sending the grab through the drone.
 * TryDrop undoes those records and either hands the item back to whoever holds it or places it
 * near the drone. ServerUpdate regularly matches the hold against the world and reports anything
 * lost or taken.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Cargo;
using LCDrone.Core.Tow;
using LCDrone.Drone;
using LCDrone.Mapping;
using LCDrone.Navigation;
using UnityEngine;

namespace LCDrone.Cargo;

/// <summary>
/// The drone's cargo bay: what it holds, grabs and drops.
/// 
/// Grabbing is decided mostly in the ground plane: the item has to be close by across the
/// ground and within a limited height of the drone.
/// </summary>
internal sealed class DroneCargo : IDroneCargo, IEquipmentDroneCargo, ITowDroneCargo
{
    private readonly DroneController drone;
    private int DroneId => drone.DroneId;
    private readonly Func<DroneNavigator> getNavigator;
    /// <summary>
    /// Live item objects by network id, kept next to Hold so drops and checks can reach the object
    /// itself; entries leave only through Forget.
    /// </summary>
    private readonly Dictionary<ulong, GrabbableObject> objects = new();
    /// <summary>
    /// The slot each grabbed item was placed in; tow loads are given slot 4, which lies outside
    /// slotUse.
    /// </summary>
    private readonly Dictionary<ulong, int> slots = new();
    /// <summary>
    /// Item count per cargo slot: GetFreeSlot picks the emptiest slot, and Forget counts down
    /// without going below zero.
    /// </summary>
    private readonly int[] slotUse = new int[4];
    /// <summary>
    /// Time.time after which ServerUpdate may run its next check.
    /// </summary>
    private float nextCheck;

    /// <summary>
    /// Horizontal reach, compared squared against the ground-plane offset in IsWithinReach.
    /// </summary>
    internal const float GrabReach = 1.6f;
    internal const float GrabReachHeight = 2.5f;
    /// <summary>
    /// Radius of the random offset in GetDropTarget, so items dropped together don't land on one
    /// point.
    /// </summary>
    private const float DropSpread = 0.3f;
    private const float CheckInterval = 0.25f;

    /// <summary>How far above the floor the ship's interior bounds are checked.</summary>
    private const float ShipCheckHeight = 0.5f;

    public CargoHold Hold { get; } = new();

    internal DroneCargo(DroneController drone, Func<DroneNavigator> getNavigator)
    {
        this.drone = drone;
        this.getNavigator = getNavigator;
    }

    // --- Finding and grabbing ---

    /// <summary>Scope = the interior room the drone is in right now, or a radius around it outside.</summary>
    public bool TryGetCollectScope(out CollectScope scope, out string error)
    {
        // Outside the building, the scope is built around the drone's position with both limits
        // set to 15. Inside, it needs the navigator's current room, and a room of zero or less
        // counts as unknown. The error then distinguishes a missing map from a drone that can't be
        // placed.
        scope = default;
        if (IsShipLeaving) { error = "Not while the ship is taking off."; return false; }

        if (!drone.IsInside)
        {
            scope = CollectScope.Around(InteriorMapper.ToVec3(drone.transform.position), 15f, 15f);
            error = null;
            return true;
        }

        int room = getNavigator()?.CurrentRoom ?? 0;
        if (room <= 0)
        {
            error = MapService.HasMap ? "Don't know which room the drone is in." : "There is no map of the building yet.";
            return false;
        }

        scope = CollectScope.InRoom(room);
        error = null;
        return true;
    }

    /// <summary>Every findable item. A snapshot: it goes stale while the menu is open.</summary>
    public IReadOnlyList<ScrapCandidate> FindScrap(CollectScope scope)
    {
        // The loop does not narrow the items to the scope. Only the scope's IsInside flag reaches
        // each candidate, and the item flags alone decide what is findable. The list is empty
        // while the ship leaves or when StartOfRound is missing.
        var found = new List<ScrapCandidate>();
        if (IsShipLeaving) return found;

        foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item == null || !item.IsSpawned) continue;
            var flags = ScrapItems.GetFlags(item);
            if (!ScrapSelection.IsFindable(flags)) continue;
            found.Add(ScrapItems.ToCandidate(item, scope.IsInside));
        }
        return found;
    }

    /// <summary>Does this item lie within reach, with a clear way to pick it up?</summary>
    public bool IsWithinReach(ulong itemId)
    {
        // The item must exist, lie within ground-plane reach and have a clear pickup path from the
        // drone's current position.
        return ScrapItems.TryGet(itemId, out var item)
            && IsWithinReach(item.transform.position)
            && ScrapItems.HasClearPickupPath(item, drone.transform.position);
    }

    /// <inheritdoc cref="IDroneCargo.TryGrab"/>
    public bool TryGrab(ulong itemId, out string error) =>
        TryGrabCore(itemId, PickupKind.Scrap, out error);

    public bool TryGrabEquipment(ulong itemId, out string error) =>
        TryGrabCore(itemId, PickupKind.Equipment, out error);

    public bool TryGrabTow(ulong itemId, out string error)
    {
        // A tow grab is refused without a tow before any other check runs.
        if (!drone.HasTow) { error = "This drone has no tow."; return false; }
        return TryGrabCore(itemId, PickupKind.Tow, out error);
    }

    public DroneTowRefusal CheckTowDrone(int droneId) => CheckTowDrone(droneId, out _);

    private DroneTowRefusal CheckTowDrone(int droneId, out DroneController target)
    {
        // Refusals are tested in a fixed order, so a drone that is both enabled and on the ship
        // reports NotDisabled. A drone already on this drone's own tow is not refused as
        // TowedByOther, and a drone can never target itself.
        if (!DroneRegistry.TryGet(droneId, out target) || target == null || !target.IsSpawned || target == drone)
        {
            target = null;
            return DroneTowRefusal.NotFound;
        }
        if (!target.IsDisabled) return DroneTowRefusal.NotDisabled;
        if (target.IsTowed && target.TowedByDroneId != DroneId) return DroneTowRefusal.TowedByOther;
        if (target.IsOnShipNow) return DroneTowRefusal.OnShip;
        return DroneTowRefusal.None;
    }

    /// <summary>Is the disabled drone within tow range right now?</summary>
    public bool IsDroneInRange(int droneId)
    {
        // In range means the same room, or the Near radius from RangeOf. Unlike CheckTowDrone,
        // this ignores whether the drone may be towed at all.
        return DroneRegistry.TryGet(droneId, out var target)
            && target != null
            && RangeOf(target) != TowRange.Out;
    }

    /// <inheritdoc cref="ITowDroneCargo.FindNearestTowableDrone"/>
    public int FindNearestTowableDrone(out bool othersOutOfRange)
    {
        // Picks the towable drone with the best TowRange, then the shortest distance. For example,
        // drone A in the same room 10 units away beats drone B that is only Near at 3 units,
        // because SameRoom ranks above Near. The method returns 0 when no drone qualifies.
        othersOutOfRange = false;
        var best = 0;
        var bestRange = TowRange.Out;
        var bestDistance = float.MaxValue;

        foreach (var target in DroneRegistry.Snapshot)
        {
            if (target == null || CheckTowDrone(target.DroneId, out _) != DroneTowRefusal.None) continue;

            var range = RangeOf(target);
            if (range == TowRange.Out) { othersOutOfRange = true; continue; }

            var distance = (target.transform.position - drone.transform.position).sqrMagnitude;
            if (range > bestRange || (range == bestRange && distance < bestDistance))
            {
                best = target.DroneId;
                bestRange = range;
                bestDistance = distance;
            }
        }

        if (best != 0) othersOutOfRange = false;   // something is within reach, the rest don't matter
        return best;
    }

    bool ITowDroneCargo.IsInside => drone.IsInside;

    private TowRange RangeOf(DroneController target)
    {
        // One can get at the other only when both are inside or both are outside.
        if (drone.IsInside != target.IsInside) return TowRange.Out;

        // Inside the building, sharing the navigator's current room ranks best whatever the
        // distance, but only when that room number is above zero.
        if (drone.IsInside
            && getNavigator()?.CurrentRoom is int room and > 0
            && ScrapItems.RoomOf(target.transform.position) == room)
        {
            return TowRange.SameRoom;
        }

        // Otherwise a plain distance test applies: 15 units inside and 50 outside, compared
        // squared. A drone 12 units away inside gives 144 ≤ 225 and counts as Near.
        float radius = drone.IsInside ? ITowDroneCargo.TowDroneRangeInside : ITowDroneCargo.TowDroneRange;
        return (target.transform.position - drone.transform.position).sqrMagnitude <= radius * radius
            ? TowRange.Near
            : TowRange.Out;
    }

    /// <summary>
    /// Only tells whether the other drone lies within reach; TryTowDrone judges it properly.
    /// </summary>
    public bool IsDroneWithinReach(int droneId)
    {
        // Uses the same ground-plane reach as item grabs.
        return DroneRegistry.TryGet(droneId, out var target) && target != null
            && IsWithinReach(target.transform.position);
    }

    /// <summary>Makes the disabled drone take hold of the tow and start being pulled around.</summary>
    public bool TryTowDrone(int droneId, out string error)
    {
        // Every check runs before the hold is touched, so a refusal leaves no half-made entry. The
        // target is added to Hold and told to attach only after all checks pass.
        if (!drone.HasTow) { error = "This drone has no tow."; return false; }
        if (IsShipLeaving) { error = "Not while the ship is taking off."; return false; }
        if (drone.IsDisabled) { error = $"Drone {DroneId} is disabled."; return false; }

        if (Hold.TryGetTowed(out var already))
        {
            error = $"The tow already holds {already.Name}.";
            return false;
        }

        var refusal = CheckTowDrone(droneId, out var target);
        if (refusal != DroneTowRefusal.None || target == null) { error = TowCommands.DroneRefused(refusal, droneId); return false; }
        if (!IsWithinReach(target.transform.position)) { error = $"Drone {droneId} is out of reach."; return false; }

        // The entry records both the target's network object id and its drone id; IsTowing and
        // ReleaseDrone later require both to match.
        Hold.Add(CargoItem.ForDrone(target.NetworkObjectId, droneId));
        target.AttachToTowFromServer(drone);
        error = null;
        return true;
    }

    /// <summary>Is this drone the one in the tow?</summary>
    internal bool IsTowing(DroneController target) =>
        Hold.TryGetTowed(out var towed)
        && towed.IsDrone && towed.DroneId == target.DroneId && towed.Id == target.NetworkObjectId;

    /// <summary>Lets go of the towed drone, if there is one, and reports it.</summary>
    internal void DropTowedDrone(string why)
    {
        // Acts only on a drone in the tow and leaves a towed item alone. The report uses an
        // otherwise empty DropSummary that carries just the drone's name and whether it ended up
        // in the ship.
        if (!Hold.TryGetTowed(out var towed) || !towed.IsDrone) return;

        bool dropped = TryDrop(towed.Id, out var inShip);
        Hold.Remove(towed.Id, out _);
        drone.Core?.Report(dropped
            ? $"{why}: {CargoText.FormatDropped(new DropSummary(0, 0, 0, 0, null, towed.Name, inShip))}"
            : $"{why}: lost {towed.Name} from the tow.");
    }

    /// <summary>
    /// Forgets a towed drone that has already been let go of on the other drone's side.
    /// Does nothing for anything else.
    /// </summary>
    internal void ForgetTowedDrone(DroneController target, string reason)
    {
        // Only removes the hold entry and reports it; nothing is sent back to the target.
        if (!IsTowing(target)) return;
        Hold.Remove(target.NetworkObjectId, out var towed);
        drone.Core?.Report($"Let go of {towed.Name}: {reason}.");
    }

    private bool TryGrabCore(ulong itemId, PickupKind kind, out string error)
    {
        // Checks run in this order: ship state, existence, duplicate, item rules, tow capacity,
        // weight, reach, clear path. The first failure becomes the error.
        if (IsShipLeaving) { error = "Not while the ship is taking off."; return false; }
        if (!ScrapItems.TryGet(itemId, out var item) || !item.IsSpawned) { error = "The item is gone."; return false; }

        var name = ScrapItems.GetName(item);
        if (Hold.Contains(itemId)) { error = $"{name} is already in the cargo."; return false; }

        // The rules for what may be taken are in the core.
        var flags = ScrapItems.GetFlags(item);
        var check = ScrapSelection.Check(flags, kind);
        if (check != ScrapRejection.None)
        {
            // Taken gets its own wording; any other rejection shows the enum value's name.
            error = check == ScrapRejection.Taken
                ? CargoText.Gone(name)
                : $"Can't take {name} ({check}).";
            return false;
        }

        bool tow = kind == PickupKind.Tow;
        if (tow && Hold.TryGetTowed(out var already)) { error = $"The tow already holds {already.Name}."; return false; }

        // What hangs on the tow doesn't count towards the weight.
        var weight = ScrapItems.GetWeight(item);
        if (!tow && !Hold.Fits(weight))
        {
            error = $"{name} is too heavy ({CargoWeight.ToPounds(CargoWeight.Extra(weight))} lb, carrying {Hold.FormatLoad()}).";
            return false;
        }

        if (!IsWithinReach(item.transform.position)) { error = $"{name} is out of reach."; return false; }

        // Reach ignores walls and props, so check that the drone can actually get to the item.
        if (!ScrapItems.HasClearPickupPath(item, drone.transform.position))
        {
            error = $"Can't reach {name}: the pickup is blocked.";
            return false;
        }

        // Tow loads get slot 4, past slotUse's four entries, so they never raise a slot count.
        // Every other item takes the least-used slot.
        int slot = tow ? 4 : GetFreeSlot();
        Hold.Add(new CargoItem(itemId, name, item.scrapValue, weight, tow));
        objects[itemId] = item;
        slots[itemId] = slot;
        if (!tow) slotUse[slot]++;

        drone.SendCargoGrab(item, slot);   // which physical slot the item lies in, chosen above
        error = null;
        return true;
    }

    /// <summary>
    /// Drops a grabbed item to the floor near the drone, or lets go of the towed drone.
    /// Tells whether it ended up inside the ship.
    /// </summary>
    public bool TryDrop(ulong itemId, out bool inShip)
    {
        inShip = false;

        if (!Hold.Remove(itemId, out var cargoItem)) return false;   // already gone

        if (cargoItem.IsDrone) return ReleaseDrone(cargoItem, out inShip);

        // The object is looked up before Forget clears the maps, so the slot is freed even when
        // the item has vanished.
        objects.TryGetValue(itemId, out var item);
        Forget(itemId);

        if (item == null || !item.IsSpawned) return false;

        // Someone took it out of the cargo: leave it with them.
        if (IsHeldByPlayer(item) || !CargoAnchors.IsDroneCargoAnchor(item.parentObject))
        {
            drone.SendCargoRelease(item);
            return false;
        }

        Vector3 target = GetDropTarget(item, out inShip);
        // The last argument is true only when the drop lands outside the ship while the drone is
        // inside the building.
        drone.SendCargoDrop(item, target, inShip, !inShip && drone.IsInside);
        return true;
    }

    private bool ReleaseDrone(CargoItem towed, out bool inShip)
    {
        inShip = false;

        // All of these must hold for the drone to still be on this tow. Otherwise the entry,
        // already removed by TryDrop, is simply gone and false is returned.
        if (!DroneRegistry.TryGet(towed.DroneId, out var target) || target == null || !target.IsSpawned
            || target.NetworkObjectId != towed.Id || target.TowedByDroneId != DroneId)
        {
            return false;   // gone already
        }

        // The target handles its own release and returns whether it landed in the ship.
        inShip = target.ReleaseFromTowFromServer(drone);
        return true;
    }

    /// <summary>Empties the cargo and reports what was dropped.</summary>
    internal void DropAll(string why)
    {
        // An empty hold produces no report.
        if (Hold.IsEmpty) return;
        var summary = CargoDrops.DropAll(this);

        drone.Core?.Report($"{why}: {CargoText.FormatDropped(summary)}");
    }

    internal void ServerUpdate()
    {
        // Runs at most once every CheckInterval (0.25 s), and not at all while the hold is empty.
        if (Hold.IsEmpty || Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;

        // Without a tow, whatever hangs on it has to go.
        if (!drone.HasTow && Hold.TryGetTowed(out var orphan))
        {
            bool dropped = TryDrop(orphan.Id, out _);
            Hold.Remove(orphan.Id, out _);
            drone.Core?.Report(dropped ? $"No tow: dropped {orphan.Name}." : $"No tow: lost {orphan.Name}.");
        }

        // For each entry, the checks are whether the item is gone, no longer on a drone cargo
        // anchor, or held by a player. The first that applies removes the entry, frees its slot
        // and reports it.
        foreach (var cargoItem in Hold.GetDropOrder())
        {
            if (cargoItem.IsDrone) { CheckTowedDrone(cargoItem); continue; }

            objects.TryGetValue(cargoItem.Id, out var item);
            if (item == null || !item.IsSpawned)
            {
                Hold.Remove(cargoItem.Id, out _);
                Forget(cargoItem.Id);
                drone.Core?.Report($"Lost {cargoItem.Name} from the cargo.");
                continue;
            }

            if (!CargoAnchors.IsDroneCargoAnchor(item.parentObject))
            {
                Hold.Remove(cargoItem.Id, out _);
                Forget(cargoItem.Id);
                drone.SendCargoRelease(item);
                drone.Core?.Report($"{cargoItem.Name} was taken from the cargo.");
                continue;
            }

            // Someone picked it up while it was in the cargo: leave it with them
            if (IsHeldByPlayer(item))
            {
                Hold.Remove(cargoItem.Id, out _);
                Forget(cargoItem.Id);
                drone.SendCargoRelease(item);
                drone.Core?.Report($"{cargoItem.Name} was taken from the cargo.");
            }
        }
    }

    private void CheckTowedDrone(CargoItem towed)
    {
        // A towed drone is let go of when it has vanished or its network object changed, when it
        // came back online, or when another drone tows it. Only the back-online case needs a
        // release from here, and only while this drone still holds it.
        string lost = null;

        if (!DroneRegistry.TryGet(towed.DroneId, out var target) || target == null || !target.IsSpawned
            || target.NetworkObjectId != towed.Id)
        {
            lost = "it is gone";
        }
        else if (!target.IsDisabled)
        {
            lost = "it is back online";
            if (target.TowedByDroneId == DroneId) target.ReleaseFromTowFromServer(drone);
        }
        else if (target.TowedByDroneId != DroneId)
        {
            lost = "it came loose";
        }

        if (lost == null) return;

        Hold.Remove(towed.Id, out _);
        drone.Core?.Report($"Let go of {towed.Name}: {lost}.");
    }

    // --- Helpers ---

    /// <summary>
    /// Reach is judged across the ground, with a separate, larger limit on the height
    /// difference.
    /// </summary>
    private bool IsWithinReach(Vector3 position)
    {
        // Height is checked first, on its own. An item 1 unit across on both x and z and 2 units
        // up passes: |y| 2 ≤ 2.5 and 1 + 1 = 2 ≤ 2.56. At 1.2 and 1.2 across, 2.88 > 2.56 and it
        // fails.
        Vector3 offset = position - drone.transform.position;
        if (Mathf.Abs(offset.y) > GrabReachHeight) return false;

        offset.y = 0f;
        return offset.sqrMagnitude <= GrabReach * GrabReach;
    }

    private static bool IsShipLeaving
    {
        get
        {
            // A missing StartOfRound counts as leaving, so grabs, tows and searches are all
            // refused until it exists.
            var start = StartOfRound.Instance;
            return start == null || start.shipIsLeaving;
        }
    }

    private static bool IsHeldByPlayer(GrabbableObject item) =>
        item.isHeld || item.heldByPlayerOnServer || item.isPocketed;

    private int GetFreeSlot()
    {
        // Picks the slot with the fewest items, and ties go to the lowest index: counts {1,0,1,0}
        // give slot 1.
        int best = 0;
        for (int i = 1; i < slotUse.Length; i++)
            if (slotUse[i] < slotUse[best]) best = i;
        return best;
    }

    private void Forget(ulong itemId)
    {
        objects.Remove(itemId);
        // Slots outside slotUse, such as the tow's slot 4, have no count to lower.
        if (!slots.TryGetValue(itemId, out int slot)) return;
        slots.Remove(itemId);
        if (slot < slotUse.Length) slotUse[slot] = Math.Max(0, slotUse[slot] - 1);
    }

    private Vector3 GetDropTarget(GrabbableObject item, out bool inShip)
    {
        Vector3 origin = drone.transform.position;
        // The drop spot starts from the item's parent (its cargo anchor) when it has one, and
        // stays at the drone's height for the wall test.
        Vector3 itemPosition = item.parentObject != null ? item.parentObject.position : item.transform.position;

        // A little apart from the others: several can end up in the same spot at once.
        Vector2 spread = UnityEngine.Random.insideUnitCircle * DropSpread;
        Vector3 goal = new(itemPosition.x + spread.x, origin.y, itemPosition.z + spread.y);
        var start = StartOfRound.Instance;
        if (start != null
            && Physics.Linecast(origin, goal, start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            goal = origin;   // the spot is behind a wall; just drop it under the drone
        }

        // The floor under that spot.
        Vector3 floor = item.GetItemFloorPosition(goal);

        // The ship test applies only when the drone is outside the building. It probes half a unit
        // above the floor point against the ship's inner room bounds.
        Collider room = start != null ? start.shipInnerRoomBounds : null;
        inShip = !drone.IsInside && room != null && start.elevatorTransform != null
                 && room.bounds.Contains(floor + Vector3.up * ShipCheckHeight);

        var parent = start == null
            ? null
            : (inShip ? start.elevatorTransform : start.propsContainer);

        // The point is returned in the elevator's local space when it is in the ship, and in the
        // props container's space otherwise. It stays in world space when that transform or
        // StartOfRound is missing.
        return parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>
    /// Larger values are better tow candidates; FindNearestTowableDrone compares them with &gt;.
    /// </summary>
    private enum TowRange
    {
        Out = 0,
        Near = 1,
        SameRoom = 2,
    }
}
