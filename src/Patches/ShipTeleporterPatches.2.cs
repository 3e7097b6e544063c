using System;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches
{
    /// <summary>
    /// Lets the ship's teleporter beam up a drone: when the ship monitor's current radar target is a drone, triggering beam-up asks that drone to teleport. Vanilla teleport acts on players only.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter))]
    internal static class ShipTeleporterPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("beamUpPlayer")]
        private static void BeamUpPlayerPostfix()
        {
            // Any failure is logged and swallowed, so a drone error cannot break the beam-up that
            // vanilla has just run.
            try
            {
                var manager = Unity.Netcode.NetworkManager.Singleton;
                if (manager == null || !manager.IsServer) return; // Only the server handles the drone's teleport.

                var mapScreen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
                if (mapScreen == null || mapScreen.targetedPlayer != null) return; // A targeted player is vanilla's to beam up.

                var targets = mapScreen.radarTargets;
                var targetIndex = mapScreen.targetTransformIndex;
                // The index comes from the monitor and is checked against the list before
                // indexing.
                if (targets == null || targetIndex < 0 || targetIndex >= targets.Count) return;

                var target = targets[targetIndex]?.transform;
                // Radar targets that are not drones are ignored here. Only the drone itself is
                // asked to teleport.
                if (target != null && target.TryGetComponent<DroneController>(out var drone)) drone.RequestTeleportFromServer();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to handle the ship teleporter for a drone: {exception}");
            }
        }
    }
}
