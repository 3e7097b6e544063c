/*
 * Makes BlobAI slimes follow nearby drones and slow them. On the owner, each AI interval steers
 * the slime toward the nearest eligible drone within 4 units. It does not do this when the slime
 * is stunned, when a target player is within 4 units, or when all players are dead; the vanilla
 * behaviour then stays in control. Separately, on the server every Update tells each registered
 * drone, through SetHygrodereSlow keyed by the slime, whether this slime is within 4 units of it.
 * followedDrones maps each slime to the drone it follows. On destruction, Forget clears that entry
 * and withdraws the slime's slow from all drones.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(BlobAI), "DoAIInterval")]
internal static class HygrodereDronePatches
{
    private const float FollowRange = 4f;
    private static readonly Dictionary<BlobAI, DroneController> followedDrones = new();

    [HarmonyPostfix]
    private static void DoAIIntervalPostfix(BlobAI __instance)
    {
        // Only the owner steers the slime.
        if (!__instance.IsOwner || __instance.isEnemyDead)
        {
            return;
        }

        // 16 is 4 squared, so a target player within 4 units takes priority over any drone.
        bool playerCloser = __instance.targetPlayer != null
            && (__instance.targetPlayer.transform.position
                    - __instance.transform.position).sqrMagnitude < 16f;
        if (__instance.stunNormalizedTimer > 0f || playerCloser
            || StartOfRound.Instance.allPlayersDead)
        {
            ClearFollowTarget(
                __instance,
                "yielding to vanilla player/stun behavior");
            return;
        }

        DroneController drone = FindNearestDrone(__instance, FollowRange);
        if (drone == null || RoundManager.Instance == null)
        {
            ClearFollowTarget(__instance, "no eligible drone within follow range");
            return;
        }

        // The map is only overwritten when the nearest drone changes. For example, if a second
        // drone moves to 2 units while the followed one is at 3, the entry switches to the closer
        // drone.
        if (!followedDrones.TryGetValue(__instance, out DroneController previous)
            || previous != drone)
        {
            followedDrones[__instance] = drone;
        }

        // Stopping the player search and clearing movingTowardsTargetPlayer leaves the drone
        // position as the destination set in this interval.
        __instance.StopSearch(__instance.searchForPlayers);
        __instance.movingTowardsTargetPlayer = false;
        Vector3 dronePosition = RoundManager.Instance.GetNavMeshPosition(
            drone.transform.position,
            default,
            5f,
            __instance.agentMask);
        __instance.SetDestinationToPosition(dronePosition);
    }

    private static DroneController FindNearestDrone(BlobAI blob, float range)
    {
        DroneController nearest = null;
        // Seeding the best distance with range squared (16 for 4 units) means drones at or beyond
        // range are never picked. A tie keeps the drone met first.
        float nearestSq = range * range;
        foreach (DroneController drone in DroneRegistry.Snapshot)
        {
            if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled
                || !drone.IsInside || drone.OnShip || !drone.HygrodereFollowsDrone)
            {
                continue;
            }

            float sq = (drone.transform.position - blob.transform.position).sqrMagnitude;
            if (sq >= nearestSq)
            {
                continue;
            }

            nearest = drone;
            nearestSq = sq;
        }
        return nearest;
    }

    internal static void Forget(BlobAI blob)
    {
        ClearFollowTarget(blob, "Hygrodere removed");
        // Withdraws this slime's slow contribution from each drone so that a destroyed slime
        // leaves no entry behind.
        foreach (DroneController drone in DroneRegistry.Snapshot)
        {
            if (drone != null)
            {
                drone.SetHygrodereSlow(blob, false);
            }
        }
    }

    private static void ClearFollowTarget(BlobAI blob, string reason)
    {
        // Does nothing for a slime that follows no drone.
        if (!followedDrones.TryGetValue(blob, out DroneController previous))
        {
            return;
        }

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
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsServer)
        {
            return;
        }

        // Only the server updates the per-slime slow contributions.
        foreach (DroneController drone in DroneRegistry.Snapshot)
        {
            // Uses the same eligibility rules as FindNearestDrone. A dead slime or an out-of-range
            // drone reports false, which withdraws this slime's contribution instead of leaving an
            // earlier true in place.
            bool nearSlime = !__instance.isEnemyDead && drone != null
                && drone.isActiveAndEnabled && !drone.IsDisabled && drone.IsInside
                && !drone.OnShip && drone.HygrodereFollowsDrone
                && (drone.transform.position - __instance.transform.position).sqrMagnitude
                    < SlowRange * SlowRange;
            // Null entries in the snapshot are skipped.
            if (drone != null)
            {
                drone.SetHygrodereSlow(__instance, nearSlime);
            }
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
        {
            HygrodereDronePatches.Forget(blob);
        }
    }
}
