/*
 * Keeps a dictionary from drone id to controller, an array snapshot of its values built lazily,
 * and Registered and Unregistered events. Each change to the dictionary drops the snapshot so the
 * next read rebuilds it, then raises its event. New ids are found by scanning upward from 1 for a
 * gap, so removed ids are reused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace LCDrone.Drone;

/// <summary>
/// The drones currently in the round, keyed by their ids.
///
/// An id does not shift when drones come and go: removing drone 1 leaves drone 2 where it was.
/// </summary>
public static class DroneRegistry
{
    private static readonly Dictionary<int, DroneController> drones = new();
    /// <summary>
    /// This is null until the first read after a change. All and Snapshot hand out this same array,
    /// so callers must not write into it.
    /// </summary>
    private static DroneController[] allSnapshot;

    public static IReadOnlyCollection<DroneController> All => Snapshot;

    /// <summary>The drones themselves, cheap to read unlike a fresh copy per caller per tick.</summary>
    internal static DroneController[] Snapshot => allSnapshot ??= drones.Values.ToArray();
    public static int Count => drones.Count;

    /// <summary>
    /// The lowest-numbered drone still in the round, not whichever came first to be REGISTERED.
    /// </summary>
    public static DroneController First
        => drones.Values.Where(drone => drone != null).OrderBy(drone => drone.DroneId).FirstOrDefault();

    public static event Action<int> Registered;
    public static event Action<int> Unregistered;

    public static bool TryGet(int droneId, [NotNullWhen(true)] out DroneController drone)
        => drones.TryGetValue(droneId, out drone);

    internal static void Register(int droneId, DroneController drone)
    {
        // Registering the same drone again is silent but still raises Registered.
        if (drones.TryGetValue(droneId, out var previous) && previous != drone)
            Plugin.Logger.LogWarning($"Drone id {droneId} was already registered, replacing it.");
        drones[droneId] = drone;
        allSnapshot = null;
        Raise(Registered, droneId);
    }

    internal static void Unregister(int droneId, DroneController drone)
    {
        // Only the controller currently stored under the id may remove it, so a replaced drone
        // that unregisters late doesn't evict its replacement.
        if (drones.TryGetValue(droneId, out var registered) && registered == drone)
        {
            drones.Remove(droneId);
            allSnapshot = null;
            Raise(Unregistered, droneId);
        }
    }

    /// <summary>
    /// Ids below 1 are never free, so a restored number of 0 always falls through to NextFreeId.
    /// </summary>
    internal static bool IsFree(int droneId) => droneId >= 1 && !drones.ContainsKey(droneId);

    /// <summary>The lowest number not currently in use, so ids recycle.</summary>
    internal static int NextFreeId()
    {
        var id = 1;
        while (drones.ContainsKey(id)) id++;
        return id;
    }

    private static void Raise(Action<int> handlers, int droneId)
    {
        if (handlers == null) return;
        // Each handler runs in its own try, so one that throws doesn't keep the others from
        // hearing the event.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<int>)handler)(droneId);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"DroneRegistry handler threw an exception: {e}");
            }
        }
    }
}
