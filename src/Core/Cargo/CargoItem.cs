namespace LCDrone.Core.Cargo;

/// <summary>
/// One piece of scrap as the drone sees it: what it is worth, how heavy it is, and whether
/// it is towed. Panels show the cargo without depending on a scan.
/// </summary>
public readonly struct CargoItem
{
    /// <summary>NetworkObjectId of the grabbed item.</summary>
    public ulong Id { get; }

    public string Name { get; }
    public int Value { get; }

    /// <summary>The raw weight variable: 1 is balanced, above 1 drags.</summary>
    public float Weight { get; }

    /// <summary>Whether the item is towed rather than in the hold.</summary>
    public bool Towed { get; }

    /// <summary>The id of another mod drone in tow, or 0 if this is scrap.</summary>
    public int DroneId { get; }

    public bool IsDrone => DroneId > 0;

    /// <summary>A carried item, in the hold or towed.</summary>
    public CargoItem(ulong id, string name, int value, float weight, bool towed = false)
        : this(id, name, value, weight, towed, 0)
    {
    }

    CargoItem(ulong id, string name, int value, float weight, bool towed, int droneId)
    {
        Id = id;
        // A blank name becomes "item", so listings never show an empty name.
        Name = string.IsNullOrWhiteSpace(name) ? "item" : name;
        Value = value;
        Weight = weight;
        Towed = towed;
        DroneId = droneId;
    }

    /// <summary>A drone in tow. Named with its role, because it is not scrap.</summary>
    public static CargoItem ForDrone(ulong networkObjectId, int droneId) =>
        new(networkObjectId, DroneName(droneId), 0, 1f, towed: true, droneId);

    /// <summary>What a towed drone is called.</summary>
    public static string DroneName(int droneId) => $"drone {droneId}";

    /// <summary>What the drone is dragging while carrying this: balanced is free, above it drags.</summary>
    public float ExtraWeight => CargoWeight.Extra(Weight);

    public override string ToString()
    {
        if (IsDrone)
        {
            return $"{Name} (towed, #{Id})";
        }

        // For example, weight 1.2 gives 0.2 drag units, which is 21 lb.
        return $"{Name} ({Value}, {CargoWeight.ToPounds(ExtraWeight)} lb{(Towed ? ", towed" : "")}, #{Id})";
    }
}
