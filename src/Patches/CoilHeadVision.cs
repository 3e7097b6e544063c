/*
 * Freezes coil-heads that any drone can see. The prefix runs only in behaviour state 1 and the
 * postfix only in state 0. The prefix stops movement through the coil's own stop RPC, while the
 * postfix halts the agent and zeroes the walk animation. A static set tracks the coils currently
 * held still; visibility changes update it, and both death and the OnDestroy cleanup patch remove
 * entries.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// A coil-head seen by a drone freezes as if a player were looking at it:
// while chasing it stops its movement, and while roaming it halts its agent
// and walk animation.
[HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.Update))]
internal static class CoilHeadDroneVisionPatch
{
    private const float VisionRange = 60f;
    private const float VisionHalfAngle = 35f;
    private const float StopInterval = 0.3f;

    // Coil-heads currently held still by a drone's view.
    private static readonly HashSet<SpringManAI> stoppedForDroneVision = [];

    [HarmonyPrefix]
    private static void UpdatePrefix(SpringManAI __instance)
    {
        // Only the owner acts, because it sends the stop RPC and drives the stop state.
        if (!__instance.IsOwner || __instance.isEnemyDead ||
            __instance.currentBehaviourStateIndex != 1)
        {
            return;
        }

        var visible = IsVisible(__instance);
        UpdateVisibilityLog(__instance, visible);
        if (!visible)
        {
            return;
        }

        // The flag keeps the stop RPC from being sent again every frame while the coil stays in
        // view.
        if (!__instance.stoppingMovement)
        {
            __instance.SetAnimationStopServerRpc();
            __instance.stoppingMovement = true;
        }

        // Raises the stop interval to at least 0.3 s; for example, 0.1 becomes 0.3, while 0.5 is
        // left as is.
        if (__instance.stopAndGoMinimumInterval < StopInterval)
        {
            __instance.stopAndGoMinimumInterval = StopInterval;
        }
    }

    [HarmonyPostfix]
    private static void UpdatePostfix(SpringManAI __instance)
    {
        if (__instance.isEnemyDead)
        {
            Forget(__instance);
            return;
        }

        if (__instance.currentBehaviourStateIndex != 0)
        {
            return;
        }

        var visible = IsVisible(__instance);
        // Every peer computes visibility, but only the owner updates the set and touches the
        // agent.
        if (__instance.IsOwner)
        {
            UpdateVisibilityLog(__instance, visible);
        }

        if (!visible)
        {
            return;
        }

        if (__instance.IsOwner && __instance.agent != null)
        {
            stoppedForDroneVision.Add(__instance);
            // An off-mesh link traversal is stopped first; zeroing speed alone would not stop it.
            if (__instance.agent.isOnOffMeshLink)
            {
                __instance.StopOffMeshLinkMovement();
            }

            __instance.agent.speed = 0f;
            // Velocity is written only on an enabled agent that is on the navmesh.
            if (__instance.agent.enabled && __instance.agent.isOnNavMesh)
            {
                __instance.agent.velocity = Vector3.zero;
            }
        }

        if (__instance.creatureAnimator != null)
        {
            // Runs on all peers so each client's animation stops, not only the owner's.
            __instance.creatureAnimator.SetFloat("walkSpeed", 0f);
        }
    }

    // Checks both the base and the head of the coil.
    private static bool IsVisible(SpringManAI coil) =>
        DroneVision.IsVisibleFromAnyDrone(
            coil.transform.position + Vector3.up * 0.6f,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.CoilHead) ||
        DroneVision.IsVisibleFromAnyDrone(
            coil.transform.position + Vector3.up * 3f,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.CoilHead);

    private static void UpdateVisibilityLog(SpringManAI coil, bool visible)
    {
        if (visible)
        {
            stoppedForDroneVision.Add(coil);
            return;
        }

        stoppedForDroneVision.Remove(coil);
    }

    internal static void Forget(SpringManAI coil) =>
        stoppedForDroneVision.Remove(coil);
}

// The registry is static, so drop destroyed coil-heads from it.
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
internal static class CoilHeadDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is SpringManAI coil)
        {
            CoilHeadDroneVisionPatch.Forget(coil);
        }
    }
}
