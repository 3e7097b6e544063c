/*
 * Lets JesterAI react to drones in two states. In state 0, on the server owner and with no player
 * visible, the interval prefix replaces the vanilla interval and walks toward a seen drone. The
 * Update postfix then counts down beginCrankingTimer while that sighting stays fresh and switches
 * to state 1 when the timer runs out. In state 2, the interval postfix steers toward the nearest
 * reachable drone within 40 units, and the Update prefix holds noPlayersToChaseTimer at 5 while
 * such a drone exists. Drone contact through the collision trigger is reported to the drone.
 * seenDrones and huntedDrones hold per-jester state and are cleared on destroy.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(JesterAI))]
internal static class JesterDronePatches
{
    private const float NoticeRange = 25f;
    private const float ViewWidth = 70f;
    private const float SeenGrace = 0.5f;
    private const float FollowLeash = 40f;
    private const float PoppedHuntRange = 40f;
    private static readonly Dictionary<JesterAI, (DroneController Drone, float Time)> seenDrones = new();
    private static readonly Dictionary<JesterAI, DroneController> huntedDrones = new();

    [HarmonyPatch("DoAIInterval")]
    [HarmonyPrefix]
    private static bool DoAIIntervalPrefix(JesterAI __instance)
    {
        // Any condition that rules out drone behaviour drops the sighting and lets the vanilla
        // interval run. Only a server owner in state 0, with no target player and at least one
        // living player, goes on.
        if (!__instance.IsServer || !__instance.IsOwner || __instance.isEnemyDead
            || __instance.currentBehaviourStateIndex != 0
            || __instance.targetPlayer != null || StartOfRound.Instance == null
            || StartOfRound.Instance.livingPlayers == 0)
        {
            seenDrones.Remove(__instance);
            return true;
        }

        // Preserve vanilla priority: a visible player always beats a drone.
        if (__instance.TargetClosestPlayer(3f, true, ViewWidth))
        {
            // TargetClosestPlayer serves only as a yes/no test, because targetPlayer is reset to
            // null on both branches and no target is left behind.
            seenDrones.Remove(__instance);
            __instance.targetPlayer = null;
            return true;
        }
        __instance.targetPlayer = null;

        DroneController drone = null;
        // A drone still held in seenDrones is kept while it is eligible and reachable within the
        // 40-unit leash, even when it is out of view. The Update postfix drops sightings older
        // than 0.5 seconds, and that bounds this grace.
        if (seenDrones.TryGetValue(__instance, out var graceful)
            && IsEligible(graceful.Drone)
            && CanReach(__instance, graceful.Drone, FollowLeash))
        {
            drone = graceful.Drone;
        }
        if (drone == null)
        {
            // Otherwise a new drone is searched for in view within 25 units.
            drone = DroneEnemyChase.FindNearestVisibleDrone(
                __instance, NoticeRange, IsEligible, ViewWidth);
        }

        if (drone == null)
        {
            seenDrones.Remove(__instance);
            return true;
        }

        // Stamping the time refreshes the 0.5-second window checked by the Update postfix.
        seenDrones[__instance] = (drone, Time.time);

        // A stunned jester gets zero speed, so it stays put while still aimed at the drone.
        __instance.agent.speed = __instance.stunNormalizedTimer > 0f ? 0f : 5f;
        __instance.agent.stoppingDistance = 4f;
        __instance.addPlayerVelocityToDestination = 0f;
        __instance.movingTowardsTargetPlayer = false;
        if (__instance.roamMap.inProgress)
        {
            __instance.StopSearch(__instance.roamMap, true);
        }
        __instance.SetDestinationToPosition(drone.transform.position);
        DroneEnemyChase.ApplyBaseMovementAndSync(__instance);

        // Returning false skips the vanilla interval for this tick; the drone movement above takes
        // its place.
        return false;
    }

    [HarmonyPatch("DoAIInterval")]
    [HarmonyPostfix]
    private static void DoAIIntervalPostfix(JesterAI __instance)
    {
        if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 2
            || __instance.targetPlayer != null || __instance.inKillAnimation)
        {
            huntedDrones.Remove(__instance);
            return;
        }

        DroneController drone = FindDroneToHunt(__instance);
        if (drone == null)
        {
            if (huntedDrones.TryGetValue(__instance, out DroneController lost))
            {
                huntedDrones.Remove(__instance);
            }
            return;
        }

        // The drone is picked again every interval, so the jester switches to whichever reachable
        // drone is now nearest.
        huntedDrones[__instance] = drone;

        if (__instance.roamMap.inProgress)
        {
            __instance.StopSearch(__instance.roamMap);
        }
        __instance.SetDestinationToPosition(drone.transform.position);
        DroneEnemyChase.ApplyDestination(__instance);
    }

    [HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay))]
    [HarmonyPostfix]
    private static void CollisionPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        // Only an owning jester in state 2 that is not stunned reports contact.
        // GetComponentInParent finds the drone from any of its child colliders.
        if (__instance.mainScript is not JesterAI jester || other == null
            || !jester.IsOwner || jester.currentBehaviourStateIndex != 2
            || jester.stunNormalizedTimer > 0f)
        {
            return;
        }

        DroneController drone = other.GetComponentInParent<DroneController>();
        if (drone != null)
        {
            drone.ReportEnemyContact(jester, DroneContact.Jester);
        }
    }

    [HarmonyPatch("Update")]
    [HarmonyPrefix]
    private static void UpdatePrefix(JesterAI __instance)
    {
        // A jester that is chasing a player, or whose timer is already at or above 5, is left to
        // the vanilla Update.
        if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 2
            || __instance.targetingPlayer || __instance.noPlayersToChaseTimer >= 5f)
        {
            return;
        }

        // A cached drone that is still eligible is kept without a new range or reach check; only a
        // missing or ineligible one starts a new search.
        if (!huntedDrones.TryGetValue(__instance, out DroneController cached) || !IsEligible(cached))
        {
            // Keep the popped chase alive while a reachable drone is being hunted.
            DroneController replacement = FindDroneToHunt(__instance);
            if (replacement == null)
            {
                return;
            }

            huntedDrones[__instance] = replacement;
        }
        // Set before the vanilla Update runs, and only when a hunted drone exists.
        __instance.noPlayersToChaseTimer = 5f;
    }

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(JesterAI __instance)
    {
        if (!seenDrones.TryGetValue(__instance, out var seen))
        {
            return;
        }
        // The sighting is dropped when the jester is no longer owner, is dead, has left state 0,
        // its drone has turned ineligible, or more than 0.5 seconds have passed since the interval
        // last saw the drone.
        if (!__instance.IsOwner || __instance.isEnemyDead
            || __instance.currentBehaviourStateIndex != 0
            || Time.time - seen.Time > SeenGrace || !IsEligible(seen.Drone))
        {
            seenDrones.Remove(__instance);
            return;
        }
        // A player target pauses the countdown but keeps the sighting.
        if (__instance.targetPlayer != null)
        {
            return;
        }

        // Counts down by frame time. For example, a timer at 1 reaches zero after about one second
        // of unbroken drone sightings, and the jester then enters state 1.
        __instance.beginCrankingTimer -= Time.deltaTime;
        if (__instance.beginCrankingTimer <= 0f)
        {
            seenDrones.Remove(__instance);
            __instance.SwitchToBehaviourState(1);
        }
    }

    /// <summary>
    /// Patches EnemyAI.OnDestroy from inside this class so both per-jester maps let go of destroyed
    /// jesters.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is JesterAI jester)
        {
            seenDrones.Remove(jester);
            huntedDrones.Remove(jester);
        }
    }

    private static DroneController FindDroneToHunt(JesterAI jester)
    {
        DroneController nearest = null;
        // Starting at the 40-unit leash, each hit lowers the limit. For example, with drones at 30
        // and 20 units, the 20-unit drone is tested against 30 after the first passes CanReach.
        float nearestRange = FollowLeash;
        foreach (DroneController drone in DroneRegistry.Snapshot)
        {
            if (!IsEligible(drone))
            {
                continue;
            }
            float range = Vector3.Distance(drone.transform.position, jester.transform.position);
            if (range < nearestRange && CanReach(jester, drone, nearestRange))
            {
                nearest = drone;
                nearestRange = range;
            }
        }

        return nearest;
    }

    /// <summary>
    /// A drone counts as reachable when it is within range and PathIsIntersectedByLineOfSight
    /// returns false for the navmesh point found within 5 units of it.
    /// </summary>
    private static bool CanReach(JesterAI jester, DroneController drone, float range)
    {
        if (Vector3.Distance(drone.transform.position, jester.transform.position) > range)
        {
            return false;
        }

        Vector3 destination = RoundManager.Instance.GetNavMeshPosition(
            drone.transform.position, default, 5f, jester.agent.areaMask);
        return !jester.PathIsIntersectedByLineOfSight(destination);
    }

    /// <summary>
    /// A drone is eligible when it passes DroneEnemyChase.IsActiveInside and has
    /// JesterWindsUpForDrone set.
    /// </summary>
    private static bool IsEligible(DroneController drone)
    {
        return DroneEnemyChase.IsActiveInside(drone) && drone.JesterWindsUpForDrone;
    }
}
