/*
 * Two patches make BlobAI react to nearby indoor drones. The DoAIInterval postfix, on the owner,
 * steers the blob toward the nearest eligible drone within 4 units. It does not do this while the
 * blob is stunned, once all players are dead, or while its target player is within 4 units (16
 * squared). The Update postfix runs on the server and tells every registered drone each frame
 * whether this blob is within 4 units, so the drone can apply or lift a slow. On destroy, the
 * follow entry is cleared and every drone is told the blob no longer slows it.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

// While no player is close and the Hygrodere is not stunned, follow the
// nearest active drone inside within follow range.
[HarmonyPatch(typeof(BlobAI), "DoAIInterval")]
internal static class HygrodereDronePatches
{
    private const float FollowRange = 4f;

    private static readonly Dictionary<BlobAI, DroneController> followedDrones = new();

    [HarmonyPostfix]
    private static void DoAIIntervalPostfix(BlobAI __instance)
    {
        if (!__instance.IsOwner || __instance.isEnemyDead)
            return;

        bool hasNearbyPlayer = __instance.targetPlayer != null
            && (__instance.targetPlayer.transform.position - __instance.transform.position).sqrMagnitude < 16f;
        if (__instance.stunNormalizedTimer > 0f || hasNearbyPlayer
            || StartOfRound.Instance.allPlayersDead)
        {
            ClearFollowTarget(__instance, "yielding to vanilla player/stun behavior");
            return;
        }

        // A null RoundManager is handled like having no drone, since the destination lookup needs
        // it.
        DroneController drone = FindNearestDrone(__instance, FollowRange);
        if (drone == null || RoundManager.Instance == null)
        {
            ClearFollowTarget(__instance, "no eligible drone within follow range");
            return;
        }
        if (!followedDrones.TryGetValue(__instance, out DroneController previousDrone)
            || previousDrone != drone)
        {
            followedDrones[__instance] = drone;
        }

        // Match vanilla searching/chasing bookkeeping before choosing its follow destination.
        __instance.StopSearch(__instance.searchForPlayers);
        __instance.movingTowardsTargetPlayer = false;
        // The navmesh lookup within 5 units, using the blob's agent mask, gives a reachable point
        // near the drone.
        Vector3 destination = RoundManager.Instance.GetNavMeshPosition(
            drone.transform.position, default, 5f, __instance.agentMask);
        __instance.SetDestinationToPosition(destination);
    }

    private static DroneController FindNearestDrone(BlobAI blob, float range)
    {
        // Each accepted candidate shrinks rangeSquared to its own distance, so later ones must be
        // strictly closer. For example, with range 4 (16), drones at 3 and 2 units shrink it to 9
        // and then 4, and the 2 unit drone is returned.
        float rangeSquared = range * range;
        DroneController nearest = null;

        foreach (DroneController candidate in DroneRegistry.All)
        {
            if (candidate == null || !candidate.isActiveAndEnabled
                || candidate.IsDisabled || !candidate.IsInside
                || candidate.OnShip || !candidate.HygrodereFollowsDrone)
            {
                continue;
            }

            float distance = (candidate.transform.position - blob.transform.position).sqrMagnitude;
            if (distance >= rangeSquared)
                continue;

            nearest = candidate;
            rangeSquared = distance;
        }

        return nearest;
    }

    internal static void Forget(BlobAI blob)
    {
        ClearFollowTarget(blob, "Hygrodere removed");
        foreach (DroneController drone in DroneRegistry.All)
        {
            if (drone != null)
                drone.SetHygrodereSlow(blob, false);
        }
    }

    private static void ClearFollowTarget(BlobAI blob, string reason)
    {
        if (followedDrones.TryGetValue(blob, out _))
            followedDrones.Remove(blob);
    }
}

[HarmonyPatch(typeof(BlobAI), "Update")]
internal static class HygrodereDroneSlowPatch
{
    private const float SlowRange = 4f;

    [HarmonyPostfix]
    private static void UpdatePostfix(BlobAI __instance)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer)
            return;

        // Every drone is updated each frame, with false for drones out of range or ineligible and
        // for all drones once the blob is dead, so a slow set earlier is lifted.
        foreach (DroneController drone in DroneRegistry.All)
        {
            bool inRange = !__instance.isEnemyDead
                && drone != null && drone.isActiveAndEnabled
                && !drone.IsDisabled
                && drone.IsInside && !drone.OnShip
                && drone.HygrodereFollowsDrone
                && (drone.transform.position - __instance.transform.position).sqrMagnitude < SlowRange * SlowRange;
            if (drone != null)
                drone.SetHygrodereSlow(__instance, inRange);
        }
    }
}

[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class HygrodereDroneCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is BlobAI blob)
            HygrodereDronePatches.Forget(blob);
    }
}
