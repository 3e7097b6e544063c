/*
 * Takes over the owner's AI interval for bees whose hive sits on a drone's cargo anchor, and makes
 * them follow that hive. Each interval the prefix checks the bees, the hive and the carrying
 * drone. If all of them qualify, it adds the bees to a tracking set, forces the swarm state,
 * steers the agent at the hive and skips vanilla. Otherwise it drops the bees from the set and
 * lets vanilla run. An EnemyAI.OnDestroy postfix removes destroyed bees from the set, and a
 * separate trigger-stay postfix reports bee contact to drones.
 */
using HarmonyLib;
using LCDrone.Cargo;
using LCDrone.Drone;
using System.Collections.Generic;
using UnityEngine;

namespace LCDrone.Patches;

// Bees whose hive is carried by an eligible drone follow that hive in the swarm state. The owner drives the movement. Every other
// bee keeps the unchanged vanilla path.
[HarmonyPatch(typeof(RedLocustBees), nameof(RedLocustBees.DoAIInterval))]
internal static class CircuitBeeDroneHivePatch
{
    private const int SwarmState = 2;

    /// <summary>
    /// Holds bees that passed every check on their latest owner interval; StopFollowing and Forget
    /// are the only removals.
    /// </summary>
    private static readonly HashSet<RedLocustBees> followingDroneHive = new();

    [HarmonyPrefix]
    private static bool DoAIIntervalPrefix(RedLocustBees __instance)
    {
        if (!__instance.IsOwner || __instance.isEnemyDead)
        {
            return true;
        }

        if (__instance.daytimeEnemyLeaving || __instance.stunNormalizedTimer > 0f || __instance.inSpecialAnimation || StartOfRound.Instance.allPlayersDead)
        {
            StopFollowing(__instance, "vanilla movement state took over");
            return true;
        }

        if (__instance.hive == null || !CargoAnchors.IsDroneCargoAnchor(__instance.hive.parentObject))
        {
            StopFollowing(__instance, "hive is no longer attached to a drone");
            return true;
        }

        DroneController drone = __instance.hive.parentObject?.GetComponentInParent<DroneController>();
        // Unlike the Barber patch, the drone must be outside the facility here, not inside.
        if (drone == null
            || !drone.isActiveAndEnabled
            || drone.IsDisabled
            || drone.IsInside
            || drone.OnShip
            || !drone.CircuitBeesAttackDrone)
        {
            StopFollowing(__instance, "hive carrier is not an eligible active drone");
            return true;
        }

        followingDroneHive.Add(__instance);

        // Switching only on a change avoids re-entering the state every interval.
        if (__instance.currentBehaviourStateIndex != SwarmState)
        {
            __instance.SwitchToBehaviourState(SwarmState);
        }

        __instance.targetPlayer = null;
        __instance.movingTowardsTargetPlayer = false;
        // The steering point is half a unit above the hive.
        __instance.lastKnownHivePosition = __instance.hive.transform.position + Vector3.up * 0.5f;
        if (__instance.searchForHive.inProgress)
        {
            __instance.StopSearch(__instance.searchForHive);
        }

        __instance.agent.acceleration = 16f;
        __instance.SetDestinationToPosition(__instance.lastKnownHivePosition);
        // Hands the destination straight to the agent and updates prevDestination with it.
        if (__instance.agent.enabled && __instance.agent.isOnNavMesh)
        {
            Vector3 destination = __instance.destination;
            Traverse prevDestination = Traverse.Create(__instance).Field("prevDestination");
            // Comparing with prevDestination skips re-pathing to an unchanged point.
            // prevDestination is stored only when SetDestination succeeds, so a rejected point is
            // tried again next interval.
            if (destination != prevDestination.GetValue<Vector3>() && __instance.agent.SetDestination(destination))
            {
                prevDestination.SetValue(destination);
            }
        }

        // Vanilla's DoAIInterval is skipped, so the position is synced here.
        __instance.SyncPositionToClients();
        // False skips vanilla DoAIInterval for this interval.
        return false;
    }

    private static void StopFollowing(RedLocustBees bees, string reason)
    {
        followingDroneHive.Remove(bees);
    }

    internal static void Forget(RedLocustBees bees) => followingDroneHive.Remove(bees);
}

// Drops destroyed bees from the following set.
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
internal static class CircuitBeeDroneHiveCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        // The postfix runs for every EnemyAI, so only bees are forgotten.
        if (__instance is RedLocustBees bees)
        {
            CircuitBeeDroneHivePatch.Forget(bees);
        }
    }
}

// When the bees' collider touches a drone, the owner reports the contact to that drone.
[HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
internal static class CircuitBeeDroneCollisionPatch
{
    [HarmonyPostfix]
    private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        if (__instance.mainScript is not RedLocustBees bees
            || !bees.IsOwner
            || bees.isEnemyDead
            || bees.stunNormalizedTimer > 0f
            || other == null
            || other.isTrigger)
        {
            return;
        }

        DroneController drone = other.GetComponentInParent<DroneController>();
        // There is no debounce or drone-state check here, so while contact lasts the drone is told
        // on every trigger-stay callback. Trigger colliders were already excluded above.
        if (drone != null)
        {
            drone.ReportCircuitBeeCollision(bees);
        }
    }
}
