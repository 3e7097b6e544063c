/*
 * Postfix on PumaAI.Update that startles the enemy once per drone sighting while it is in
 * behaviour state 1. The set remembers instances already startled during the current sighting, so
 * PingAttention fires on the first visible frame only. Leaving state 1, losing sight, despawning,
 * dying or being destroyed clears the entry, so the next sighting startles again.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(PumaAI), "Update")]
    internal static class FeioparDroneVisionPatch
    {
        private const float VisionRange = 30f;
        private const float VisionHalfAngle = 35f;

        private static readonly HashSet<PumaAI> startledWhileVisible = new();

        [HarmonyPostfix]
        private static void UpdatePostfix(PumaAI __instance)
        {
            if (!__instance.IsSpawned || __instance.isEnemyDead)
            {
                Forget(__instance);
                return;
            }

            if (__instance.currentBehaviourStateIndex != 1)
            {
                startledWhileVisible.Remove(__instance);
                return;
            }

            // Falls back to a point 1.5 units above the root when no eye transform is assigned.
            Vector3 eyePosition = __instance.eye != null
                ? __instance.eye.position
                : __instance.transform.position + Vector3.up * 1.5f;

            if (!DroneVision.TryGetVisibleDronePosition(
                    eyePosition,
                    VisionRange,
                    VisionHalfAngle,
                    DroneVisionTarget.Feiopar,
                    out Vector3 dronePosition))
            {
                startledWhileVisible.Remove(__instance);
                return;
            }

            // Add returns true only on the first visible frame, so the owner pings once per
            // sighting, aimed 0.7 units above the drone; non-owners never keep an entry.
            if (startledWhileVisible.Add(__instance) && __instance.IsOwner)
                __instance.PingAttention(15, 0.6f, dronePosition + Vector3.up * 0.7f, true, true);
            else if (!__instance.IsOwner)
                startledWhileVisible.Remove(__instance);
        }

        internal static void Forget(PumaAI feiopar) => startledWhileVisible.Remove(feiopar);
    }

    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class FeioparDroneVisionCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            if (__instance is PumaAI feiopar)
                FeioparDroneVisionPatch.Forget(feiopar);
        }
    }
}
