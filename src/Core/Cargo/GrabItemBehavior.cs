/*
 * Takes one item synchronously in OnStart, so the step settles as soon as it starts. The pickup
 * kind chooses the cargo call (tow, equipment or plain grab), and its result becomes Succeed or
 * Fail.
 */
using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Picks up one item the drone is already next to. Failing means the drone didn't take it.
/// </summary>
public sealed class GrabItemBehavior : DroneBehavior
{
    private readonly IDroneCargo cargo;

    public ulong ItemId { get; }
    public string ItemName { get; }
    public PickupKind Kind { get; }

    /// <param name="allowEquipment">True only when the player said yes to picking this up.</param>
    public GrabItemBehavior(IDroneCargo cargo, ulong itemId, string itemName, bool allowEquipment = false)
        : this(cargo, itemId, itemName, allowEquipment ? PickupKind.Equipment : PickupKind.Scrap)
    {
    }

    public GrabItemBehavior(IDroneCargo cargo, ulong itemId, string itemName, PickupKind kind)
        : base("grab " + itemName)
    {
        this.cargo = cargo;
        ItemId = itemId;
        ItemName = itemName;
        Kind = kind;
    }

    protected override void OnStart()
    {
        bool ok;
        string error;
        // Tow needs a cargo that implements ITowDroneCargo; any other cargo fails with a fixed
        // message.
        if (Kind == PickupKind.Tow)
        {
            if (cargo is ITowDroneCargo towCargo)
            {
                ok = towCargo.TryGrabTow(ItemId, out error);
            }
            else
            {
                ok = false;
                error = "This drone can't tow.";
            }
        }
        else if (Kind == PickupKind.Equipment && cargo is IEquipmentDroneCargo equipmentCargo)
        {
            ok = equipmentCargo.TryGrabEquipment(ItemId, out error);
        }
        else
        {
            // Both Scrap and Equipment on a cargo without IEquipmentDroneCargo use the plain
            // TryGrab.
            ok = cargo.TryGrab(ItemId, out error);
        }

        if (ok)
        {
            Succeed();
        }
        else
        {
            // A null error falls back to a message naming the item.
            Fail(error ?? "Couldn't pick up " + ItemName + ".");
        }
    }
}
