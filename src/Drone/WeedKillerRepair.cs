using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Core.Hull;
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>
///     Finds which drone a player is spraying with vanilla's weed killer bottle, so it can be repaired.
/// </summary>
internal static class WeedKillerRepair
{
    private static readonly AccessTools.FieldRef<SprayPaintItem, bool> isSprayingRef =
        AccessTools.FieldRefAccess<SprayPaintItem, bool>("isSpraying");
    private static readonly AccessTools.FieldRef<SprayPaintItem, float> sprayCanTankRef =
        AccessTools.FieldRefAccess<SprayPaintItem, float>("sprayCanTank");

    /// <summary>
    /// Maps each drone to the player spraying it, rebuilt at most once per frame and shared by
    /// every drone that asks.
    /// </summary>
    private static readonly Dictionary<DroneController, PlayerControllerB> sprayed = new();
    /// <summary>
    /// -1 never equals a frame count, so the first call always scans.
    /// </summary>
    private static int scannedFrame = -1;

    /// <summary>The player whose weed killer cloud is hitting this drone this frame, or null.</summary>
    internal static PlayerControllerB GetSprayer(DroneController drone)
    {
        // Only the first call in a frame scans. Later calls in the same frame read the cached map.
        if (scannedFrame != Time.frameCount)
        {
            Scan();
        }

        return sprayed.TryGetValue(drone, out PlayerControllerB player) ? player : null;
    }

    private static void Scan()
    {
        // Stamped before the early return, so a frame with no round still counts as scanned and is
        // not rescanned.
        scannedFrame = Time.frameCount;
        sprayed.Clear();

        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.gameplayCamera == null)
            {
                continue;
            }

            // The held object must be the weed killer bottle, in this player's hand and not
            // pocketed, spraying, with a tank above zero.
            if (player.currentlyHeldObjectServer is not SprayPaintItem spray || !IsSprayingWeedKiller(spray, player))
            {
                continue;
            }

            DroneController target =
                FindTarget(player.gameplayCamera.transform, round.collidersAndRoomMaskAndDefault, needsRepair: true);
            // If two players spray the same drone, the first one in allPlayerScripts order is the
            // sprayer.
            if (target != null && !sprayed.ContainsKey(target))
            {
                sprayed[target] = player;
            }
        }
    }

    private static bool IsSprayingWeedKiller(SprayPaintItem spray, PlayerControllerB holder)
    {
        return spray.isWeedKillerSprayBottle && spray.isHeld && !spray.isPocketed && spray.playerHeldBy == holder
               && isSprayingRef(spray) && sprayCanTankRef(spray) > 0f;
    }

    /// <summary>
    ///     Whether the player is holding vanilla's weed killer bottle, and whether it is empty. For the "change the
    ///     bottle" hint.
    /// </summary>
    internal static bool TryGetHeldWeedKiller(PlayerControllerB player, out bool empty)
    {
        // Stays false whenever no weed killer bottle is in hand.
        empty = false;
        if (player.currentlyHeldObjectServer is not SprayPaintItem spray ||
            !spray.isWeedKillerSprayBottle || spray.isPocketed)
        {
            return false;
        }

        empty = sprayCanTankRef(spray) <= 0f;
        return true;
    }

    /// <summary>
    ///     The drone this player is aiming at, for the "point at it and spray" hint: a drone needing repair first,
    ///     otherwise any drone.
    /// </summary>
    internal static DroneController FindHintTarget(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || player.gameplayCamera == null)
        {
            return null;
        }

        Transform camera = player.gameplayCamera.transform;
        int mask = round.collidersAndRoomMaskAndDefault;
        // A drone needing repair wins over any healthy drone, even a closer or better aimed one.
        return FindTarget(camera, mask, needsRepair: true) ?? FindTarget(camera, mask, needsRepair: false);
    }

    /// <summary>The drone the camera is most directly aimed at, within reach and in line of sight.</summary>
    private static DroneController FindTarget(Transform camera, int lineOfSightMask, bool needsRepair)
    {
        DroneController target = null;
        float bestAngle = float.MaxValue;
        float bestDistance = float.MaxValue;
        Vector3 eye = camera.position;

        foreach (DroneController drone in DroneRegistry.All)
        {
            if (drone == null || !drone.IsSpawned)
            {
                continue;
            }

            if (needsRepair && !drone.NeedsRepair)
            {
                continue;
            }

            Vector3 distance = drone.transform.position - eye;
            float metres = distance.magnitude;
            // Below a centimetre the direction is undefined, so a drone at the eye counts as dead
            // ahead.
            float angle = metres > 0.01f ? Vector3.Angle(camera.forward, distance) : 0f;
            // Line of sight is tested last, so it only runs for a drone in reach that would become
            // the new best.
            if (!RepairAim.InReach(metres, angle) || !RepairAim.IsBetter(angle, metres, bestAngle, bestDistance) ||
                !drone.HasLineOfSight(eye, drone.transform.position, lineOfSightMask))
            {
                continue;
            }

            target = drone;
            bestAngle = angle;
            bestDistance = metres;
        }

        return target;
    }
}
