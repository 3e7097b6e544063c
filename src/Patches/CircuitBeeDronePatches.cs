/*
 * Extends the bees' AI interval, on the owner only, in two ways. While their hive hangs from a
 * drone cargo anchor, the prefix keeps the bees in state 2 and steers them to the hive, skipping
 * the vanilla interval. While the hive lies on the ground, the postfix starts a defense against a
 * visible drone near it. DefendHivePrefix then keeps the bees on that drone until it leaves, a
 * player threatens the hive or vanilla state changes. Tracking sets are cleared on destroy, and a
 * separate trigger patch reports bee contact with a drone's solid colliders.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

// Bees follow their hive while a drone carries it, and defend their hive on the ground against drones coming
// near it (owner).
[HarmonyPatch(typeof(RedLocustBees), nameof(RedLocustBees.DoAIInterval))]
static class CircuitBeeDroneHivePatch
{
    /// <summary>
    /// Also used as the agent's acceleration while following a carried hive.
    /// </summary>
    const float SightRange = 16;
    /// <summary>
    /// Defense starts within defenseDistance of the hive but only ends beyond defenseDistance + 5,
    /// so a drone at the edge doesn't flip the bees between states.
    /// </summary>
    const float LeashSlack = 5; // extra distance from the hive before the bees stop defending
    static readonly HashSet<RedLocustBees> followingDroneHive = [];
    /// <summary>
    /// The drone each defending swarm is after; presence of a key means the defense is active.
    /// </summary>
    static readonly Dictionary<RedLocustBees, DroneController> defendingAgainst = [];

    [HarmonyPrefix]
    static bool DoAIIntervalPrefix(RedLocustBees __instance)
    {
        if (!__instance.IsOwner || __instance.isEnemyDead)
            return true;
        // In these states vanilla AI runs, and both following and defending end.
        if (__instance.daytimeEnemyLeaving || __instance.stunNormalizedTimer > 0 || __instance.inSpecialAnimation || StartOfRound.Instance.allPlayersDead)
        {
            StopFollowing(__instance, "vanilla movement state took over");
            StopDefending(__instance, "vanilla movement state took over");
            return true;
        }
        // The hive isn't on a drone, so the defense path decides whether vanilla runs.
        if (__instance.hive == null || !Cargo.CargoAnchors.IsDroneCargoAnchor(__instance.hive.parentObject))
        {
            StopFollowing(__instance, "hive is no longer attached to a drone");
            return DefendHivePrefix(__instance);
        }
        // A carried hive can't be defended on the ground, so any defense ends.
        StopDefending(__instance, "hive is aboard a drone");
        var drone = __instance.hive.parentObject?.GetComponentInParent<DroneController>();
        // A carrier that is disabled, inside, on the ship or has the setting off leaves the bees
        // to vanilla.
        if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.IsInside || drone.OnShip || !drone.CircuitBeesAttackDrone)
        {
            StopFollowing(__instance, "hive carrier is not an eligible active drone");
            return true;
        }
        followingDroneHive.Add(__instance);
        // State 2 serves as the follow state; switching only when needed avoids repeating the
        // switch every interval.
        if (__instance.currentBehaviourStateIndex != 2)
            __instance.SwitchToBehaviourState(2);
        __instance.targetPlayer = null;
        __instance.movingTowardsTargetPlayer = false;
        // Aims half a metre above the hive.
        __instance.lastKnownHivePosition = __instance.hive.transform.position + Vector3.up * 0.5f;
        if (__instance.searchForHive.inProgress)
            __instance.StopSearch(__instance.searchForHive);
        __instance.agent.acceleration = SightRange;
        __instance.SetDestinationToPosition(__instance.lastKnownHivePosition);
        // The agent is only given a path when enabled and on the navmesh, and only when the
        // destination differs from the last one that was accepted.
        if (__instance.agent.enabled && __instance.agent.isOnNavMesh)
        {
            var destination = __instance.destination;
            // A path is only made on a new destination.
            if (destination != __instance.prevDestination && __instance.agent.SetDestination(destination))
                __instance.prevDestination = destination;
        }
        __instance.SyncPositionToClients();
        // Skips the vanilla interval while following.
        return false;
    }

    // Idle bees with their hive on the ground start defending it against a visible eligible drone near the hive.
    [HarmonyPostfix]
    static void DoAIIntervalPostfix(RedLocustBees __instance)
    {
        // Only idle bees in state 0 with a hive on the ground and no player target start a
        // defense, and swarms already defending are skipped.
        if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 0 || defendingAgainst.ContainsKey(__instance)
            || __instance.targetPlayer != null || __instance.daytimeEnemyLeaving || __instance.stunNormalizedTimer > 0 || __instance.inSpecialAnimation
            || __instance.hive == null || __instance.hive.isHeld || StartOfRound.Instance.allPlayersDead)
            return;
        var bees = __instance;
        // A 360-degree view up to SightRange; the drone must also be within defenseDistance of the
        // hive, not just of the bees.
        var drone = DroneEnemyChase.FindNearestVisibleDrone(bees, SightRange,
            candidate => IsEligible(candidate) && IsNearHive(bees, candidate, bees.defenseDistance), 360);
        if (drone == null)
            return;
        defendingAgainst[bees] = drone;
        // The destination is applied at once instead of waiting for the next interval.
        bees.SwitchToBehaviourState(1);
        bees.SetDestinationToPosition(GetChasePosition(bees, drone));
        DroneEnemyChase.ApplyDestination(bees);
    }

    // Keeps the defending bees on the drone until it leaves the hive area, a player comes near the hive or the
    // vanilla AI takes over.
    static bool DefendHivePrefix(RedLocustBees bees)
    {
        if (!defendingAgainst.TryGetValue(bees, out var drone))
            return true; // nothing being defended, the vanilla behavior is untouched
        // Any vanilla move to another state, a player target, or the hive being picked up ends the
        // defense.
        if (bees.currentBehaviourStateIndex != 1 || bees.targetPlayer != null || bees.hive == null || bees.hive.isHeld)
        {
            StopDefending(bees, "vanilla state took over");
            return true;
        }
        // Uses the leash distance, wider than the start distance.
        if (!IsEligible(drone) || !IsNearHive(bees, drone, bees.defenseDistance + LeashSlack))
        {
            StopDefending(bees, "drone left the hive area");
            return true;
        }
        if (IsPlayerThreateningHive(bees))
        {
            StopDefending(bees, "a player came near the hive");
            // Defense ends and the bees are put back to state 0 before vanilla runs this interval.
            bees.SwitchToBehaviourState(0);
            return true;
        }
        bees.targetPlayer = null;
        bees.movingTowardsTargetPlayer = false;
        bees.SetDestinationToPosition(GetChasePosition(bees, drone));
        DroneEnemyChase.ApplyBaseMovementAndSync(bees);
        return false;
    }

    static bool IsPlayerThreateningHive(RedLocustBees bees)
    {
        var player = bees.CheckLineOfSightForPlayer(360, 16, 1);
        // A player seen within 16 m counts only if that player is within defenseDistance of the
        // hive.
        return player != null && Vector3.Distance(player.transform.position, bees.hive.transform.position) < bees.defenseDistance;
    }

    static Vector3 GetChasePosition(RedLocustBees bees, DroneController drone) =>
        RoundManager.Instance.GetNavMeshPosition(drone.transform.position, default(NavMeshHit), 5f, bees.agent.areaMask);

    static bool IsNearHive(RedLocustBees bees, DroneController drone, float distance) =>
        bees.hive != null && Vector3.Distance(drone.transform.position, bees.hive.transform.position) < distance;

    /// <summary>
    /// Unlike the spider's drones, these must be outside.
    /// </summary>
    static bool IsEligible(DroneController drone) =>
        drone != null
        && drone.isActiveAndEnabled
        && !drone.IsDisabled
        && !drone.IsInside
        && !drone.OnShip
        && drone.CircuitBeesAttackDrone;

    static void StopDefending(RedLocustBees bees, string reason)
    {
        defendingAgainst.Remove(bees);
    }

    static void StopFollowing(RedLocustBees bees, string reason)
    {
        followingDroneHive.Remove(bees);
    }

    internal static void Forget(RedLocustBees bees)
    {
        followingDroneHive.Remove(bees);
        defendingAgainst.Remove(bees);
    }
}

// Stops tracking bees that are destroyed.
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
static class CircuitBeeDroneHiveCleanupPatch
{
    [HarmonyPostfix]
    static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is RedLocustBees bees)
            CircuitBeeDroneHivePatch.Forget(bees);
    }
}

// Bees touching a drone (owner): the drone is told about the collision with a solid collider of it.
[HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay))]
static class CircuitBeeDroneCollisionPatch
{
    [HarmonyPostfix]
    static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        // Trigger colliders are skipped, so only solid drone colliders report; no drone setting is
        // checked here.
        if (__instance.mainScript is not RedLocustBees bees || !bees.IsOwner || bees.isEnemyDead || bees.stunNormalizedTimer > 0 || other == null || other.isTrigger)
            return;
        var drone = other.GetComponentInParent<DroneController>();
        if (drone != null)
            drone.ReportCircuitBeeCollision(bees);
    }
}
