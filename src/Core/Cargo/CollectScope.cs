using System;
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Where a collect run looks for scrap. Inside a map room "room" means that room, so a
/// sweep never wanders the halls; outside there is no room to be in, so it is the area
/// around the drone instead. Both are spoken of as a room, which is all a player needs.
/// </summary>
public readonly struct CollectScope
{
    /// <summary>How far round the drone an outside sweep reaches.</summary>
    public const float OutsideRadius = 15f;

    /// <summary>How far above and below the drone an outside sweep reaches.</summary>
    public const float OutsideHeight = 15f;

    /// <summary>1-based map room, or 0 when the drone is outside.</summary>
    public int Room { get; }

    /// <summary>Where the sweep looks, for an outside run. Nothing when inside.</summary>
    public Vec3 Center { get; }

    public float Radius { get; }
    public float Height { get; }

    public bool IsInside => Room > 0;

    private CollectScope(int room, Vec3 center, float radius, float height)
    {
        Room = room;
        Center = center;
        Radius = radius;
        Height = height;
    }

    /// <summary>A map room. Numbers are 1-based, as players and the map count them.</summary>
    public static CollectScope InRoom(int room)
    {
        // 0 is reserved for outside, so 0 and negative numbers throw.
        if (room < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(room), "Room numbers start at 1.");
        }

        // Center, radius and height are unused inside a room.
        return new CollectScope(room, default, 0f, 0f);
    }

    /// <summary>Around the drone, outside: horizontal distance, and a slab above and below.</summary>
    public static CollectScope Around(Vec3 center, float radius = OutsideRadius,
        float height = OutsideHeight) => new(0, center, radius, height);

    public bool Contains(int itemRoom, Vec3 itemPosition)
    {
        if (IsInside)
        {
            // Inside, only the room number matters and the position is ignored.
            return itemRoom == Room;
        }

        float dx = itemPosition.X - Center.X;
        float dz = itemPosition.Z - Center.Z;
        // A vertical cylinder, compared squared to skip a square root. The edge counts: with
        // radius 15, an item 9 m across and 12 m along (81 + 144 = 225) is inside.
        return dx * dx + dz * dz <= Radius * Radius
            && Math.Abs(itemPosition.Y - Center.Y) <= Height;
    }

    /// <summary>How a player is told where the run is looking; never "outside", which is harder to place.</summary>
    public string DisplayName => IsInside ? $"in room {Room}" : "around the drone";

    /// <summary>
    /// Meant for logs. Players see DisplayName instead.
    /// </summary>
    public override string ToString() => IsInside ? $"room {Room}" : $"within {Radius:0} m of {Center}";
}
