/*
 * Postfix on ForestGiantAI.DoAIInterval that starts the giant's built-in investigation toward a
 * drone. On the owner, in behaviour state 0, it picks the nearest eligible drone in line of sight
 * and aims the investigation at the navmesh point nearest to it. giantsThatNoticedDrone lets this
 * happen once per sighting and is cleared when the giant leaves state 0 or loses sight, so a later
 * sighting can start another. The other sets only record which condition held on the last
 * interval. An OnDestroy postfix removes a destroyed giant from every set.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

// ForestGiantAI.DoAIInterval already implements the navigation investigation
// cycle. Reuse that path when the giant visually notices an activated drone.
[HarmonyPatch(typeof(ForestGiantAI), "DoAIInterval")]
internal static class ForestGiantDroneAwarenessPatches
{
    /// <summary>
    /// Passed as the range argument of the line-of-sight check, with 45 as the other argument.
    /// </summary>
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
            return;

        giantsLoggedInitialCheck.Add(__instance);
        if (__instance.currentBehaviourStateIndex != 0)
        {
            giantsLoggedNonIdleState.Add(__instance);
            giantsWithVisibleDrone.Remove(__instance);
            giantsThatNoticedDrone.Remove(__instance);
            giantsLoggedExistingInvestigation.Remove(__instance);
            return;
        }
        giantsLoggedNonIdleState.Remove(__instance);

        DroneController drone = null;
        int activeDroneCount = 0;
        float bestDistance = float.PositiveInfinity;
        foreach (DroneController candidate in DroneRegistry.All)
        {
            if (candidate == null || !candidate.isActiveAndEnabled
                || candidate.IsDisabled
                || candidate.OnShip || !candidate.ForestGiantInvestigatesDrone)
            {
                continue;
            }

            activeDroneCount++;
            // Squared distances are enough for ordering, and testing distance first skips the
            // line-of-sight check for drones no closer than the current best. For example, drones
            // at 10 and 20 units give 100 and 400, so the nearer visible one wins.
            float distance = (candidate.transform.position - __instance.transform.position).sqrMagnitude;
            if (distance < bestDistance
                && __instance.CheckLineOfSightForPosition(candidate.transform.position, 45f,
                    DroneNoticeRange))
            {
                drone = candidate;
                bestDistance = distance;
            }
        }

        if (drone == null)
        {
            if (!giantsWithVisibleDrone.Remove(__instance))
                giantsLoggedNoVisibleDrone.Add(__instance);
            giantsThatNoticedDrone.Remove(__instance);
            giantsLoggedExistingInvestigation.Remove(__instance);
            return;
        }
        if (giantsWithVisibleDrone.Add(__instance))
            giantsLoggedNoVisibleDrone.Remove(__instance);

        // A giant that is already investigating is left alone and is not marked as having noticed,
        // so once that investigation ends, a drone still in view can start a new one.
        if (__instance.investigating)
        {
            giantsLoggedExistingInvestigation.Add(__instance);
            return;
        }
        giantsLoggedExistingInvestigation.Remove(__instance);

        // Only begin one investigation. The vanilla investigation timer and
        // repeated searches handle everything after this first visual notice.
        if (!giantsThatNoticedDrone.Add(__instance))
            return;

        // Snaps the drone position to the navmesh within 5 units using the giant's agent mask, so
        // the target is a point the agent can path to.
        __instance.investigatePosition = RoundManager.Instance.GetNavMeshPosition(
            drone.transform.position, default, 5f, __instance.agentMask);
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

[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class ForestGiantDroneAwarenessCleanupPatches
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is ForestGiantAI giant)
            ForestGiantDroneAwarenessPatches.Forget(giant);
    }
}
