/*
 * Postfix on BushWolfEnemy.Update that reacts once per drone sighting while the fox is hiding in
 * behaviour state 0, on the owner. The fox stops, turns toward the drone for 0.55 seconds, then
 * retreats up to 4.6 units away at 5 times its speed multiplier. Each fox has a ReactionState
 * holding the drone position, the look timer, and the agent speed and rotation setting to restore.
 * If a stun, mating call, player stare or state change breaks in, the look ends and speed is
 * restored at once or once the fox hides idle again. Despawn, death or destroy drops the entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(BushWolfEnemy), "Update")]
internal static class KidnapperFoxDroneVisionPatch
{
    private const float VisionRange = 30f;
    private const float VisionHalfAngle = 35f;
    private const float LookDuration = 0.55f;
    private const float RetreatDistance = 4.6f;
    private const float RetreatSpeed = 5f;
    /// <summary>
    /// HasReactedWhileVisible blocks a second look during the same sighting and resets when the
    /// drone leaves view; the Previous fields hold agent settings saved when a look starts.
    /// </summary>
    private sealed class ReactionState
    {
        internal Vector3 DronePosition;
        internal float LookTimer;
        internal bool HasReactedWhileVisible;
        internal bool IsLooking;
        internal bool PreviousAgentUpdateRotation;
        internal float PreviousAgentSpeed;
        // Set when a stun or mating call interrupts the look; the saved speed is
        // restored once the fox is hiding in its idle state again.
        internal bool PendingSpeedRestore;
    }

    /// <summary>
    /// matingCallTimer is private, so it is read through a field reference; zero or above counts as
    /// a call in progress.
    /// </summary>
    private static readonly AccessTools.FieldRef<BushWolfEnemy, float> matingCallTimerRef =
        AccessTools.FieldRefAccess<BushWolfEnemy, float>("matingCallTimer");

    private static readonly Dictionary<BushWolfEnemy, ReactionState> reactions = new();

    [HarmonyPostfix]
    private static void UpdatePostfix(BushWolfEnemy __instance)
    {
        if (!__instance.IsSpawned || __instance.isEnemyDead)
        {
            Forget(__instance);
            return;
        }

        StartOfRound roundManager = StartOfRound.Instance;
        reactions.TryGetValue(__instance, out ReactionState pendingReaction);
        bool stunned = __instance.stunNormalizedTimer > 0f;
        bool matingCallActive = matingCallTimerRef(__instance) >= 0f;
        // Runs on every peer, before the owner gate, once the stun and the call have ended and the
        // fox is hiding in state 0 again.
        if (pendingReaction != null && pendingReaction.PendingSpeedRestore
            && !stunned && !matingCallActive && __instance.currentBehaviourStateIndex == 0
            && __instance.isHiding && __instance.agent != null)
        {
            __instance.agent.speed = pendingReaction.PreviousAgentSpeed;
            pendingReaction.PendingSpeedRestore = false;
        }

        if (!__instance.IsOwner
            || roundManager == null
            || roundManager.livingPlayers == 0
            || __instance.currentBehaviourStateIndex != 0
            || !__instance.isHiding
            || stunned
            || __instance.staringAtPlayer != null || matingCallActive
            || __instance.agent == null)
        {
            // End an interrupted look. While stunned or calling, defer the speed
            // restore; otherwise restore it unless the fox is staring down a player.
            if (pendingReaction != null && pendingReaction.IsLooking)
            {
                RestoreAgentRotation(__instance, pendingReaction);
                pendingReaction.IsLooking = false;
                if (stunned || matingCallActive)
                    pendingReaction.PendingSpeedRestore = true;
                else if (__instance.agent != null && __instance.agent.speed <= 0f
                    && __instance.staringAtPlayer == null
                    && __instance.currentBehaviourStateIndex != 2)
                {
                    __instance.agent.speed = pendingReaction.PreviousAgentSpeed;
                }
            }
            if (pendingReaction != null)
            {
                // Leaving state 0 or hiding cancels a pending restore, so the saved speed is never
                // applied outside hiding.
                if (__instance.currentBehaviourStateIndex != 0 || !__instance.isHiding)
                    pendingReaction.PendingSpeedRestore = false;
            }
            // The entry is kept only while a restore is still pending.
            if (pendingReaction == null || !pendingReaction.PendingSpeedRestore)
                reactions.Remove(__instance);
            return;
        }

        NavMeshAgent agent = __instance.agent;

        Vector3 eyePosition = __instance.eye != null
            ? __instance.eye.position
            : __instance.transform.position + Vector3.up * 0.75f;

        bool visible = DroneVision.TryGetVisibleDronePosition(
            eyePosition,
            VisionRange,
            VisionHalfAngle,
            DroneVisionTarget.KidnapperFox,
            out Vector3 dronePosition);
        // Losing sight clears the once-per-sighting flag; the entry survives only while a look is
        // running, so that look can finish.
        if (!visible)
        {
            if (pendingReaction != null)
            {
                pendingReaction.HasReactedWhileVisible = false;
                if (!pendingReaction.IsLooking)
                    reactions.Remove(__instance);
            }
        }
        else if (pendingReaction == null)
        {
            pendingReaction = new ReactionState();
            reactions.Add(__instance, pendingReaction);
        }
        if (pendingReaction == null)
            return;

        if (visible)
        {
            pendingReaction.DronePosition = dronePosition;
            // A look starts only on the first visible frame of a sighting and never restarts
            // mid-look, while the drone position keeps updating as long as the drone is visible.
            if (!pendingReaction.HasReactedWhileVisible && !pendingReaction.IsLooking)
            {
                pendingReaction.IsLooking = true;
                pendingReaction.LookTimer = LookDuration;
                pendingReaction.PreviousAgentUpdateRotation = agent.updateRotation;
                pendingReaction.PreviousAgentSpeed = agent.speed;
            }
            pendingReaction.HasReactedWhileVisible = true;
        }
        if (!pendingReaction.IsLooking)
            return;
        LookToward(__instance, pendingReaction.DronePosition);
        // Speed is held at zero on every frame of the look; at 60 fps, for example, the 0.55
        // second timer lasts about 33 frames.
        agent.speed = 0f;
        pendingReaction.LookTimer -= Time.deltaTime;
        if (pendingReaction.LookTimer <= 0f)
        {
            pendingReaction.IsLooking = false;
            agent.updateRotation = pendingReaction.PreviousAgentUpdateRotation;
            // If no retreat destination is found, the speed saved at the start of the look is
            // restored instead.
            if (!RetreatFromDrone(__instance, pendingReaction.DronePosition))
                agent.speed = pendingReaction.PreviousAgentSpeed;
        }
    }

    private static void RestoreAgentRotation(BushWolfEnemy fox, ReactionState state)
    {
        NavMeshAgent agent = fox.agent;
        if (state.IsLooking && agent != null)
            agent.updateRotation = state.PreviousAgentUpdateRotation;
    }

    private static void LookToward(BushWolfEnemy fox, Vector3 dronePosition)
    {
        NavMeshAgent agent = fox.agent;
        if (agent == null)
            return;

        Vector3 lookTarget = dronePosition;
        // Flattening to the fox's height keeps the turn horizontal, and near-zero offsets are
        // skipped because a zero direction gives no rotation to face.
        lookTarget.y = fox.transform.position.y;
        Vector3 direction = lookTarget - fox.transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.001f)
            return;

        agent.updateRotation = false;
        // A lerp factor of 4 times deltaTime covers only a fraction of the turn each frame (about
        // 0.067 at 60 fps), so the turn may not finish within the look.
        fox.transform.rotation = Quaternion.Lerp(
            fox.transform.rotation, Quaternion.LookRotation(direction.normalized, Vector3.up),
            4f * Time.deltaTime);
    }

    private static bool RetreatFromDrone(BushWolfEnemy fox, Vector3 dronePosition)
    {
        NavMeshAgent agent = fox.agent;
        RoundManager roundManager = RoundManager.Instance;
        StartOfRound startOfRound = StartOfRound.Instance;
        if (agent == null || roundManager == null || startOfRound == null)
            return false;

        Vector3 awayFromDrone = fox.transform.position - dronePosition;
        awayFromDrone.y = 0f;
        // When the drone is directly above, the flat offset is near zero and the fox's forward is
        // used instead; if that is also flat, the method returns false.
        if (awayFromDrone.sqrMagnitude <= 0.001f)
        {
            awayFromDrone = fox.transform.forward;
            awayFromDrone.y = 0f;
        }
        if (awayFromDrone.sqrMagnitude <= 0.001f)
            return false;

        // Stop short of walls/objects before looking up the navmesh destination.
        Ray retreatRay = new Ray(fox.transform.position + Vector3.up * 0.5f,
            awayFromDrone.normalized);
        float targetDistance = RetreatDistance;
        if (Physics.Raycast(retreatRay, out RaycastHit hit, RetreatDistance,
                startOfRound.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            // Stops one unit before a hit, clamped at zero: a wall 3 units away gives 2, and one
            // 0.6 units away gives 0.
            targetDistance = Mathf.Clamp(hit.distance - 1f, 0f, hit.distance);
        }

        Vector3 destination = roundManager.GetNavMeshPosition(
            retreatRay.GetPoint(targetDistance));
        // Fails when there is no navmesh result or the point is under half a unit away, and the
        // caller then restores speed.
        if (!roundManager.GotNavMeshPositionResult)
            return false;
        if (Vector3.Distance(destination, fox.transform.position) < 0.5f)
            return false;

        fox.SetDestinationToPosition(destination);
        agent.speed = RetreatSpeed * fox.speedMultiplier;
        return true;
    }

    internal static void Forget(BushWolfEnemy fox) => reactions.Remove(fox);
}

[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class KidnapperFoxDroneVisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is BushWolfEnemy fox)
            KidnapperFoxDroneVisionPatch.Forget(fox);
    }
}
