using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core.Cargo;

/// <summary>
/// What a drone remembers of the scrap it carries, and how full that can get. Safe outside the
/// game; the items themselves are replicated game objects owned by the carrier's control layer.
/// </summary>
public sealed class CargoHold
{
    /// <summary>The default carry limit, in pounds.</summary>
    public const int BaseMaxPounds = 50;

    /// <summary>How many items the cargo listing names before it counts the rest.</summary>
    public const int ListedItems = 8;

    public IReadOnlyList<CargoItem> Items => items;
    public int Count => items.Count;
    public bool IsEmpty => items.Count == 0;

    /// <summary>Sum of drag units of what is in the hold; a tow is not counted.</summary>
    public float ExtraWeight => items.Where(item => !item.Towed).Sum(item => item.ExtraWeight);
    public int Pounds => CargoWeight.ToPounds(ExtraWeight);
    /// <summary>
    /// Unlike ExtraWeight, this includes the tow. A towed drone is worth 0.
    /// </summary>
    public int TotalValue => items.Sum(item => item.Value);

    public bool IsTowing
    {
        get => TryGetTowed(out _);
    }

    public event Action Changed;

    /// <summary>Whether an item weighing this much would fit on top of what is carried.</summary>
    public bool Fits(float weight) =>
        CargoWeight.IsWithin(ExtraWeight + CargoWeight.Extra(weight), MaxPounds);

    public bool Contains(ulong id) => IndexOf(id) >= 0;

    public bool Add(CargoItem item)
    {
        // Ids are unique in the hold, and at most one item is towed at a time.
        if (Contains(item.Id) || (item.Towed && IsTowing))
        {
            return false;
        }

        items.Add(item);
        // Changed fires only when the list actually changed. A refused add or a missing id raises
        // nothing.
        Changed?.Invoke();
        return true;
    }

    public bool Remove(ulong id, out CargoItem item)
    {
        int index = IndexOf(id);
        if (index < 0)
        {
            item = default;
            return false;
        }

        item = items[index];
        items.RemoveAt(index);
        Changed?.Invoke();
        return true;
    }

    public bool TryGet(ulong id, out CargoItem item)
    {
        int index = IndexOf(id);
        item = index < 0 ? default : items[index];
        return index >= 0;
    }

    /// <summary>Whether the carried tow is another mod drone, and its id. 0 if not.</summary>
    public bool TryGetTowedDrone(out int droneId)
    {
        // A scrap tow has DroneId 0, so this returns false for it.
        droneId = TryGetTowed(out var item) ? item.DroneId : 0;
        return droneId > 0;
    }

    public bool TryGetTowed(out CargoItem item)
    {
        // Add allows only one towed item, so the first match is the only one.
        foreach (var candidate in items)
        {
            if (candidate.Towed)
            {
                item = candidate;
                return true;
            }
        }

        item = default;
        return false;
    }

    /// <summary>The newest item: what a single drop takes.</summary>
    public bool TryGetLast(out CargoItem item)
    {
        if (items.Count == 0)
        {
            item = default;
            return false;
        }

        // Items are appended, so the last entry is the newest.
        item = items[^1];
        return true;
    }

    /// <summary>Everything, newest first: the order a drop of all takes.</summary>
    public CargoItem[] GetDropOrder()
    {
        // This is a copy, so callers may remove from the hold while walking it.
        var copy = items.ToArray();
        Array.Reverse(copy);
        return copy;
    }

    public string FormatLoad() => $"{Pounds}/{MaxPounds} lb";

    /// <summary>
    /// What the drone carries, for the player to read. A tow is listed apart from the hold.
    /// </summary>
    public string Format()
    {
        var inHold = items.Where(item => !item.Towed).ToList();
        string tow = TryGetTowed(out var towed)
            ? towed.IsDrone ? $" Towing: {towed.Name}." : $" Towing: {towed.Name} ({towed.Value})."
            : "";
        if (inHold.Count == 0)
        {
            return $"Cargo: empty ({FormatLoad()}).{tow}";
        }

        // Only items in the hold are listed. For example, 11 items give 8 names then "and 3 more".
        var listed = inHold.Take(ListedItems)
            .Select(item => $"{item.Name} ({item.Value})");
        string text = string.Join(", ", listed);
        if (inHold.Count > ListedItems)
        {
            text += $" and {inHold.Count - ListedItems} more";
        }

        return $"Cargo: {text} - {FormatLoad()}.{tow}";
    }

    /// <summary>
    /// What the drone is doing with what it carries, for status lines. A tow is named apart
    /// from the items in the hold.
    /// </summary>
    public string FormatStatusSuffix()
    {
        int held = items.Count(item => !item.Towed);
        string carrying = held == 0 ? "" : $", carrying {CargoText.Items(held)} ({FormatLoad()})";
        return TryGetTowed(out var towed)
            ? carrying + ", towing " + towed.Name
            : carrying;
    }

    private int IndexOf(ulong id)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }

    private readonly List<CargoItem> items = new();

    /// <summary>
    /// How much the drone can pick up. Mutable, so an upgrade can make a drone carry more
    /// than the default.
    /// </summary>
    public int MaxPounds { get; set; } = BaseMaxPounds;
}
