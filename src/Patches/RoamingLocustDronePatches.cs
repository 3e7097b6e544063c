using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches
{
    /// <summary>
    /// Roaming locusts flee from an outdoor drone that comes within eight units. Once fleeing, a locust keeps fleeing for as long as a drone stays within fourteen units of it, after which vanilla behaviour resumes.
    /// </summary>
    [HarmonyPatch(typeof(DocileLocustBeesAI), "DoAIInterval")]
    internal static class RoamingLocustDronePatches
    {
        private const int ROAMING = 0;
        private const int FLEEING = 1;
        private const float FLEE_RADIUS = 14f;
        private const float ENGAGE_RADIUS = 8f;

        /// <summary>Locusts the prefix itself switched to fleeing from a drone; cleared once a locust is no longer fleeing.</summary>
        private static readonly HashSet<DocileLocustBeesAI> fleeingFromDrone = new HashSet<DocileLocustBeesAI>();

        [HarmonyPrefix]
        private static bool DoAIIntervalPrefix(DocileLocustBeesAI __instance)
        {
            // Only the owner drives the locust. A dead, leaving, stunned or animating locust, or a
            // round with every player dead, goes straight to vanilla with no drone check.
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.daytimeEnemyLeaving || StartOfRound.Instance.allPlayersDead || __instance.stunNormalizedTimer > 0f || __instance.inSpecialAnimation) return true;

            // A locust that is no longer fleeing is no longer held.
            if (__instance.currentBehaviourStateIndex != FLEEING) fleeingFromDrone.Remove(__instance);

            // The two radii give hysteresis. A locust starts fleeing only with a drone under 8
            // units and keeps fleeing until none is within 14, so a drone held at 10 units neither
            // starts nor ends a flee.
            var holding = FindDroneWithin(__instance, FLEE_RADIUS);
            if (__instance.currentBehaviourStateIndex == FLEEING && holding != null)
            {
                // Returning false skips vanilla DoAIInterval, so the movement and position sync it
                // would have done happen here instead.
                ApplyBaseMovementAndSync(__instance);
                return false;
            }

            // A fleeing locust with no drone within 14 units falls through to vanilla, which
            // decides when the flee ends.
            if (__instance.currentBehaviourStateIndex == FLEEING) fleeingFromDrone.Remove(__instance);
            var drone = FindDroneWithin(__instance, ENGAGE_RADIUS);
            if (__instance.currentBehaviourStateIndex == ROAMING && drone != null)
            {
                fleeingFromDrone.Add(__instance);
                __instance.SwitchToBehaviourState(FLEEING);
                ApplyBaseMovementAndSync(__instance);
                return false;
            }
            return true;
        }

        private static void ApplyBaseMovementAndSync(DocileLocustBeesAI locust)
        {
            if (locust.moveTowardsDestination && locust.agent.enabled && locust.agent.isOnNavMesh)
            {
                var destination = locust.destination;
                var previousDestination = Traverse.Create(locust).Field("prevDestination");
                // The agent is re-targeted only when the destination changed. prevDestination is
                // updated only when SetDestination succeeds, so a failed call is retried on the
                // next interval.
                if (destination != previousDestination.GetValue<Vector3>() && locust.agent.SetDestination(destination)) previousDestination.SetValue(destination);
            }
            locust.SyncPositionToClients();
        }

        private static DroneController? FindDroneWithin(DocileLocustBeesAI locust, float radius)
        {
            // Comparing squared distances avoids a square root: 14 units becomes 196 and 8 becomes
            // 64.
            var limitSquared = radius * radius;
            foreach (var drone in DroneRegistry.All)
            {
                if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.IsInside || drone.OnShip || !drone.RoamingLocustsFleeFromDrone) continue;
                // A drone exactly on the radius does not count.
                if ((drone.transform.position - locust.transform.position).sqrMagnitude >= limitSquared) continue;
                return drone;
            }
            return null;
        }

        internal static void Forget(DocileLocustBeesAI locust) => fleeingFromDrone.Remove(locust);
    }

    /// <summary>Keeps the held-locust set from holding references past each locust's own lifetime.</summary>
    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class RoamingLocustDroneCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            // Runs for every enemy type, but only locusts are looked up.
            if (__instance is DocileLocustBeesAI locust) RoamingLocustDronePatches.Forget(locust);
        }
    }
}
