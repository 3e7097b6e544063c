/*
 * Spawns drones as network objects on the host, placing each at its own rest spot on the ship.
 * SpawnOnShip checks in turn that the caller is the server, that fewer than MaxDrones are
 * registered, that the ship exists and that the drone prefab is found. At the first failure it
 * returns null with a message in error. Otherwise it picks an id, instantiates the drone at the
 * rest spot in world space, applies any persistent identity, requests the id, moves the object
 * into the ship's scene and spawns it. FindPrefab scans Netcode's registered prefabs and caches
 * the first drone prefab it finds.
 */
using System.Collections.Generic;
using LCDrone.Core.Navigation;
using LCDrone.Core.Save;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.SceneManagement;

namespace LCDrone.Drone;

/// <summary>
/// Spawns drones on the ship. A drone is a network object, so only the host spawns one.
/// </summary>
internal static class DroneSpawner
{
    internal const int MaxDrones = 4;

    /// <summary>Where drones rest in the ship, in the hull's space.</summary>
    internal static readonly Vector3 ShipRestPosition = new(1.6f, 1.65f, -6.72f);

    /// <summary>
    /// This is FindPrefab's cache. It stays null until a prefab is found, so a miss is retried on
    /// the next call.
    /// </summary>
    private static GameObject prefab;

    /// <summary>
    /// Where a drone rests on the ship, down its LOCAL x so <see cref="MaxDrones"/> fit side by
    /// side (<see cref="ShipRestSlots"/>).
    /// </summary>
    internal static Vector3 GetShipRestPosition(int droneId)
        => ShipRestPosition + new Vector3(ShipRestSlots.GetOffsetX(droneId), 0f, 0f);

    /// <summary>The registered network prefab carrying a <see cref="DroneController"/>, cached once found.</summary>
    internal static GameObject FindPrefab()
    {
        if (prefab != null) return prefab;

        var manager = NetworkManager.Singleton;
        if (manager == null || manager.NetworkConfig?.Prefabs == null) return null;

        foreach (var networkPrefab in manager.NetworkConfig.Prefabs.Prefabs)
        {
            var candidate = networkPrefab != null ? networkPrefab.Prefab : null;
            if (candidate != null && candidate.GetComponent<DroneController>() != null)
            {
                prefab = candidate;
                return prefab;
            }
        }
        return null;
    }

    /// <summary>
    /// Spawns a drone at its rest spot on the ship. An owned or restored drone gets a persistent
    /// identity, a new one when <paramref name="persistentId"/> is <c>null</c>.
    /// </summary>
    internal static DroneController SpawnOnShip(out string error, string persistentId = null, int? restoredHealth = null,
        bool owned = false, int restoredCharges = 3, bool restoredDisabled = false,
        List<UpgradeLevelRecord> restoredUpgrades = null, List<InstalledModuleRecord> restoredModules = null,
        int restoredTurretAmmo = 0, int restoredNumber = 0)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer)
        {
            error = "Only the host can spawn a drone.";
            return null;
        }

        if (DroneRegistry.Count >= MaxDrones)
        {
            error = $"The ship already has {MaxDrones} drones.";
            return null;
        }

        var round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null)
        {
            error = "The ship isn't ready.";
            return null;
        }

        var prefab = FindPrefab();
        if (prefab == null)
        {
            error = "The drone prefab isn't registered. Is the LCDrone content disabled in the Dusk config (lorsalor.LCDrone.cfg)?";
            Plugin.Logger.LogError(error);
            return null;
        }

        var hull = round.elevatorTransform;
        // A restored drone keeps its number while that is free, otherwise ids recycle (NextFreeId).
        var droneId = DroneRegistry.IsFree(restoredNumber) ? restoredNumber : DroneRegistry.NextFreeId();
        // TransformPoint turns the hull-space spot into a world position, and the hull's rotation
        // is copied. The drone isn't parented to the hull.
        var drone = Object.Instantiate(prefab, hull.TransformPoint(GetShipRestPosition(droneId)), hull.rotation);

        if (owned || persistentId != null)
        {
            var controller = drone.GetComponent<DroneController>();
            // Format "N" gives 32 hex digits without hyphens.
            var id = persistentId ?? System.Guid.NewGuid().ToString("N");
            // Identity and restored state are set before Spawn, so they are in place when the
            // object first reaches the network.
            controller.ConfigurePersistentIdentity(id, restoredHealth, restoredCharges, restoredDisabled, restoredUpgrades, restoredModules, restoredTurretAmmo);
        }

        drone.GetComponent<DroneController>().RequestDroneId(droneId);

        // Into the ship's scene, alongside the hull.
        SceneManager.MoveGameObjectToScene(drone, round.gameObject.scene);

        try
        {
            // Passing false asks Netcode not to destroy the drone when its scene unloads.
            drone.GetComponent<NetworkObject>().Spawn(false);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"Failed to spawn the drone: {e}");
            // The unspawned instance is destroyed so that a failed attempt doesn't stay in the
            // scene.
            Object.Destroy(drone);
            error = "Failed to spawn the drone, see the log.";
            return null;
        }

        error = null;
        return drone.GetComponent<DroneController>();
    }
}
