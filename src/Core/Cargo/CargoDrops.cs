using System.Collections.Generic;

namespace LCDrone.Core.Cargo;

/// <summary>
/// What dropping changed: how much went in the ship and what the rest are worth. Shared by
/// the drone and the LCD so both report the same way.
/// </summary>
public readonly struct DropSummary
{
    public int Dropped { get; }
    public int InShip { get; }
    public int InShipValue { get; }

    /// <summary>Items that left the hold but could not land anywhere.</summary>
    public int Lost { get; }

    /// <summary>The name of the first item dropped.</summary>
    public string FirstName { get; }

    public string DroneName { get; }
    public bool DroneInShip { get; }

    public DropSummary(int dropped, int inShip, int inShipValue, int lost, string firstName,
        string droneName = null, bool droneInShip = false)
    {
        Dropped = dropped;
        InShip = inShip;
        InShipValue = inShipValue;
        Lost = lost;
        FirstName = firstName;
        DroneName = droneName;
        // Without a drone name, DroneInShip is always false, whatever is passed.
        DroneInShip = droneName != null && droneInShip;
    }

    public override string ToString()
    {
        string tow = DroneName == null ? "" : $", let go of {DroneName}{(DroneInShip ? " in the ship" : "")}";
        return $"dropped {Dropped} ({InShip} in the ship, {InShipValue} value), lost {Lost}{tow}";
    }
}

/// <summary>
/// How cargo leaves the hold. Last-in, first-out: the newest item is the one a single drop
/// takes.
/// </summary>
public static class CargoDrops
{
    /// <summary>
    /// Drops the newest item that lands. An item that falls nowhere is discarded rather than
    /// left where the next drop counts it again.
    /// </summary>
    public static DropSummary DropLast(IDroneCargo cargo)
    {
        var tally = new Tally();
        // Keeps going only while drops fail. A failed item is removed and counted as lost. For
        // example, with a hold of a, b, c where c lands nowhere, c is discarded and b drops,
        // giving Dropped 1 and Lost 1.
        while (cargo.Hold.TryGetLast(out var item) && !tally.Drop(cargo, item))
        {
        }
        return tally.ToSummary();
    }

    public static DropSummary DropAll(IDroneCargo cargo)
    {
        var tally = new Tally();
        // GetDropOrder returns a copy, so removing items from the hold inside this loop is fine.
        foreach (var item in cargo.Hold.GetDropOrder())
        {
            tally.Drop(cargo, item);
        }

        return tally.ToSummary();
    }

    /// <summary>The tow only.</summary>
    public static DropSummary DropTowed(IDroneCargo cargo)
    {
        var tally = new Tally();
        if (cargo.Hold.TryGetTowed(out var item))
        {
            tally.Drop(cargo, item);
        }

        return tally.ToSummary();
    }

    sealed class Tally
    {
        public int Dropped;
        public int InShip;
        public int InShipValue;
        public int Lost;
        public string FirstName;
        public string DroneName;
        public bool DroneInShip;

        public bool Drop(IDroneCargo cargo, CargoItem item)
        {
            bool droppedItem = cargo.TryDrop(item.Id, out bool inShip);
            // The item leaves the hold whether or not it landed, so a failed drop is never
            // retried.
            cargo.Hold.Remove(item.Id, out _);
            if (!droppedItem)
            {
                Lost++;
                return false;
            }

            // A drone in tow is recorded only by name. It adds nothing to Dropped, InShip or the
            // value.
            if (item.IsDrone)
            {
                DroneName = item.Name;
                DroneInShip = inShip;
                return true;
            }

            Dropped++;
            // This is the first item that lands in drop order, which means the newest one.
            if (FirstName == null)
            {
                FirstName = item.Name;
            }

            if (inShip)
            {
                InShip++;
                InShipValue += item.Value;
            }

            return true;
        }

        public DropSummary ToSummary() =>
            new(Dropped, InShip, InShipValue, Lost, FirstName, DroneName, DroneInShip);
    }
}
