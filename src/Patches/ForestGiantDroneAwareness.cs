/*
 * On the owning client, runs after each ForestGiantAI AI interval while the giant is idle in state
 * 0. It finds the nearest registered drone that is active, not disabled, off the ship and flagged
 * for giant investigation, and that passes the giant's line-of-sight check. If such a drone exists
 * and the giant is not already investigating, the giant's investigate position is set to a navmesh
 * point near that drone. This happens once per continuous sighting. Per-giant sets track sightings
 * and state changes, and Forget, called from the OnDestroy patch, clears every one of them.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(ForestGiantAI), "DoAIInterval")]
internal static class ForestGiantDroneAwarenessPatches
{
    private const int DroneNoticeRange = 45;
    private static readonly HashSet<ForestGiantAI> giantsThatNoticedDrone = new();
    private static readonly HashSet<ForestGiantAI> giantsLoggedInitialCheck = new();
    private static readonly HashSet<ForestGiantAI> giantsLoggedNonIdleState = new();
    private static readonly HashSet<ForestGiantAI> giantsWithVisibleDrone = new();
    private static readonly HashSet<ForestGiantAI> giantsLoggedExistingInvestigation = new();
    private static readonly HashSet<ForestGiantAI> giantsLoggedNoVisibleDrone = new();

    [HarmonyPostfix]
    private static void DoAIIntervalPostfix(ForestGiantAI __instance)
    {
        if (!__instance.IsOwner || __instance.isEnemyDead)
        {
            return;
        }

        giantsLoggedInitialCheck.Add(__instance);

        // Leaving idle resets the sighting state, so a drone seen after the giant returns to idle
        // can start a fresh investigation.
        if (__instance.currentBehaviourStateIndex != 0)
        {
            giantsLoggedNonIdleState.Add(__instance);
            giantsWithVisibleDrone.Remove(__instance);
            giantsThatNoticedDrone.Remove(__instance);
            giantsLoggedExistingInvestigation.Remove(__instance);
            return;
        }

        giantsLoggedNonIdleState.Remove(__instance);

        DroneController nearestDrone = null;
        int eligibleDrones = 0;
        float nearestDistanceSqr = float.PositiveInfinity;
        foreach (DroneController drone in DroneRegistry.Snapshot)
        {
            if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.OnShip
                || !drone.ForestGiantInvestigatesDrone)
            {
                continue;
            }

            eligibleDrones++;

            float distanceSqr = (drone.transform.position - __instance.transform.position).sqrMagnitude;
            // The squared-distance test runs first, so the line-of-sight check is only made for
            // drones closer than the best so far. For example, with drones at 20 and 30 units met
            // in that order, the 30-unit drone is skipped without a sight check.
            if (distanceSqr >= nearestDistanceSqr
                || !__instance.CheckLineOfSightForPosition(
                    drone.transform.position,
                    45f,
                    DroneNoticeRange))
            {
                continue;
            }

            nearestDrone = drone;
            nearestDistanceSqr = distanceSqr;
        }

        // Losing sight of every drone clears the noticed flag, so seeing a drone again later sends
        // the giant once more.
        if (nearestDrone == null)
        {
            if (!giantsWithVisibleDrone.Remove(__instance))
            {
                giantsLoggedNoVisibleDrone.Add(__instance);
            }
            giantsThatNoticedDrone.Remove(__instance);
            giantsLoggedExistingInvestigation.Remove(__instance);
            return;
        }

        if (giantsWithVisibleDrone.Add(__instance))
        {
            giantsLoggedNoVisibleDrone.Remove(__instance);
        }

        // An investigation already under way is left alone and not redirected toward the drone.
        if (__instance.investigating)
        {
            giantsLoggedExistingInvestigation.Add(__instance);
            return;
        }

        giantsLoggedExistingInvestigation.Remove(__instance);

        // Add fails when this sighting already sent the giant, so the giant is not re-targeted
        // every interval as the drone moves.
        if (!giantsThatNoticedDrone.Add(__instance))
        {
            return;
        }

        // The drone position, a 5-unit radius and the giant's agent mask go to GetNavMeshPosition
        // to get the point the giant walks to.
        __instance.investigatePosition = RoundManager.Instance.GetNavMeshPosition(
            nearestDrone.transform.position,
            default,
            5f,
            __instance.agentMask);
        __instance.investigating = true;
    }

    internal static void Forget(ForestGiantAI giant)
    {
        giantsThatNoticedDrone.Remove(giant);
        giantsLoggedInitialCheck.Remove(giant);
        giantsLoggedNonIdleState.Remove(giant);
        giantsWithVisibleDrone.Remove(giant);
        giantsLoggedExistingInvestigation.Remove(giant);
        giantsLoggedNoVisibleDrone.Remove(giant);
    }
}

/// <summary>
/// Patches the shared EnemyAI.OnDestroy and filters for giants, so destroyed giants are dropped
/// from every set.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class ForestGiantDroneAwarenessCleanupPatches
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is ForestGiantAI giant)
        {
            ForestGiantDroneAwarenessPatches.Forget(giant);
        }
    }
}
