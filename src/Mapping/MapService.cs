/*
 * Holds the round's interior map and outside targets in static fields and exposes them to other
 * code read-only. OutsideMapper hands in the targets and their scene through SetOutsideTargets,
 * which also computes a fingerprint and raises OutsideTargetsBuilt. SetMap stores the interior map
 * and raises MapBuilt, and Clear empties both and raises MapCleared. Every query goes through Map
 * or HasOutsideTargets first. A map that is no longer valid, or targets whose scene has unloaded,
 * therefore read as absent even before anything clears them. Event handlers are invoked one at a
 * time, so a handler that throws is logged and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LCDrone.Core.Mapping;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LCDrone.Mapping;

/// <summary>
/// Public entry point for the mapped world that other mods and plugin code can query.
/// Everything here is read-only.
/// <para>
/// The interior map and the outside targets are set per round and cleared again,
/// so <see cref="HasMap"/> and <see cref="HasOutsideTargets"/> only hold while a
/// round's maps are loaded. Subscribe to the <c>Map*</c> events or re-check each round.
/// </para>
/// </summary>
public static class MapService
{
    /// <summary>Raised once the interior map for the round has been set.</summary>
    public static event Action? MapBuilt;

    /// <summary>Raised once the moon's outside targets have been set.</summary>
    public static event Action? OutsideTargetsBuilt;

    /// <summary>Raised when the round's maps are unloaded.</summary>
    public static event Action? MapCleared;

    /// <summary>
    /// The interior map, or null when none is set or it is no longer valid.
    /// </summary>
    public static InteriorMap? Map
    {
        get
        {
            // Validity is checked again on every read, so a stale map stops being returned as soon
            // as IsValid turns false, while the field still holds the reference until a clear
            // runs.
            if (map == null || !map.IsValid)
            {
                return null;
            }

            return map;
        }
    }

    /// <summary>True when an interior map is available. Equivalent to <c>Map != null</c>.</summary>
    public static bool HasMap => Map != null;

    /// <summary>Number of rooms in the current interior map; 0 when none is available.</summary>
    public static int RoomCount => Map?.RoomCount ?? 0;

    /// <summary>True when the current moon's outside targets are available this round.</summary>
    public static bool HasOutsideTargets => outsideTargets.Length > 0 && outsideScene.IsValid() && outsideScene.isLoaded;

    /// <summary>
    /// When HasOutsideTargets is false this returns the default Scene, so a scene that has unloaded
    /// or been replaced is never handed out.
    /// </summary>
    internal static Scene OutsideScene => HasOutsideTargets ? outsideScene : default;

    /// <summary>
    /// Targets standing outside the current moon, in a stable order (ship first,
    /// then entrances by ID, then outside spots by distance from the landing spot).
    /// Empty when none are available.
    /// </summary>
    public static IReadOnlyList<OutsideTarget> OutsideTargets => HasOutsideTargets ? outsideTargets : Array.Empty<OutsideTarget>();

    /// <summary>
    /// Fingerprint of the current outside targets: each target's key and entrance ID,
    /// plus the snapped world position for every target but the ship (0 when there
    /// are none). A change means the set of outside targets differs.
    /// </summary>
    public static ulong OutsideFingerprint => HasOutsideTargets ? outsideFingerprint : 0UL;

    /// <summary>
    /// Finds the room containing the given world position by navmesh containment.
    /// </summary>
    public static bool TryGetRoomAt(Vector3 position, out int roomNumber)
    {
        InteriorMap? currentMap = Map;
        // The map is read once into a local, so the validity check and the lookup both use the
        // same instance.
        if (currentMap is null) { roomNumber = 0; return false; }
        return currentMap.TryGetRoomAt(position, out roomNumber);
    }

    /// <summary>
    /// Finds the room whose navmesh is closest to the given world position. Unlike
    /// <see cref="TryGetRoomAt"/> this also returns rooms the position isn't inside,
    /// so a position slightly off the navmesh still attributes to a nearby room.
    /// </summary>
    public static bool TryGetNearestRoom(Vector3 position, float maxDistance, out int roomNumber)
    {
        InteriorMap? currentMap = Map;
        if (currentMap is null) { roomNumber = 0; return false; }
        return currentMap.TryGetNearestRoom(position, maxDistance, out roomNumber);
    }

    /// <summary>Returns a navmesh-snapped point inside the given room.</summary>
    public static bool TryGetRoomPoint(int roomNumber, out Vector3 point)
    {
        InteriorMap? currentMap = Map;
        if (currentMap is null) { point = default; return false; }
        return currentMap.TryGetRoomPoint(roomNumber, out point);
    }

    /// <summary>Looks up the room with the given number, or reports false if it doesn't exist.</summary>
    public static bool TryGetRoom(int roomNumber, [NotNullWhen(true)] out Room? room)
    {
        InteriorMap? currentMap = Map;
        if (currentMap is null) { room = null; return false; }
        return currentMap.TryGetRoom(roomNumber, out room);
    }

    /// <summary>
    /// Returns the room numbers of the doorway neighbours of the given room.
    /// </summary>
    public static IReadOnlyList<int> GetNeighbours(int roomNumber) => Map?.GetNeighbours(roomNumber) ?? noNeighbours;

    /// <summary>Looks up an outside target by its case-insensitive key ("ship", "entrance"...).</summary>
    public static bool TryGetOutsideTarget(string key, [NotNullWhen(true)] out OutsideTarget? target)
    {
        target = null;
        if (!HasOutsideTargets || key is null)
        {
            return false;
        }

        // A null separator array makes Split break on any whitespace and drop empty entries.
        // Joining with single spaces and lowercasing turns "  Fire   EXIT 2 " into "fire exit 2",
        // which matches the keys OutsideMapper builds.
        string normalized = string.Join(" ", key.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // Linear scan in the stored target order; the first target whose key matches is returned.
        foreach (OutsideTarget candidate in outsideTargets)
        {
            if (candidate.Key == normalized)
            {
                target = candidate;
                return true;
            }
        }

        return false;
    }

    internal static void SetMap(InteriorMap newMap)
    {
        map = newMap;
        Raise(MapBuilt, nameof(MapBuilt));
    }

    internal static void SetOutsideTargets(OutsideTarget[] targets, Scene scene)
    {
        // The array is stored as passed in, and OutsideTargets returns this same array as an
        // IReadOnlyList.
        outsideTargets = targets;
        outsideScene = scene;

        // The ship moves with its live anchor, so its position stays out of the fingerprint.
        var entries = new (string key, int entranceId, Vec3? position)[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            // The ship gets a null position, so only its key and entrance ID (-1) take part.
            // Entrances and outside points also contribute their converted positions.
            entries[i] = (targets[i].Key, targets[i].EntranceId,
                targets[i].Kind != OutsideTargetKind.Ship ? InteriorMapper.ToVec3(targets[i].Position) : (Vec3?)null);
        }

        // A recomputed fingerprint only changes when a key, an entrance ID or a non-ship position
        // changes.
        outsideFingerprint = MapFingerprint.Outside(entries);
        Raise(OutsideTargetsBuilt, nameof(OutsideTargetsBuilt));
    }

    /// <summary>
    /// Drops only the interior map: the outside targets, their scene and the fingerprint stay, and
    /// no event is raised.
    /// </summary>
    internal static void ClearInterior(string reason)
    {
        if (map is null)
        {
            // Already cleared; don't announce a clear that didn't happen.
            return;
        }

        map = null;
    }

    internal static void Clear(string reason)
    {
        // Outside targets count as present whenever the array is non-empty, even after their scene
        // has unloaded, so this still resets everything and raises MapCleared in that case.
        if (map is null && outsideTargets.Length == 0)
        {
            // Already cleared; don't announce a clear that didn't happen.
            return;
        }

        map = null;
        outsideTargets = Array.Empty<OutsideTarget>();
        outsideFingerprint = 0;
        outsideScene = default;
        // Raised only after every field is reset, so handlers that query MapService already see
        // the empty state.
        Raise(MapCleared, nameof(MapCleared));
    }

    private static void Raise(Action? handlers, string eventName)
    {
        if (handlers is null)
        {
            return;
        }

        // One failing handler must not stop the rest being told the map changed.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler).Invoke();
            }
            catch (Exception ex)
            {
                // The event name in the log tells apart which of the three events the failing
                // handler was attached to.
                Plugin.Logger.LogError($"MapService.{eventName} handler threw an exception: {ex}");
            }
        }
    }

    /// <summary>
    /// Read through Map rather than directly, so the validity check always applies.
    /// </summary>
    private static InteriorMap? map;
    private static ulong outsideFingerprint;
    private static Scene outsideScene;
    /// <summary>
    /// Shared empty result for GetNeighbours when no map is available, so no allocation happens on
    /// each call.
    /// </summary>
    private static readonly int[] noNeighbours = Array.Empty<int>();
    private static OutsideTarget[] outsideTargets = Array.Empty<OutsideTarget>();
}
