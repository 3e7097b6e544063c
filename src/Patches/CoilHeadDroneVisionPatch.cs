/*
 * Freezes a coil-head while any drone can see it, by hooking its Update on both sides. Before
 * Update, the owner handles behaviour state 1: it flags the coil-head as stopping and stretches
 * its minimum stop interval. After Update, for state 0, the owner zeroes the NavMeshAgent and
 * every client zeroes the walk animation. A shared set records which coil-heads were last seen and
 * is cleared on death or destruction.
 */
namespace LCDrone.Patches;

using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Makes coil-heads freeze while a drone is looking at them.
/// </summary>
[HarmonyPatch(typeof(SpringManAI), nameof(SpringManAI.Update))]
internal static class CoilHeadDroneVisionPatch
{
    private const float VisionRange = 60f;
    private const float VisionHalfAngle = 35f;
    private const float StopInterval = 0.3f;
    /// <summary>
    /// Coil-heads seen by a drone on this client; entries are added when seen and removed when
    /// unseen, dead or destroyed.
    /// </summary>
    private static readonly HashSet<SpringManAI> stoppedForDroneVision = new();

    [HarmonyPrefix]
    private static void UpdatePrefix(SpringManAI __instance)
    {
        // Only the owner drives movement state, and only behaviour state 1 is handled here; state
        // 0 is handled in the postfix.
        if (
            !__instance.IsOwner
            || __instance.isEnemyDead
            || __instance.currentBehaviourStateIndex != 1
        )
            return;

        bool visible = IsVisible(__instance);
        UpdateVisibilityLog(__instance, visible);
        if (!visible)
            return;

        Traverse enemyTraverse = Traverse.Create(__instance);
        Traverse<bool> stoppingMovement = enemyTraverse.Field<bool>(
            "stoppingMovement"
        );
        // The stop RPC is sent once, when the flag turns from false to true, not on every visible
        // frame.
        if (!stoppingMovement.Value)
        {
            __instance.SetAnimationStopServerRpc();
            stoppingMovement.Value = true;
        }
        Traverse<float> stopUntil = enemyTraverse.Field<float>(
            "stopAndGoMinimumInterval"
        );
        // Raises the minimum stop interval to 0.3 seconds but never lowers a larger value already
        // set.
        if (stopUntil.Value < StopInterval)
            stopUntil.Value = StopInterval;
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
            return;

        // Non-owners still test visibility so the animator below is stilled on every client.
        bool visible = IsVisible(__instance);
        if (__instance.IsOwner)
            UpdateVisibilityLog(__instance, visible);
        if (!visible)
            return;

        if (__instance.IsOwner && __instance.agent != null)
        {
            stoppedForDroneVision.Add(__instance);
            // An agent partway across an off-mesh link has that traversal stopped before its speed
            // is zeroed.
            if (__instance.agent.isOnOffMeshLink)
                Traverse.Create(__instance).Method("StopOffMeshLinkMovement").GetValue();
            __instance.agent.speed = 0f;
            if (
                __instance.agent.enabled
                && __instance.agent.isOnNavMesh
            )
                __instance.agent.velocity = Vector3.zero;
        }
        if (__instance.creatureAnimator != null)
            __instance.creatureAnimator.SetFloat("walkSpeed", 0f);
    }

    /// <summary>
    /// Tests points 0.6 and 3 units above the origin, so either the lower or upper body counts; the
    /// second test runs only if the first fails.
    /// </summary>
    private static bool IsVisible(SpringManAI coil)
    {
        return DroneVision.IsVisibleFromAnyDrone(
            coil.transform.position + Vector3.up * 0.6f,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.CoilHead
        ) || DroneVision.IsVisibleFromAnyDrone(
            coil.transform.position + Vector3.up * 3f,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.CoilHead
        );
    }

    private static void UpdateVisibilityLog(
        SpringManAI coil,
        bool visible
    )
    {
        if (visible)
            stoppedForDroneVision.Add(coil);
        else
            stoppedForDroneVision.Remove(coil);
    }

    internal static void Forget(SpringManAI coil)
    {
        stoppedForDroneVision.Remove(coil);
    }
}

[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
internal static class CoilHeadDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        // Only coil-heads are removed from the set; other destroyed enemies are ignored.
        if (__instance is SpringManAI coil)
            CoilHeadDroneVisionPatch.Forget(coil);
    }
}
