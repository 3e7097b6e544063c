/*
 * Startles a PumaAI once each time a drone comes into its view while it is in behaviour state 1,
 * by running after every Update. DroneVision checks visibility from the eye, or from 1.5 units
 * above the body when there is no eye, within 30 units and a 35-degree half-angle. A set records
 * which enemies have already pinged during the current sighting. Losing sight, leaving state 1,
 * death, despawn or destruction clears the entry, so the next sighting pings again.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(PumaAI), "Update")]
internal static class FeioparDroneVisionPatch
{
    private const float VisionRange = 30f;
    private const float VisionHalfAngle = 35f;

    /// <summary>
    /// Holds enemies whose current, unbroken drone sighting has already caused a ping; removing an
    /// entry re-arms the startle.
    /// </summary>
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

        Vector3 origin = __instance.eye != null
            ? __instance.eye.position
            : __instance.transform.position + Vector3.up * 1.5f;

        if (!DroneVision.TryGetVisibleDronePosition(
                origin,
                VisionRange,
                VisionHalfAngle,
                DroneVisionTarget.Feiopar,
                out Vector3 dronePoint))
        {
            startledWhileVisible.Remove(__instance);
            return;
        }

        // Add returns true only on the first frame of a sighting, so the owner pings once per
        // sighting, aimed 0.7 units above the drone, rather than every frame.
        if (startledWhileVisible.Add(__instance) && __instance.IsOwner)
        {
            __instance.PingAttention(15, 0.6f, dronePoint + Vector3.up * 0.7f, true, true);
            return;
        }

        // A non-owner may have just added itself above; removing it means that if it later becomes
        // owner during a sighting it still pings.
        if (!__instance.IsOwner)
        {
            startledWhileVisible.Remove(__instance);
        }
    }

    internal static void Forget(PumaAI feiopar)
    {
        startledWhileVisible.Remove(feiopar);
    }
}

[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class FeioparDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is PumaAI feiopar)
        {
            FeioparDroneVisionPatch.Forget(feiopar);
        }
    }
}
