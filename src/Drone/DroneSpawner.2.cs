using System;
using System.Collections.Generic;
using LCDrone.Core.Navigation;
using LCDrone.Core.Save;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LCDrone.Drone
{
    // Host only. Spawns the drone on the ship elevator. The prefab comes from the
    // NetworkManager's network prefab list; once Spawn() has run the object is a
    // network object on every client.
    internal static class DroneSpawner
    {
        /// <summary>
        /// Checked against DroneRegistry.Count before each spawn.
        /// </summary>
        internal const int MaxDrones = 4;

        // Where the first drone rests on the ship; the others sit beside it,
        // offset along x by their id.
        internal static readonly Vector3 ShipRestPosition = new(1.6f, 1.65f, -6.72f);

        /// <summary>
        /// A point in the elevator's local space. SpawnOnShip converts it with the elevator
        /// transform.
        /// </summary>
        internal static Vector3 GetShipRestPosition(int droneId)
        {
            return ShipRestPosition + new Vector3(ShipRestSlots.GetOffsetX(droneId), 0f, 0f);
        }

        /// <summary>
        /// Cached once found and never cleared.
        /// </summary>
        private static GameObject? prefab;

        // The first registered network prefab that carries a DroneController.
        internal static GameObject? FindPrefab()
        {
            if (prefab != null) return prefab;

            NetworkManager? manager = NetworkManager.Singleton;
            if (manager == null || manager.NetworkConfig?.Prefabs == null) return null;

            foreach (NetworkPrefab networkPrefab in manager.NetworkConfig.Prefabs.Prefabs)
            {
                // Null entries in the prefab list are skipped.
                GameObject candidate = networkPrefab != null ? networkPrefab.Prefab : null;
                if (candidate != null && candidate.GetComponent<DroneController>() != null)
                {
                    prefab = candidate;
                    return prefab;
                }
            }
            return null;
        }

        internal static DroneController SpawnOnShip(
            out string error,
            string persistentId = null,
            int? restoredHealth = null,
            bool owned = false,
            int restoredCharges = 3,
            bool restoredDisabled = false,
            List<UpgradeLevelRecord> restoredUpgrades = null,
            List<InstalledModuleRecord> restoredModules = null,
            int restoredTurretAmmo = 0)
        {
            NetworkManager? manager = NetworkManager.Singleton;
            // Every return sets error. It is null only when a drone is returned.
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

            StartOfRound round = StartOfRound.Instance;
            // The spawn pose is taken from the elevator, so without it nothing can spawn.
            if (round == null || round.elevatorTransform == null)
            {
                error = "The ship isn't ready.";
                return null;
            }

            GameObject? dronePrefab = FindPrefab();
            if (dronePrefab == null)
            {
                // Also logged, since it points at a configuration problem rather than a game
                // state.
                error = "The drone prefab isn't registered. Is the LCDrone content disabled in the Dusk config (lorsalor.LCDrone.cfg)?";
                Plugin.Logger.LogError(error);
                return null;
            }

            Transform elevator = round.elevatorTransform;
            // NextFreeId reserves nothing. Here the id only chooses the rest slot.
            int droneId = DroneRegistry.NextFreeId();
            GameObject instance = Object.Instantiate(
                dronePrefab,
                elevator.TransformPoint(GetShipRestPosition(droneId)),
                elevator.rotation);

            // An owned drone or one restored from a save gets its persistent
            // identity before it spawns; a new one gets a fresh id.
            if (owned || persistentId != null)
            {
                DroneController adopted = instance.GetComponent<DroneController>();
                // An owned drone with no saved id gets a fresh GUID in "N" format: 32 hex digits
                // with no hyphens.
                string id = persistentId ?? Guid.NewGuid().ToString("N");
                // Set before Spawn, so the identity is in place when the object goes onto the
                // network.
                adopted.ConfigurePersistentIdentity(
                    id,
                    restoredHealth,
                    restoredCharges,
                    restoredDisabled,
                    restoredUpgrades,
                    restoredModules,
                    restoredTurretAmmo);
            }

            // Into the scene StartOfRound lives in.
            SceneManager.MoveGameObjectToScene(instance, round.gameObject.scene);

            // If Spawn throws, the local instance is destroyed, so no unspawned copy stays in the
            // scene.
            try
            {
                // A prefab without a NetworkObject fails here and takes the same catch path.
                instance.GetComponent<NetworkObject>().Spawn();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to spawn the drone: {exception}");
                Object.Destroy(instance);
                error = "Failed to spawn the drone, see the log.";
                return null;
            }

            error = null;
            return instance.GetComponent<DroneController>();
        }
    }
}
