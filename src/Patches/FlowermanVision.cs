/*
 * Makes Brackens react to drones. Before each FlowermanAI Update, the owner checks a Bracken that
 * is alive and in state 0: if any drone sees a point 0.5 m above it within 30 m and 35 degrees,
 * its stealth timer is zeroed and it switches to state 1. A static set tracks the seen Brackens,
 * and a separate OnDestroy postfix clears destroyed ones.
 */
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// A Bracken caught in a drone's view while sneaking resets its stealth timer
// and switches to its evade state, as if a player had spotted it.
[HarmonyPatch(typeof(FlowermanAI), nameof(FlowermanAI.Update))]
internal static class BrackenDroneVisionPatch
{
    private const float VisionRange = 30f;
    private const float VisionHalfAngle = 35f;

    // Brackens currently seen by a drone; cleared when out of view or
    // destroyed.
    private static readonly System.Collections.Generic.HashSet<FlowermanAI>
        evadingDroneVision = [];

    [HarmonyPrefix]
    private static void UpdatePrefix(FlowermanAI __instance)
    {
        // After switching to state 1, this check stops until the Bracken returns to state 0.
        if (!__instance.IsOwner || __instance.isEnemyDead ||
            __instance.currentBehaviourStateIndex != 0)
        {
            return;
        }

        var visible = DroneVision.IsVisibleFromAnyDrone(
            __instance.transform.position + Vector3.up * 0.5f,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.Bracken);
        if (!visible)
        {
            evadingDroneVision.Remove(__instance);
            return;
        }

        __instance.evadeStealthTimer = 0f;
        evadingDroneVision.Add(__instance);
        __instance.SwitchToBehaviourState(1);
    }

    // Called by the OnDestroy cleanup right below so a despawned Bracken does
    // not linger.
    internal static void Forget(FlowermanAI bracken) =>
        evadingDroneVision.Remove(bracken);
}

// The registry is static, so drop destroyed Brackens from it.
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
internal static class BrackenDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is FlowermanAI bracken)
        {
            BrackenDroneVisionPatch.Forget(bracken);
        }
    }
}
