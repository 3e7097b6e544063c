using LCDrone.Core.Mapping;

namespace LCDrone.Core.Cargo;

/// <summary>
/// One thing in the drone's area that might be scrap, plus what it will weigh in the hold.
/// Room/Position locate the item: 0 / default when not tracked.
/// </summary>
public readonly struct ScrapCandidate
{
    public ulong Id { get; }
    public string Name { get; }
    public int Value { get; }
    public float Weight { get; }
    public ScrapItemFlags Flags { get; }
    /// <summary>
    /// Ground equipment (flashlight-like): needs the player's permission before the drone takes it.
    /// </summary>
    public bool IsEquipment => Has(ScrapItemFlags.Equipment);
    /// <summary>Which encased room it's in, or 0 when not tracked.</summary>
    public int Room { get; }
    public Vec3 Position { get; }

    public ScrapCandidate(ulong id, string name, int value, float weight, ScrapItemFlags flags, int room = 0, Vec3 position = default)
    {
        Id = id;
        // Blank names become "item" so reports never show an empty name.
        Name = string.IsNullOrWhiteSpace(name) ? "item" : name;
        Value = value;
        Weight = weight;
        Flags = flags;
        Room = room;
        Position = position;
    }

    /// <summary>
    /// All bits of the flag must be set; for a zero flag this is always true.
    /// </summary>
    public bool Has(ScrapItemFlags flag) => (Flags & flag) == flag;

    /// <summary>
    /// Flags, Room and Position are not carried over.
    /// </summary>
    public CargoItem ToCargoItem(bool towed = false) => new CargoItem(Id, Name, Value, Weight, towed);

    public override string ToString() => string.Format("{0} ({1}, weight {2}, room {3}, {4}, #{5})", Name, Value, Weight, Room, Flags, Id);
}
