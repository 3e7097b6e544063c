using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Drone;

/// <summary>
/// Single source of truth for the drone's camera pose and line-of-sight.
/// </summary>
internal static class DroneVision
{
    /// <summary>Metres along (and above) the body.</summary>
    private const float CameraForward = 1.05f;
    /// <summary>
    /// Negative, so the camera sits 0.15 m below the body centre.
    /// </summary>
    private const float CameraHeight = -0.15f;

    /// <summary>
    /// Camera = body pose + offset + pitch (rotations compose as drone * pitch), so it inherits
    /// the drone's roll/pitch/yaw and can never drift apart from them.
    /// </summary>
    private const float CameraPitch = 10f;

    /// <summary>Derives the camera pose from the drone body transform — the single source of
    /// truth for the camera's placement (offset and pitch live in exactly one place).</summary>
    internal static void GetCameraPose(Transform drone, out Vector3 position, out Quaternion rotation)
    {
        // A level drone at the origin facing +Z gives a camera at (0, -0.15, 1.05).
        position = drone.position + drone.forward * CameraForward + drone.up * CameraHeight;
        // Pitch is applied in the drone's local frame. A positive X angle tilts the view 10°
        // downward.
        rotation = drone.rotation * Quaternion.Euler(CameraPitch, 0f, 0f);
    }

    internal static bool IsVisibleFromAnyDrone(
        Vector3 targetPosition,
        float maxDistance,
        float halfAngle,
        DroneVisionTarget target)
        => TryGetVisibleDronePosition(targetPosition, maxDistance, halfAngle, target, out _);

    internal static bool TryGetVisibleDronePosition(
        Vector3 targetPosition,
        float maxDistance,
        float halfAngle,
        DroneVisionTarget target,
        out Vector3 dronePosition)
    {
        dronePosition = Vector3.zero;
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null) return false;

        foreach (var drone in DroneRegistry.All)
        {
            if (!IsEligible(drone, target)) continue;

            GetCameraPose(drone.transform, out var cameraPosition, out var cameraRotation);

            var toTarget = targetPosition - cameraPosition;
            var distance = toTarget.magnitude;
            // Near-zero distances are skipped so the normalisation below never divides by about
            // zero. A target exactly at maxDistance is out of range.
            if (distance <= 0.001f || distance >= maxDistance) continue;
            // halfAngle is in degrees, measured from the camera's forward axis.
            if (Vector3.Angle(cameraRotation * Vector3.forward, toTarget / distance) >= halfAngle) continue;

            // Only room and foliage colliders block the view, and triggers are ignored. The first
            // drone with a clear line wins.
            if (!Physics.Linecast(
                    cameraPosition,
                    targetPosition,
                    startOfRound.collidersRoomDefaultAndFoliage,
                    QueryTriggerInteraction.Ignore))
            {
                // Reports the body position, not the camera position.
                dronePosition = drone.transform.position;
                return true;
            }
        }
        return false;
    }

    private static bool IsEligible(DroneController drone, DroneVisionTarget target)
    {
        if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.OnShip
            || !IsEnabledFor(drone, target))
        {
            return false;
        }

        // Feiopar and KidnapperFox are seen only by drones outside. Every other target is seen
        // only by drones inside.
        return target is DroneVisionTarget.Feiopar or DroneVisionTarget.KidnapperFox
            ? !drone.IsInside
            : drone.IsInside;
    }

    /// <summary>
    /// Targets without a mapped setting are never eligible.
    /// </summary>
    private static bool IsEnabledFor(DroneController drone, DroneVisionTarget target)
        => target switch
        {
            DroneVisionTarget.CoilHead => drone.CoilHeadStopsForDroneVision,
            DroneVisionTarget.Bracken => drone.BrackenEvadesFromDroneVision,
            DroneVisionTarget.Feiopar => drone.FeioparReactsToDroneVision,
            DroneVisionTarget.KidnapperFox => drone.KidnapperFoxReactsToDroneVision,
            _ => false
        };
}
