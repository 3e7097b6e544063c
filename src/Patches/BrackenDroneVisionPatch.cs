/*
 * Harmony prefix on FlowermanAI.Update. On the owner, while the enemy is in behaviour state 0, a
 * drone that can see a point half a unit above its root (30 units, 35 degree half angle) zeroes
 * its evadeStealthTimer and switches it to state 1. A companion OnDestroy postfix drops destroyed
 * instances from the tracking set.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(FlowermanAI), "Update")]
internal static class BrackenDroneVisionPatch
{
    private const float VisionRange = 30f;
    private const float VisionHalfAngle = 35f;

    private static readonly HashSet<FlowermanAI> evadingDroneVision = new();

    [HarmonyPrefix]
    private static void UpdatePrefix(FlowermanAI __instance)
    {
        // Non-owners, dead enemies and states other than 0 return before the set is touched, so an
        // entry can outlive the idle state.
        if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 0)
            return;

        bool visible = DroneVision.IsVisibleFromAnyDrone(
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
        // Because this is a prefix, the original Update already runs in state 1 on this same
        // frame.
        __instance.SwitchToBehaviourState(1);
    }

    internal static void Forget(FlowermanAI bracken) => evadingDroneVision.Remove(bracken);
}

[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class BrackenDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is FlowermanAI bracken)
            BrackenDroneVisionPatch.Forget(bracken);
    }
}
