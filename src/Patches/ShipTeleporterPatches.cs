/*
 * After the ship teleporter beams up, the server checks whether the map monitor shows a radar
 * target that is a drone rather than a player and, if so, asks that drone to teleport. Any
 * exception is logged instead of being thrown back into the teleporter.
 */
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(ShipTeleporter))]
    internal static class ShipTeleporterPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("beamUpPlayer")]
        private static void BeamUpPlayerPostfix()
        {
            try
            {
                NetworkManager networkManager = NetworkManager.Singleton;
                if (networkManager == null || !networkManager.IsServer)
                {
                    return;
                }

                StartOfRound startOfRound = StartOfRound.Instance;
                ManualCameraRenderer mapScreen = startOfRound != null ? startOfRound.mapScreen : null;
                // A player shown on the monitor means no drone is selected.
                if (mapScreen == null || mapScreen.targetedPlayer != null)
                {
                    return;
                }

                var targets = mapScreen.radarTargets;
                int index = mapScreen.targetTransformIndex;
                // An index outside the list ends here without a teleport.
                if (targets == null || index < 0 || index >= targets.Count)
                {
                    return;
                }

                Transform target = targets[index]?.transform;
                // Only a component on the target's own transform counts, not one on its parents or
                // children.
                if (target != null && target.TryGetComponent(out DroneController drone))
                {
                    drone.RequestTeleportFromServer();
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Logger.LogError($"Failed to handle the ship teleporter for a drone: {exception}");
            }
        }
    }
}
