using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;

namespace LCDrone.Drone
{
    // The drones in play, by id.
    [PublicAPI]
    public static class DroneRegistry
    {
        private static readonly Dictionary<int, DroneController> drones = new();
        /// <summary>
        /// Null means stale. Every change to the dictionary sets it back to null.
        /// </summary>
        private static DroneController[]? allSnapshot;

        public static event Action<int>? Registered;
        public static event Action<int>? Unregistered;

        // Every drone, for callers that do not pick one.
        public static IReadOnlyCollection<DroneController> All => Snapshot;

        // Built once and kept until the set of drones changes.
        internal static DroneController[] Snapshot => allSnapshot ??= drones.Values.ToArray();

        /// <summary>
        /// Counts dictionary entries, including a drone whose object was destroyed but not yet
        /// unregistered. First skips such entries.
        /// </summary>
        public static int Count => drones.Count;

        // The live drone with the lowest id.
        public static DroneController? First => drones.Values
            .Where(drone => drone != null)
            .OrderBy(drone => drone.DroneId)
            .FirstOrDefault();

        public static bool TryGet(int droneId, [NotNullWhen(true)] out DroneController? drone)
        {
            return drones.TryGetValue(droneId, out drone);
        }

        internal static void Register(int droneId, DroneController drone)
        {
            // Registering the same controller again is silent. A different controller under that
            // id replaces the old one with a warning.
            if (drones.TryGetValue(droneId, out DroneController existing) && existing != drone)
            {
                Plugin.Logger.LogWarning($"Drone id {droneId} was already registered, replacing it.");
            }
            drones[droneId] = drone;
            allSnapshot = null;
            // Raised after the dictionary and snapshot are updated, so handlers see the new set.
            Raise(Registered, droneId);
        }

        internal static void Unregister(int droneId, DroneController drone)
        {
            // Removes the entry only if it still holds this controller, so a replaced drone
            // unregistering late leaves its successor in place.
            if (drones.TryGetValue(droneId, out DroneController existing) && existing == drone)
            {
                drones.Remove(droneId);
                allSnapshot = null;
                Raise(Unregistered, droneId);
            }
        }

        // The lowest id not in use, starting at 1.
        internal static int NextFreeId()
        {
            // Freed ids are reused, e.g. with {1, 2, 4} in use this returns 3. Nothing is reserved
            // until Register.
            int id = 1;
            while (drones.ContainsKey(id)) id++;
            return id;
        }

        // Each handler runs on its own: one that throws is logged and the rest
        // still run.
        private static void Raise(Action<int>? handlers, int droneId)
        {
            if (handlers == null) return;
            foreach (Delegate subscriber in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<int>)subscriber)(droneId);
                }
                catch (Exception exception)
                {
                    Plugin.Logger.LogError($"DroneRegistry handler threw an exception: {exception}");
                }
            }
        }
    }
}
