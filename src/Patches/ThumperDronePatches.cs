/*
 * Lets an owned thumper chase a drone while keeping that chase apart from vanilla's player chase.
 * The DoAIInterval postfix runs after vanilla and switches a wandering thumper that sees an
 * eligible drone to chasing, recording the drone in droneTargets. From the next interval, the
 * prefix finds that entry and steers the thumper at the drone, skipping vanilla, until a player, a
 * state change, ineligibility or the leash ends the chase. A trigger postfix reports each new
 * contact, and the cleanup patches drop entries on destroy or loss of ownership.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches
{
    /// <summary>
    /// Lets a wandering thumper chase an eligible drone it sees. A player in sight takes the chase back to vanilla,
    /// and the chase ends when the drone is no longer eligible or moves beyond the leash range.
    /// </summary>
    [HarmonyPatch(typeof(CrawlerAI), "DoAIInterval")]
    internal static class ThumperDroneChasePatch
    {
        private const int THUMPER_WANDERING = 0;
        private const int THUMPER_CHASING = 1;
        private const float ChaseLeashRange = 35f;
        private const int DroneNoticeRange = 30;
        /// <summary>
        /// An entry here is what makes the prefix take over DoAIInterval for that thumper.
        /// </summary>
        private static readonly Dictionary<CrawlerAI, DroneController> droneTargets = new();

        [HarmonyPrefix]
        private static bool DoAIIntervalPrefix(CrawlerAI __instance)
        {
            // A thumper without an entry is left entirely to vanilla.
            if (!droneTargets.TryGetValue(__instance, out var drone)) return true;
            if (!__instance.IsOwner || __instance.isEnemyDead) { droneTargets.Remove(__instance); return true; }

            // Leaving the chase state or gaining a player target ends the drone chase; a player chase is handed back to vanilla.
            if (__instance.currentBehaviourStateIndex != THUMPER_CHASING || __instance.targetPlayer != null)
            {
                droneTargets.Remove(__instance);
                // Still chasing but now with a player target: the player chase is restarted
                // through the vanilla RPC and ownership passes to that player's client, and then
                // vanilla runs this interval.
                if (__instance.currentBehaviourStateIndex == THUMPER_CHASING && __instance.targetPlayer != null)
                {
                    var player = __instance.targetPlayer;
                    __instance.BeginChasingPlayerServerRpc((int)player.playerClientId);
                    __instance.SetMovingTowardsTargetPlayer(player);
                    __instance.ChangeOwnershipOfEnemy(player.actualClientId);
                }
                return true;
            }

            // A stunned thumper keeps its drone target; only its pending destination and its
            // position are pushed, and vanilla is skipped.
            if (__instance.stunNormalizedTimer > 0f) { ApplyBaseMovementAndSync(__instance); return false; }

            __instance.noticePlayerTimer = 0f;
            Traverse.Create(__instance).Field<bool>("lostPlayerInChase").Value = false;

            // A player in sight takes precedence over the drone.
            var visiblePlayer = __instance.CheckLineOfSightForPlayer(65f, 80, -1);
            if (visiblePlayer != null)
            {
                // After starting the player chase and handing ownership to that player's client,
                // vanilla is skipped for this interval.
                droneTargets.Remove(__instance);
                __instance.BeginChasingPlayerServerRpc((int)visiblePlayer.playerClientId);
                __instance.ChangeOwnershipOfEnemy(visiblePlayer.actualClientId);
                return false;
            }

            // Compared squared: with the 35 unit leash, a drone 36 units away gives 1296 against
            // 1225 and ends the chase, returning the thumper to wandering.
            if (!IsEligibleDrone(drone)
                || (drone.transform.position - __instance.transform.position).sqrMagnitude > ChaseLeashRange * ChaseLeashRange)
            {
                droneTargets.Remove(__instance);
                __instance.movingTowardsTargetPlayer = false;
                __instance.targetPlayer = null;
                __instance.SwitchToBehaviourState(THUMPER_WANDERING);
                return false;
            }

            // Chase the drone's position instead of a player.
            __instance.movingTowardsTargetPlayer = false;
            // Since vanilla's DoAIInterval is skipped, the destination set here only reaches the
            // nav agent through ApplyBaseMovementAndSync.
            __instance.SetDestinationToPosition(drone.transform.position);
            ApplyBaseMovementAndSync(__instance);
            return false;
        }

        [HarmonyPostfix]
        private static void DoAIIntervalPostfix(CrawlerAI __instance)
        {
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.stunNormalizedTimer > 0f)
            {
                return;
            }

            if (__instance.currentBehaviourStateIndex != THUMPER_WANDERING)
            {
                return;
            }

            // A player still in sight keeps the thumper's attention over a drone.
            if (__instance.targetPlayer != null)
            {
                // A player target is kept only while this check still sees a player; otherwise it
                // is cleared so a drone can take over.
                if (__instance.CheckLineOfSightForPlayer(55f, 60, -1) != null) return;
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
            }

            var nearest = FindNearestVisibleDrone(__instance);
            if (nearest == null) return;

            // Switching to chasing matters because the prefix drops the entry as soon as the state
            // is anything else.
            droneTargets[__instance] = nearest;
            __instance.StopSearch(__instance.searchForPlayers);
            __instance.targetPlayer = null;
            __instance.movingTowardsTargetPlayer = false;
            __instance.SwitchToBehaviourState(THUMPER_CHASING);
            __instance.SetDestinationToPosition(nearest.transform.position);
            ApplyBaseMovementAndSync(__instance);
        }

        private static void ApplyBaseMovementAndSync(CrawlerAI thumper)
        {
            if (thumper.inSpecialAnimation)
            {
                return;
            }

            if (thumper.moveTowardsDestination && thumper.agent.enabled && thumper.agent.isOnNavMesh)
            {
                var destination = thumper.destination;
                var previousDestination = Traverse.Create(thumper).Field("prevDestination");
                // The private prevDestination is only updated when the agent accepts the
                // destination, so a rejected SetDestination is tried again on the next call, and
                // an unchanged destination is not sent again.
                if (destination != previousDestination.GetValue<Vector3>() && thumper.agent.SetDestination(destination))
                {
                    previousDestination.SetValue(destination);
                }
            }

            thumper.SyncPositionToClients();
        }

        /// <summary>
        /// True only while this thumper's recorded target is this exact drone; the contact patch
        /// relies on it.
        /// </summary>
        internal static bool IsChasingDrone(CrawlerAI thumper, DroneController drone)
            => droneTargets.TryGetValue(thumper, out var target) && target == drone;

        internal static void Forget(CrawlerAI thumper) => droneTargets.Remove(thumper);

        private static DroneController FindNearestVisibleDrone(CrawlerAI thumper)
        {
            DroneController nearestDrone = null;
            // The bound shrinks to each accepted drone's squared distance, so the loop ends on the
            // nearest; it starts at 900 for the 30 unit range, and the sight check only runs for
            // drones nearer than the best so far.
            float nearestSqr = DroneNoticeRange * DroneNoticeRange;
            foreach (var drone in DroneRegistry.All)
            {
                if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || !drone.IsInside || drone.OnShip || !IsEligibleDrone(drone)) continue;

                var offset = drone.transform.position - thumper.transform.position;
                if (offset.sqrMagnitude >= nearestSqr) continue;
                if (!thumper.CheckLineOfSightForPosition(drone.transform.position, 45f, DroneNoticeRange)) continue;

                nearestDrone = drone;
                nearestSqr = offset.sqrMagnitude;
            }
            return nearestDrone;
        }

        private static bool IsEligibleDrone(DroneController drone)
        {
            return drone != null && drone.isActiveAndEnabled && !drone.IsDisabled && drone.IsInside && !drone.OnShip && drone.ThumperAttacksDrone;
        }
    }

    /// <summary>
    /// Reports a chasing thumper's contact with the drone it chases.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
    internal static class ThumperDroneCollisionPatch
    {
        private const float ContactRearmGap = 0.3f;
        /// <summary>
        /// Last real time, in seconds since startup, that each thumper and drone pair was seen
        /// touching.
        /// </summary>
        private static readonly Dictionary<(CrawlerAI Thumper, DroneController Drone), float> lastObservedContacts = new();

        [HarmonyPostfix]
        private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
        {
            // State 1 is the chasing state; contacts are only considered on the owning client.
            if (__instance.mainScript is not CrawlerAI thumper || !thumper.IsOwner || thumper.isEnemyDead || thumper.currentBehaviourStateIndex != 1 || other == null) return;

            // GetComponentInParent finds the drone whether the collider is on the drone itself or
            // on one of its children.
            var drone = other.GetComponentInParent<DroneController>();
            if (drone != null && ThumperDroneChasePatch.IsChasingDrone(thumper, drone))
            {
                // Repeated Stay callbacks from one continuous contact report only once;
                // a gap longer than ContactRearmGap counts as a new contact.
                float now = Time.realtimeSinceStartup;
                var contact = (thumper, drone);
                // Stay callbacks at 10.0 and 10.2 give one report, since 0.2 is within the 0.3
                // gap; after a pause, a callback at 10.6 is 0.4 after the last one and reports
                // again. The time is stored on every callback, so an unbroken contact reports once
                // however long it lasts.
                bool alreadyInContact = lastObservedContacts.TryGetValue(contact, out var lastSeen) && now - lastSeen <= ContactRearmGap;
                lastObservedContacts[contact] = now;

                if (!alreadyInContact)
                {
                    drone.ReportThumperCollision(thumper);
                }
            }
        }

        internal static void Forget(CrawlerAI thumper)
        {
            // Matching keys are copied to an array first, because removing entries while
            // enumerating the dictionary's keys would throw.
            foreach (var contact in lastObservedContacts.Keys.Where(contact => contact.Thumper == thumper).ToArray())
            {
                lastObservedContacts.Remove(contact);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class ThumperDroneChaseCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            if (__instance is CrawlerAI thumper)
            {
                ThumperDroneChasePatch.Forget(thumper);
                ThumperDroneCollisionPatch.Forget(thumper);
            }
        }
    }

    [HarmonyPatch(typeof(CrawlerAI), "Update")]
    internal static class ThumperDroneOwnershipCleanupPatch
    {
        [HarmonyPostfix]
        private static void UpdatePostfix(CrawlerAI __instance)
        {
            // Once this client no longer owns the thumper, it drops its drone chase entry, so a
            // stale chase is not resumed.
            if (!__instance.IsOwner) ThumperDroneChasePatch.Forget(__instance);
        }
    }
}
