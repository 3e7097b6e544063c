/*
 * Links outdoor enemies to drones in three ways. A trigger-stay postfix reports a contact to a
 * touched drone, from BaboonBirdAI, or from GiantKiwiAI when it attacks right after hitting the
 * ground. Scan patches wrap each enemy's sight routines in DroneThreat.BeginScan and EndScan,
 * carrying the watcher kind through Harmony's __state; finalizers run even if the original throws,
 * so each scan that begins is ended. A DocileLocustBeesAI prefix switches the swarm into state 1
 * when an outdoor drone comes close and keeps skipping the original interval while the drone stays
 * near.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
    internal static class OutdoorThreatDroneContactPatch
    {
        [HarmonyPostfix]
        private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
        {
            EnemyAI enemy = __instance.mainScript;
            // Only the owning peer reports, and only for a living, unstunned enemy.
            if (other == null || enemy == null || !enemy.IsOwner || enemy.isEnemyDead ||
                enemy.stunNormalizedTimer > 0f)
            {
                return;
            }

            DroneContact contact;
            switch (enemy)
            {
                case BaboonBirdAI _:
                    contact = DroneContact.BaboonHawk;
                    break;
                // GiantKiwiAI counts only while attacking and within 0.2 s of hitting the ground;
                // every other enemy type returns.
                case GiantKiwiAI kiwi when kiwi.attacking && kiwi.timeSinceHittingGround < 0.2f:
                    contact = DroneContact.Sapsucker;
                    break;
                default:
                    return;
            }

            // The collider may sit on a child of the drone, hence the parent lookup; anything that
            // isn't part of a drone is ignored.
            DroneController drone = other.GetComponentInParent<DroneController>();
            if (drone != null)
            {
                drone.ReportEnemyContact(enemy, contact);
            }
        }
    }

    [HarmonyPatch]
    internal static class OutdoorThreatScanPatches
    {
        [HarmonyPatch(typeof(BaboonBirdAI), "DoLOSCheck")]
        [HarmonyPrefix]
        private static void BaboonScanPrefix(out DroneThreat.Watcher __state)
        {
            __state = DroneThreat.BeginScan(DroneThreat.Watcher.BaboonHawk);
        }

        [HarmonyPatch(typeof(BaboonBirdAI), "DoLOSCheck")]
        [HarmonyFinalizer]
        private static void BaboonScanFinalizer(DroneThreat.Watcher __state)
        {
            DroneThreat.EndScan(__state);
        }

        [HarmonyPatch(typeof(GiantKiwiAI), "CheckLOSForCreatures")]
        [HarmonyPrefix]
        private static void SapsuckerScanPrefix(out DroneThreat.Watcher __state)
        {
            __state = DroneThreat.BeginScan(DroneThreat.Watcher.Sapsucker);
        }

        [HarmonyPatch(typeof(GiantKiwiAI), "CheckLOSForCreatures")]
        [HarmonyFinalizer]
        private static void SapsuckerScanFinalizer(DroneThreat.Watcher __state)
        {
            DroneThreat.EndScan(__state);
        }

        [HarmonyPatch(typeof(RadMechAI), "CheckSightForThreat")]
        [HarmonyPrefix]
        private static void OldBirdScanPrefix(out DroneThreat.Watcher __state)
        {
            __state = DroneThreat.BeginScan(DroneThreat.Watcher.OldBird);
        }

        [HarmonyPatch(typeof(RadMechAI), "CheckSightForThreat")]
        [HarmonyFinalizer]
        private static void OldBirdScanFinalizer(DroneThreat.Watcher __state)
        {
            DroneThreat.EndScan(__state);
        }

        /// <summary>
        /// DoAIInterval is also wrapped as an OldBird scan, and ReleaseIfNotAllowed is called
        /// inside that window before the original runs.
        /// </summary>
        [HarmonyPatch(typeof(RadMechAI), "DoAIInterval")]
        [HarmonyPrefix]
        private static void OldBirdIntervalPrefix(RadMechAI __instance, out DroneThreat.Watcher __state)
        {
            __state = DroneThreat.BeginScan(DroneThreat.Watcher.OldBird);
            DroneThreat.ReleaseIfNotAllowed(__instance);
        }

        [HarmonyPatch(typeof(RadMechAI), "DoAIInterval")]
        [HarmonyFinalizer]
        private static void OldBirdIntervalFinalizer(DroneThreat.Watcher __state)
        {
            DroneThreat.EndScan(__state);
        }
    }

    [HarmonyPatch(typeof(DocileLocustBeesAI), "DoAIInterval")]
    internal static class RoamingLocustDronePatches
    {
        /// <summary>
        /// Distance that makes an idle swarm switch to state 1; once in state 1, it keeps skipping
        /// the original while a drone is within 14 units.
        /// </summary>
        private const float FlushRadius = 8f;

        private static readonly HashSet<DocileLocustBeesAI> fleeingFromDrone = new HashSet<DocileLocustBeesAI>();

        /// <summary>
        /// Returning false skips the original DoAIInterval. Example: with a drone 10 units away, a
        /// swarm in state 0 is left to the original because 10 is past 8, but a swarm already in
        /// state 1 keeps skipping it because 10 is within 14.
        /// </summary>
        [HarmonyPrefix]
        private static bool DoAIIntervalPrefix(DocileLocustBeesAI __instance)
        {
            // The original runs unchanged on non-owners, and for a dead, leaving, stunned or
            // animating swarm or when all players are dead.
            if (!__instance.IsOwner ||
                __instance.isEnemyDead ||
                __instance.daytimeEnemyLeaving ||
                StartOfRound.Instance.allPlayersDead ||
                __instance.stunNormalizedTimer > 0f ||
                __instance.inSpecialAnimation)
            {
                return true;
            }

            if (__instance.currentBehaviourStateIndex != 1)
            {
                fleeingFromDrone.Remove(__instance);
            }

            DroneController activeThreat = FindDroneWithin(__instance, 14f);
            if (__instance.currentBehaviourStateIndex == 1 && activeThreat != null)
            {
                // The original is replaced by the base movement and position sync, so the swarm
                // keeps heading for its current destination.
                ApplyBaseMovementAndSync(__instance);
                return false;
            }

            if (__instance.currentBehaviourStateIndex == 1)
            {
                fleeingFromDrone.Remove(__instance);
            }

            DroneController detectedThreat = FindDroneWithin(__instance, FlushRadius);
            if (__instance.currentBehaviourStateIndex == 0 && detectedThreat != null)
            {
                fleeingFromDrone.Add(__instance);
                __instance.SwitchToBehaviourState(1);
                ApplyBaseMovementAndSync(__instance);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the pending destination only when it changed and the agent is on the NavMesh.
        /// prevDestination is updated only after SetDestination succeeds, so a failed request is
        /// retried next interval; the position sync runs either way.
        /// </summary>
        private static void ApplyBaseMovementAndSync(DocileLocustBeesAI locust)
        {
            if (locust.moveTowardsDestination && locust.agent.enabled && locust.agent.isOnNavMesh)
            {
                Vector3 destination = locust.destination;
                if (destination != locust.prevDestination && locust.agent.SetDestination(destination))
                {
                    locust.prevDestination = destination;
                }
            }

            locust.SyncPositionToClients();
        }

        /// <summary>
        /// Returns the first qualifying drone in registry order closer than radius, not the
        /// nearest. Only outdoor drones that are enabled, not disabled, off the ship and have
        /// RoamingLocustsFleeFromDrone set qualify.
        /// </summary>
        private static DroneController FindDroneWithin(DocileLocustBeesAI locust, float radius)
        {
            float radiusSqr = radius * radius;
            Vector3 position = locust.transform.position;
            foreach (DroneController drone in DroneRegistry.Snapshot)
            {
                if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.IsInside || drone.OnShip ||
                    !drone.RoamingLocustsFleeFromDrone)
                {
                    continue;
                }

                Vector3 toDrone = drone.transform.position - position;
                if (toDrone.sqrMagnitude < radiusSqr)
                {
                    return drone;
                }
            }

            return null;
        }

        internal static void Forget(DocileLocustBeesAI locust)
        {
            fleeingFromDrone.Remove(locust);
        }
    }

    /// <summary>
    /// Removes a destroyed swarm from the fleeing set; other enemy types are ignored.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class RoamingLocustDroneCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            if (__instance is DocileLocustBeesAI locust)
            {
                RoamingLocustDronePatches.Forget(locust);
            }
        }
    }
}
