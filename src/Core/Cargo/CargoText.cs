namespace LCDrone.Core.Cargo;

/// <summary>
/// The cargo commands' words. Drone and LCD answer the same command, so the words are shared
/// and said the same way by both.
/// </summary>
public static class CargoText
{
    public const string NothingCarried = "The drone isn't carrying anything.";
    public const string NothingToCollect = "No scrap to collect.";

    public static string Unreachable(int count) => "Skipped " + Items(count) + " that could not be reached.";

    /// <summary>One item, or a count of items.</summary>
    public static string Items(int count) => count == 1 ? "1 item" : $"{count} items";

    public static string FormatCollected(int collected, int skipped, int tooHeavy, CargoHold hold)
    {
        if (collected > 0)
        {
            // Collecting something while other items were too heavy means the hold filled up.
            return tooHeavy > 0
                ? "Collected " + Items(collected) + ", full: " + hold.FormatLoad() + "."
                : "Collected " + Items(collected) + " (" + hold.FormatLoad() + ").";
        }

        if (tooHeavy > 0)
        {
            // With an empty hold, nothing could fit at all, so the message names the limit instead
            // of the load.
            return hold.IsEmpty
                ? $"Too heavy to carry (max {hold.MaxPounds} lb)."
                : "Full: " + hold.FormatLoad() + ".";
        }

        return skipped > 0
            ? "Collected nothing, skipped " + Items(skipped) + "."
            : CargoText.NothingToCollect;
    }

    /// <summary>
    /// Nothing fits: either the hold is empty (the item is simply heavier than the drone's
    /// whole capacity) or it is full. The player needs the number saying which.
    /// </summary>
    public static string FormatTooHeavy(ScrapCandidate next, int tooHeavy, CargoHold hold)
    {
        string text = $"{next.Name} ({CargoWeight.ToPounds(CargoWeight.Extra(next.Weight))} lb)";
        bool several = tooHeavy > 1;
        if (several)
        {
            text += $" and {tooHeavy - 1} more";
        }

        if (hold.IsEmpty)
        {
            return text + (several ? " are" : " is") + " too heavy.";
        }

        // Pounds is rounded, so "left" can be 0 before the exact limit is reached. At 0 the amount
        // is left out. For example, max 50 with 42 carried gives "in the 8 lb left".
        int left = System.Math.Max(0, hold.MaxPounds - hold.Pounds);
        return text + (several ? " don't" : " doesn't") + " fit"
            + (left > 0 ? $" in the {left} lb left" : "") + ".";
    }

    public static string FormatDropped(DropSummary drop)
    {
        if (drop.DroneName == null)
        {
            return FormatDroppedItems(drop);
        }

        string tow = drop.DroneName + (drop.DroneInShip ? " in the ship" : "") + ".";
        // With no items landed, the tow is named alone. If items were lost, the message says the
        // cargo is gone first.
        return drop.Dropped == 0
            ? (drop.Lost > 0 ? "The cargo is gone; dropped " + tow : "Dropped " + tow)
            : FormatDroppedItems(drop) + " Dropped " + tow;
    }

    static string FormatDroppedItems(DropSummary drop)
    {
        if (drop.Dropped == 0)
        {
            return drop.Lost > 0 ? "The cargo is gone." : NothingCarried;
        }

        // A single landed item is named. Several are counted.
        string name = drop.Dropped == 1 ? (drop.FirstName ?? "1 item") : Items(drop.Dropped);
        return drop.InShip == 0
            ? "Dropped " + name + "."
            : drop.InShip == drop.Dropped
                ? $"Dropped {name} in the ship ({drop.InShipValue} value)."
                : $"Dropped {name}, {drop.InShip} in the ship ({drop.InShipValue} value).";
    }

    public static string FormatDelivered(DropSummary drop)
    {
        // Only a drop where every landed item is in the ship counts as a delivery. Dropping
        // nothing never does.
        bool inShip = drop.Dropped > 0 && drop.InShip == drop.Dropped;
        if (drop.DroneName == null)
        {
            // Anything short of a full delivery falls back to the drop wording.
            return inShip
                ? $"Delivered {Items(drop.Dropped)} ({drop.InShipValue} value)."
                : FormatDropped(drop);
        }

        // A drone left outside the ship, or anything lost or left outside, is not a delivery.
        if (!drop.DroneInShip || drop.Lost > 0 || (drop.Dropped > 0 && !inShip))
        {
            return FormatDropped(drop);
        }

        return drop.Dropped == 0
            ? "Delivered " + drop.DroneName + "."
            : $"Delivered {Items(drop.Dropped)} ({drop.InShipValue} value) and {drop.DroneName}.";
    }

    public static string Gone(string name) => $"{name} is gone or taken.";

    public static string Skipped(string name, string reason) => $"Skipped {name}: {reason}";
}
