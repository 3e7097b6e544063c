/*
 * On the owning client, after each AI interval of a wandering spore lizard, finds the nearest
 * eligible drone it can see within twenty units and, once that drone is in stomp or puff range,
 * counts a per-lizard timer up by the AI interval before firing the matching server RPC once. Four
 * static collections keyed by the lizard hold the timers and the done flags. Forget clears all
 * four when the lizard stops qualifying, when the drone leaves stomp range or when the lizard is
 * destroyed, which rearms both reactions for the next approach.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches
{
    /// <summary>
    /// Makes a drone the spore lizard's subject. A wandering spore lizard that sees a drone within twenty units answers it as it answers a player: it stomps when the drone is closer than seven and puffs when closer than five.
    /// </summary>
    [HarmonyPatch(typeof(PufferAI), "DoAIInterval")]
    internal static class SporeLizardDroneDefensePatch
    {
        private const int SPORE_WANDERING = 0;
        private const float SPORE_PUFF_READY_TIME = 1.5f;
        private const float SPORE_STOMP_READY_TIME = 1f;
        private const int NoticeRange = 20;
        private const float StompRange = 7;
        private const float PuffRange = 5;

        /// <summary>
        /// Seconds counted towards a reaction, kept only while the drone stays in that reaction's
        /// distance band.
        /// </summary>
        private static readonly Dictionary<PufferAI, float> droneStompTimers = new();
        private static readonly Dictionary<PufferAI, float> dronePuffTimers = new();
        /// <summary>
        /// Lizards that already stomped or puffed during this approach; they do nothing more in
        /// that band until Forget runs.
        /// </summary>
        private static readonly HashSet<PufferAI> droneStomped = new();
        private static readonly HashSet<PufferAI> dronePuffed = new();

        [HarmonyPostfix]
        private static void DoAIIntervalPostfix(PufferAI __instance)
        {
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.stunNormalizedTimer > 0f)
            {
                Forget(__instance);
                return;
            }

            // Any state other than wandering belongs to vanilla, so state left from an earlier
            // approach is dropped.
            if (__instance.currentBehaviourStateIndex != SPORE_WANDERING)
            {
                Forget(__instance);
                return;
            }

            DroneController target = null;
            // Starting at the notice range means a drone twenty units or more away is never
            // picked, and each accepted drone lowers the bar, so the loop ends on the nearest; the
            // sight check only runs for drones closer than the best so far.
            float distance = NoticeRange;
            foreach (var drone in DroneRegistry.All)
            {
                if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || drone.OnShip || !drone.IsInside || !drone.SporeLizardDefendsFromDrone) continue;

                float candidateDistance = Vector3.Distance(__instance.eye.position, drone.transform.position);
                if (candidateDistance >= distance) continue;
                if (!__instance.CheckLineOfSightForPosition(drone.transform.position, 45f, NoticeRange)) continue;

                target = drone;
                distance = candidateDistance;
            }

            if (target == null || distance >= StompRange)
            {
                Forget(__instance);
                return;
            }

            var traverse = Traverse.Create(__instance);
            // While vanilla's private puffing flag is set, the timers restart but the done flags
            // stay, so a reaction already fired is not repeated.
            if (traverse.Field("inPuffingAnimation").GetValue<bool>())
            {
                droneStompTimers.Remove(__instance);
                dronePuffTimers.Remove(__instance);
                return;
            }

            if (distance < PuffRange)
            {
                droneStompTimers.Remove(__instance);
                if (dronePuffed.Contains(__instance)) return;

                // With an interval of 0.25 seconds the puff timer reads 0.25, 0.5 and so on up to
                // 1.5, which is not above the limit, so the puff fires on the seventh interval at
                // 1.75.
                float nextPuffTimer = dronePuffTimers.TryGetValue(__instance, out var puffTimer)
                    ? puffTimer + __instance.AIIntervalTime : __instance.AIIntervalTime;
                dronePuffTimers[__instance] = nextPuffTimer;
                if (nextPuffTimer > SPORE_PUFF_READY_TIME)
                {
                    dronePuffTimers.Remove(__instance);
                    dronePuffed.Add(__instance);
                    __instance.ShakeTailServerRpc();
                }
                return;
            }

            // Between five and seven units only the stomp timer runs; with a 0.25 second interval
            // it first goes above one second on the fifth interval.
            dronePuffTimers.Remove(__instance);
            if (droneStomped.Contains(__instance)) return;

            float nextStompTimer = droneStompTimers.TryGetValue(__instance, out var timer)
                ? timer + __instance.AIIntervalTime : __instance.AIIntervalTime;
            droneStompTimers[__instance] = nextStompTimer;
            if (nextStompTimer > SPORE_STOMP_READY_TIME)
            {
                droneStompTimers.Remove(__instance);
                droneStomped.Add(__instance);
                __instance.StompServerRpc();
            }
        }

        internal static void Forget(PufferAI puffer)
        {
            droneStompTimers.Remove(puffer);
            dronePuffTimers.Remove(puffer);
            droneStomped.Remove(puffer);
            dronePuffed.Remove(puffer);
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class SporeLizardDroneDefenseCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            // Drops the destroyed lizard from all four collections so none of them holds a
            // destroyed enemy.
            if (__instance is PufferAI puffer) SporeLizardDroneDefensePatch.Forget(puffer);
        }
    }
}
