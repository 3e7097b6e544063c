/*
 * Defines the kinds of outside landmark and the target object that OutsideMapper builds and
 * MapService serves. Identity, kind and the stored position are fixed at construction. The ship
 * reads its position through a live transform instead. The building-side teleport, its snapped
 * exit point and its room are set at construction when the teleport already exists. Otherwise
 * ResolveInside fills them in lazily. Each inside-related getter calls it, and it retries
 * OutsideMapper.FindInsideEntrance at most once per ResolveInterval until a teleport is found.
 */
using UnityEngine;

namespace LCDrone.Mapping;

/// <summary>
/// What kind of landmark an outside target is.
/// </summary>
public enum OutsideTargetKind
{
    /// <summary>The ship.</summary>
    Ship,
    /// <summary>The main entrance (entranceId 0).</summary>
    Entrance,
    /// <summary>A fire exit (any other entranceId).</summary>
    FireExit,
    /// <summary>A numbered outside spot from the dry outside nav grid.</summary>
    OutsidePoint,
}

/// <summary>
/// A navigation target standing outside the moon: the ship, an entrance, or a
/// numbered outside spot.
/// </summary>
/// <remarks>
/// <see cref="Key"/> is a lowercase normalised label for lookups. <see cref="Position"/> is
/// navmesh-snapped where possible, so it's a valid destination for pathfinding.
/// <para>
/// For entrance targets, <see cref="InsideEntrance"/>, <see
/// cref="InsidePosition"/> and <see cref="InsideRoom"/> give the matching
/// teleport on the building's side, i.e. where the drone comes out inside
/// when it uses this entrance to move inside.
/// </para>
/// </remarks>
public sealed class OutsideTarget
{
    /// <summary>Re-resolves the inside teleport at most once per this many seconds.</summary>
    private const float ResolveInterval = 1f;

    /// <summary>
    /// The snapped, or raw, position captured at construction; used whenever there is no live
    /// anchor.
    /// </summary>
    private readonly Vector3 position;
    private readonly Transform? liveAnchor;
    private EntranceTeleport? insideEntrance;
    private Vector3 insidePosition;
    private int insideRoom;
    /// <summary>
    /// Starts at 0, so the first read of an inside property searches right away.
    /// </summary>
    private float nextResolveTime;

    /// <summary>Lowercase normalised lookup key, e.g. "ship", "entrance", "fire exit 2", "outside 4".</summary>
    public string Key { get; }
    /// <summary>Display label, e.g. "Fire exit 2" or "Outside 4".</summary>
    public string DisplayName { get; }
    /// <summary>The kind of landmark this target is.</summary>
    public OutsideTargetKind Kind { get; }
    /// <summary>The spot number for outside points, the entrance ID for fire exits, otherwise 0.</summary>
    public int Number { get; }
    /// <summary>The entrance ID tying a pair together, or -1 for non-entrance targets.</summary>
    public int EntranceId { get; }
    /// <summary>Where to go: navmesh-snapped where possible. For the ship this follows the live anchor.</summary>
    public Vector3 Position => liveAnchor != null ? liveAnchor.position : position;
    /// <summary>False when the position had to fall back to the raw spot because the snap failed.</summary>
    public bool OnNavMesh { get; }
    /// <summary>The teleport on the outside. Null for the ship and for outside points.</summary>
    public EntranceTeleport? OutsideEntrance { get; }
    /// <summary>The teleport on the building's side, resolved lazily while it hasn't been found yet.</summary>
    public EntranceTeleport? InsideEntrance
    {
        get
        {
            ResolveInside();
            return insideEntrance;
        }
    }

    /// <summary>True once the inside doorway has resolved, i.e. it's safe to read <see cref="InsidePosition"/> and <see cref="InsideRoom"/>.</summary>
    public bool HasInside => InsideEntrance != null;
    /// <summary>Navmesh-snapped exit point inside the building. Only valid once <see cref="HasInside"/> is true.</summary>
    public Vector3 InsidePosition
    {
        get
        {
            ResolveInside();
            return insidePosition;
        }
    }

    /// <summary>Room number the inside exit leads to, or 0 when missing or still resolving.</summary>
    public int InsideRoom
    {
        get
        {
            ResolveInside();
            return insideRoom;
        }
    }

    /// <summary>
    /// The entrance ID is set to -1 here, which ResolveInside treats as having no inside teleport
    /// to look for.
    /// </summary>
    internal OutsideTarget(string key, string displayName, OutsideTargetKind kind, int number, Vector3 position, bool onNavMesh, Transform? liveAnchor = null)
    {
        Key = key;
        DisplayName = displayName;
        Kind = kind;
        Number = number;
        EntranceId = -1;
        this.position = position;
        this.liveAnchor = liveAnchor;
        OnNavMesh = onNavMesh;
    }

    /// <summary>
    /// The chained constructor sets EntranceId to -1 first; it is overwritten here, which enables
    /// lazy resolution for entrance targets.
    /// </summary>
    internal OutsideTarget(string key, string displayName, OutsideTargetKind kind, int number, int entranceId, Vector3 position, bool onNavMesh,
        EntranceTeleport outsideEntrance, EntranceTeleport? insideEntrance)
        : this(key, displayName, kind, number, position, onNavMesh)
    {
        EntranceId = entranceId;
        OutsideEntrance = outsideEntrance;
        // When the inside teleport hasn't spawned, the inside fields keep their defaults (room 0)
        // until ResolveInside finds it.
        if (insideEntrance != null)
        {
            SetInside(insideEntrance);
        }
    }

    private void SetInside(EntranceTeleport inside)
    {
        insideEntrance = inside;
        // The exit point and room are computed once, when the teleport is assigned.
        OutsideMapper.GetInsidePoint(inside, out insidePosition, out insideRoom);
    }

    private void ResolveInside()
    {
        // Returns at once for non-entrance targets, once a teleport is found, or while the
        // throttle window is still open.
        if (EntranceId < 0 || insideEntrance != null || Time.realtimeSinceStartup < nextResolveTime)
        {
            return;
        }

        // The next attempt time is set before searching, so a failed search waits a full interval.
        // For example, a failed read at 10.2 s allows the next try at 11.2 s. Real time keeps the
        // throttle running even when game time is paused or scaled.
        nextResolveTime = Time.realtimeSinceStartup + ResolveInterval;
        EntranceTeleport? inside = OutsideMapper.FindInsideEntrance(EntranceId);
        if (inside != null)
        {
            SetInside(inside);
        }
    }

    public override string ToString() => DisplayName;
}
