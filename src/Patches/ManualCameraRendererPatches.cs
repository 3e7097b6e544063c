/*
 * Patches ManualCameraRenderer for drones. LateUpdatePostfix overrides the head-mounted camera's
 * pose with DroneVision's whenever the selected radar target carries a DroneController and no
 * player is targeted. MapCameraFocusOnPositionPostfix raises the map camera by an offset from
 * MapLabels after each focus. RefreshMapCameraFloor calls that private focus method by reflection,
 * so the postfix runs again for the current target. Every entry point catches exceptions and logs
 * only the first failure per flag.
 */
using System;
using HarmonyLib;
using LCDrone;
using LCDrone.Drone;
using LCDrone.Mapping;
using UnityEngine;

namespace LCDrone.Patches;

// Lets the monitor show a drone's view: when the head-mounted camera's current
// radar target is a drone, LateUpdate() places that camera at the drone's
// camera pose.
[HarmonyPatch(typeof(ManualCameraRenderer))]
internal static class ManualCameraRendererPatches
{
    /// <summary>
    /// loggedFloorError is shared by both map methods, so only the first floor failure of either
    /// kind is logged.
    /// </summary>
    private static bool loggedError;
    private static bool loggedFloorError;

    // Re-focus the monitor map on the current target's position, so the map
    // follows the target to its current floor.
    internal static void RefreshMapCameraFloor()
    {
        try
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            ManualCameraRenderer renderer = startOfRound != null ? startOfRound.mapScreen : null;
            // An index outside radarTargets skips the refresh instead of throwing.
            if (renderer == null || renderer.mapCamera == null ||
                renderer.radarTargets == null ||
                renderer.targetTransformIndex < 0 ||
                renderer.targetTransformIndex >= renderer.radarTargets.Count)
                return;
            Transform target = renderer.radarTargets[renderer.targetTransformIndex]?.transform;
            // AccessTools.Method returns null when the method is not found, and the ?. then skips
            // the call without an error.
            if (target != null)
                AccessTools.Method(typeof(ManualCameraRenderer), "MapCameraFocusOnPosition")
                    ?.Invoke(renderer, new object[] { target.position });
        }
        catch (Exception ex)
        {
            if (!loggedFloorError)
            {
                loggedFloorError = true;
                Plugin.Logger.LogError(
                    $"Failed to refresh the monitor map floor (logged once): {ex}");
            }
        }
    }

    // Raise the map camera by the offset the map labels report for the
    // focused position.
    [HarmonyPostfix]
    [HarmonyPatch("MapCameraFocusOnPosition")]
    private static void MapCameraFocusOnPositionPostfix(
        ManualCameraRenderer __instance,
        Vector3 pos)
    {
        try
        {
            // When MapLabels gives no offset, the game's own camera placement stays as it is.
            if (__instance.mapCamera == null ||
                !MapLabels.TryGetMonitorCameraYOffset(pos, out float yOffset))
                return;

            Transform camera = __instance.mapCamera.transform;
            // Applied after the original focus ran; an offset of -20 moves the camera 20 units
            // down.
            camera.position += Vector3.up * yOffset;
        }
        catch (Exception ex)
        {
            if (!loggedFloorError)
            {
                loggedFloorError = true;
                Plugin.Logger.LogError(
                    $"Failed to switch the monitor map floor (logged once): {ex}");
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("LateUpdate")]
    private static void LateUpdatePostfix(ManualCameraRenderer __instance)
    {
        try
        {
            // While a player is targeted, the game's own head-mounted camera placement is kept.
            if (!__instance.enableHeadMountedCam ||
                __instance.headMountedCam == null ||
                __instance.targetedPlayer != null)
                return;

            var targets = __instance.radarTargets;
            int index = __instance.targetTransformIndex;
            if (targets == null || index < 0 || index >= targets.Count)
                return;

            Transform target = targets[index]?.transform;
            // TryGetComponent checks only the target's own GameObject, not its parents or
            // children.
            if (target == null ||
                !target.TryGetComponent<DroneController>(out _))
                return;

            Transform camera = __instance.headMountedCam.transform;
            DroneVision.GetCameraPose(
                target,
                out Vector3 position,
                out Quaternion rotation);
            // As a LateUpdate postfix, this pose overwrites what the original LateUpdate set this
            // frame.
            camera.position = position;
            camera.rotation = rotation;
        }
        catch (Exception ex)
        {
            if (!loggedError)
            {
                loggedError = true;
                Plugin.Logger.LogError(
                    $"Failed to place the monitor camera on the drone (logged once): {ex}");
            }
        }
    }
}
