/*
 * Lets nutcrackers spot, aim at and shoot drones that are inside. Each Update first resamples
 * every registered drone's motion. A nutcracker holding a drone target keeps turning toward it and
 * drops it on timeout or when it stops qualifying. The owner then sends one AimGunServerRpc once
 * the gun points within 30 degrees. Without a target, an inspecting owner with shells looks for
 * the nearest moving, visible drone and reports it to that drone at most every 2 seconds. Targets
 * are set through TryRegisterServerTarget or SetTarget. NutcrackerDroneShotPatch resolves the shot
 * after FireGunClientRpc and calls ClearTarget, which starts a cooldown and queues a restart of
 * the inspection.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(NutcrackerEnemyAI), "Update")]
internal static class NutcrackerDronePatches
{
    // A drone can only be spotted inside this range.
    private const float SightRange = 60f;
    /// <summary>
    /// A drone more than 70 degrees off the eye's forward direction is not seen.
    /// </summary>
    private const float SightHalfAngle = 70f;
    /// <summary>
    /// Seconds after a target is cleared during which TryRegisterServerTarget refuses a new one.
    /// </summary>
    private const float RepeatShotCooldown = 6f;
    /// <summary>
    /// Seconds a target may be held, counted from targetStartTimes, before Update cancels it.
    /// </summary>
    private const float TargetTimeout = 6f;
    /// <summary>
    /// All these collections are static and shared by every nutcracker; Forget removes one
    /// nutcracker from each.
    /// </summary>
    private static readonly Dictionary<NutcrackerEnemyAI, DroneController>
        droneTargets =
            new Dictionary<NutcrackerEnemyAI, DroneController>();
    /// <summary>
    /// SetTarget keeps an existing start time, so setting the target again does not extend the
    /// timeout.
    /// </summary>
    private static readonly Dictionary<NutcrackerEnemyAI, float> targetStartTimes =
        new Dictionary<NutcrackerEnemyAI, float>();
    private static readonly Dictionary<NutcrackerEnemyAI, float>
        lastShotEndTimes =
            new Dictionary<NutcrackerEnemyAI, float>();
    // Sightings are reported at most once every 2 seconds per nutcracker.
    private static readonly Dictionary<NutcrackerEnemyAI, float> lastSightReportTimes =
        new Dictionary<NutcrackerEnemyAI, float>();
    // Request one aim per target, not one per frame.
    private static readonly HashSet<NutcrackerEnemyAI> aimRequestsStarted =
        new HashSet<NutcrackerEnemyAI>();
    /// <summary>
    /// Filled by ClearTarget and drained by Update once aiming has ended.
    /// </summary>
    private static readonly HashSet<NutcrackerEnemyAI> resumeInspectionAfterShot =
        new HashSet<NutcrackerEnemyAI>();
    /// <summary>
    /// MovingUntil is the real time until which the drone counts as moving.
    /// </summary>
    private struct MotionSample
    {
        internal Vector3 Position;
        internal float SampledAt;
        internal float MovingUntil;
    }
    private static readonly Dictionary<DroneController, MotionSample> motionSamples =
        new Dictionary<DroneController, MotionSample>();
    /// <summary>
    /// Reused scratch list, because motionSamples cannot have keys removed while it is being
    /// iterated.
    /// </summary>
    private static readonly List<DroneController> removedMotionSamples =
        new List<DroneController>();

    [HarmonyPostfix]
    private static void UpdatePostfix(NutcrackerEnemyAI __instance)
    {
        // A despawned or dead nutcracker is cleared here as well as in OnDestroy.
        if (!__instance.IsSpawned || __instance.isEnemyDead)
        {
            Forget(__instance);
            return;
        }

        // Refreshed before any sight or target check below, so MovingUntil is current.
        UpdateDroneMotion();
        if (droneTargets.TryGetValue(__instance, out DroneController drone))
        {
            // A target with no start time counts as just started, so it cannot time out this
            // frame.
            float startedAt = targetStartTimes.TryGetValue(
                __instance,
                out float targetStartedAt)
                ? targetStartedAt
                : Time.realtimeSinceStartup;
            bool aimingGun = Traverse.Create(__instance)
                .Field<bool>("aimingGun")
                .Value;
            // A target set at time 100 is cancelled on the first frame after 106, even if the
            // drone still qualifies.
            if (!IsEligible(drone) ||
                Time.realtimeSinceStartup - startedAt > TargetTimeout)
            {
                CancelTarget(__instance, drone);
                return;
            }

            // The target is kept only in state 1, or while the gun is already being aimed.
            if (__instance.currentBehaviourStateIndex != 1 && !aimingGun)
            {
                CancelTarget(__instance, drone);
                return;
            }

            // Keep facing the moving drone.
            Traverse.Create(__instance)
                .Method(
                    "SetTargetDegreesToPosition",
                    drone.transform.position)
                .GetValue();
            // Both timers are private fields read by reflection; they gate the aim request with
            // minimums of 0.75 and 1 second.
            float timeSinceFiringGun = Traverse.Create(__instance)
                .Field<float>("timeSinceFiringGun")
                .Value;
            float timeSinceHittingPlayer = Traverse.Create(__instance)
                .Field<float>("timeSinceHittingPlayer")
                .Value;
            // The angle is measured to a point 0.4 units above the drone; 30 degrees or more waits
            // for the turn above to bring the gun round.
            if (__instance.IsOwner &&
                !aimRequestsStarted.Contains(__instance) &&
                __instance.currentBehaviourStateIndex == 1 &&
                __instance.stunNormalizedTimer <= 0f &&
                !Traverse.Create(__instance)
                    .Field<bool>("reloadingGun")
                    .Value &&
                !aimingGun &&
                __instance.gun != null &&
                __instance.gun.shellsLoaded > 0 &&
                timeSinceFiringGun > 0.75f &&
                timeSinceHittingPlayer > 1f &&
                Vector3.Angle(
                    __instance.gun.shotgunRayPoint.forward,
                    drone.transform.position + Vector3.up * 0.4f -
                    __instance.gun.shotgunRayPoint.position) <
                30f)
            {
                // Marked first, so later frames send no second RPC before aimingGun turns true;
                // TryRegisterServerTarget, SetTarget and ClearTarget reset the mark.
                aimRequestsStarted.Add(__instance);
                // Zeroing timeSinceFiringGun closes the 0.75-second gate again, and zero agent
                // speed halts the nutcracker while it aims.
                Traverse.Create(__instance)
                    .Field<float>("timeSinceFiringGun")
                    .Value = 0f;
                __instance.agent.speed = 0f;
                __instance.AimGunServerRpc(
                    __instance.transform.position);
            }
            return;
        }

        // Runs only after a target was cleared. Once aiming has ended, a nutcracker in state 1
        // that is not inspecting gets StartInspectionTurn invoked once.
        if (resumeInspectionAfterShot.Contains(__instance) &&
            __instance.currentBehaviourStateIndex == 1 &&
            !Traverse.Create(__instance)
                .Field<bool>("aimingGun")
                .Value &&
            !Traverse.Create(__instance)
                .Field<bool>("isInspecting")
                .Value)
        {
            resumeInspectionAfterShot.Remove(__instance);
            Traverse.Create(__instance)
                .Method("StartInspectionTurn")
                .GetValue();
            return;
        }

        // Sightings are only looked for on the owner, during an inspection, with shells loaded.
        if (!__instance.IsOwner ||
            __instance.currentBehaviourStateIndex != 1 ||
            __instance.stunNormalizedTimer > 0f ||
            !Traverse.Create(__instance)
                .Field<bool>("isInspecting")
                .Value ||
            __instance.gun == null ||
            __instance.gun.shellsLoaded <= 0)
            return;

        DroneController sighted =
            FindNearestVisibleMovingDrone(__instance);
        if (sighted == null) return;

        float now = Time.realtimeSinceStartup;
        // After a report at 50.0, a sighting at 51.5 is ignored and one at 52.0 is reported.
        if (lastSightReportTimes.TryGetValue(
                __instance,
                out float lastReportedAt) &&
            now - lastReportedAt < 2f)
            return;

        lastSightReportTimes[__instance] = now;
        sighted.ReportNutcrackerSight(__instance);
    }

    /// <summary>
    /// Accepts a new target only if none is held and the last one was cleared at least 6 seconds
    /// ago. For a target cleared at 30, a request at 35 fails and one at 36 succeeds.
    /// </summary>
    internal static bool TryRegisterServerTarget(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        if (droneTargets.ContainsKey(nutcracker) ||
            (lastShotEndTimes.TryGetValue(nutcracker, out float shotEndedAt) &&
             Time.realtimeSinceStartup - shotEndedAt <
             RepeatShotCooldown))
            return false;

        droneTargets[nutcracker] = drone;
        targetStartTimes[nutcracker] = Time.realtimeSinceStartup;
        // Clearing the aim mark allows one aim request for this new target.
        aimRequestsStarted.Remove(nutcracker);
        return true;
    }

    /// <summary>
    /// Runs the same tests as FindNearestVisibleMovingDrone for one given drone: eligible, moving,
    /// closer than 60 units, inside the cone and clear both ways.
    /// </summary>
    internal static bool CanServerSeeDrone(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        StartOfRound startOfRound = StartOfRound.Instance;
        if (startOfRound == null || nutcracker.eye == null ||
            !IsEligible(drone) ||
            (!motionSamples.TryGetValue(
                 drone,
                 out MotionSample motion) ||
             motion.MovingUntil <
             Time.realtimeSinceStartup))
            return false;

        // The 0.4-unit lift matches the point used by the aim check in Update.
        Vector3 target = drone.transform.position + Vector3.up * 0.4f;
        Vector3 toDrone = target - nutcracker.eye.position;
        if (toDrone.sqrMagnitude >= SightRange * SightRange ||
            Vector3.Angle(nutcracker.eye.forward, toDrone) >=
            SightHalfAngle)
            return false;

        return HasClearLineOfSight(
            nutcracker,
            drone,
            target,
            startOfRound.collidersAndRoomMaskAndDefault);
    }

    /// <summary>
    /// Returns null when no drone target is held, which makes the shot patch return early.
    /// </summary>
    internal static DroneController GetTargetForShot(
        NutcrackerEnemyAI nutcracker)
    {
        return droneTargets.TryGetValue(
            nutcracker,
            out DroneController drone)
            ? drone
            : null;
    }

    /// <summary>
    /// Unlike TryRegisterServerTarget, this ignores the cooldown and overwrites any existing
    /// target.
    /// </summary>
    internal static void SetTarget(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        if (drone == null || !IsEligible(drone) ||
            nutcracker == null || nutcracker.isEnemyDead)
            return;

        droneTargets[nutcracker] = drone;
        if (!targetStartTimes.ContainsKey(nutcracker))
            targetStartTimes[nutcracker] = Time.realtimeSinceStartup;
        // Clearing both marks allows a fresh aim request and removes any pending inspection
        // restart.
        aimRequestsStarted.Remove(nutcracker);
        resumeInspectionAfterShot.Remove(nutcracker);

        // Stop inspecting so the nutcracker turns to the drone.
        Traverse.Create(nutcracker)
            .Method("StopInspection")
            .GetValue();
    }

    internal static void ClearTarget(
        NutcrackerEnemyAI nutcracker)
    {
        // A cooldown time is only written when a target was actually removed, so clearing an idle
        // nutcracker starts no cooldown.
        if (droneTargets.Remove(nutcracker))
            lastShotEndTimes[nutcracker] = Time.realtimeSinceStartup;
        targetStartTimes.Remove(nutcracker);
        aimRequestsStarted.Remove(nutcracker);
        // Resume inspection once the nutcracker has stopped aiming.
        if (nutcracker != null && !nutcracker.isEnemyDead &&
            nutcracker.currentBehaviourStateIndex == 1)
            resumeInspectionAfterShot.Add(nutcracker);
    }

    /// <summary>
    /// Clears only when the given drone is the current target, so a cancel naming another drone
    /// leaves the target in place. Returns whether it cleared.
    /// </summary>
    internal static bool CancelServerTarget(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        if (!droneTargets.TryGetValue(
                nutcracker,
                out DroneController current) ||
            current != drone)
            return false;

        ClearTarget(nutcracker);
        return true;
    }

    private static void CancelTarget(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        // Only the owner tells the drone; every peer clears its own local state.
        if (nutcracker.IsOwner)
            drone.CancelNutcrackerTarget(nutcracker);

        ClearTarget(nutcracker);
    }

    /// <summary>
    /// Unlike ClearTarget, this also drops the cooldown and sight-report times and queues no
    /// inspection restart.
    /// </summary>
    internal static void Forget(NutcrackerEnemyAI nutcracker)
    {
        droneTargets.Remove(nutcracker);
        targetStartTimes.Remove(nutcracker);
        lastShotEndTimes.Remove(nutcracker);
        lastSightReportTimes.Remove(nutcracker);
        aimRequestsStarted.Remove(nutcracker);
        resumeInspectionAfterShot.Remove(nutcracker);
    }

    internal static void PruneMotionSamples()
    {
        removedMotionSamples.Clear();
        foreach (DroneController drone in motionSamples.Keys)
        {
            // Destroyed drones compare equal to null in Unity, so their entries are pruned too.
            if (drone == null || !drone.isActiveAndEnabled)
                removedMotionSamples.Add(drone);
        }
        for (int i = 0; i < removedMotionSamples.Count; i++)
            motionSamples.Remove(removedMotionSamples[i]);
    }

    /// <summary>
    /// A drone counts as moving for 0.5 seconds after any sample in which its speed exceeded 0.1
    /// units per second, which is the 0.01 squared-speed threshold.
    /// </summary>
    private static void UpdateDroneMotion()
    {
        PruneMotionSamples();
        float now = Time.realtimeSinceStartup;
        foreach (DroneController drone in DroneRegistry.All)
        {
            if (drone == null || !drone.isActiveAndEnabled) continue;
            if (!motionSamples.TryGetValue(
                    drone,
                    out MotionSample motion))
            {
                // A first sample only records the position, so a new drone cannot count as moving
                // until a later sample.
                motionSamples[drone] = new MotionSample {
                    Position = drone.transform.position,
                    SampledAt = now,
                    MovingUntil = 0f
                };
                continue;
            }

            float elapsed = now - motion.SampledAt;
            // With no time elapsed, no speed can be computed, so the old sample is kept.
            if (elapsed <= 0f) continue;
            // For example, 0.02 units over 0.1 seconds is 0.2 units per second; squared that is
            // 0.04, above 0.01, so MovingUntil becomes now plus 0.5.
            float speedSquared =
                (drone.transform.position - motion.Position).sqrMagnitude /
                (elapsed * elapsed);
            if (speedSquared > 0.01f)
                motion.MovingUntil = now + 0.5f;
            motion.Position = drone.transform.position;
            motion.SampledAt = now;
            motionSamples[drone] = motion;
        }
    }

    private static DroneController FindNearestVisibleMovingDrone(
        NutcrackerEnemyAI nutcracker)
    {
        StartOfRound startOfRound = StartOfRound.Instance;
        if (startOfRound == null || nutcracker.eye == null)
            return null;

        DroneController nearest = null;
        // Starting at the squared sight range makes the range limit and the nearest-so-far test a
        // single comparison of squared distances.
        float nearestDistance = SightRange * SightRange;
        foreach (DroneController drone in DroneRegistry.All)
        {
            if (!IsEligible(drone) ||
                !motionSamples.TryGetValue(
                    drone,
                    out MotionSample motion) ||
                motion.MovingUntil <
                Time.realtimeSinceStartup)
                continue;

            Vector3 target = drone.transform.position +
                             Vector3.up * 0.4f;
            Vector3 toDrone = target - nutcracker.eye.position;
            float distance = toDrone.sqrMagnitude;
            if (distance >= nearestDistance ||
                Vector3.Angle(nutcracker.eye.forward, toDrone) >=
                SightHalfAngle)
                continue;

            if (!HasClearLineOfSight(
                    nutcracker,
                    drone,
                    target,
                    startOfRound.collidersAndRoomMaskAndDefault))
                continue;

            nearest = drone;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// Raycasts do not report colliders they start inside, so casting from both ends also catches
    /// an obstacle that encloses either end.
    /// </summary>
    private static bool HasClearLineOfSight(
        NutcrackerEnemyAI nutcracker,
        DroneController drone,
        Vector3 aimPoint,
        int layerMask)
    {
        Vector3 origin = nutcracker.eye.position;
        return IsRayClear(origin, aimPoint, drone, layerMask) &&
               IsRayClear(aimPoint, origin, drone, layerMask);
    }

    private static bool IsRayClear(
        Vector3 origin,
        Vector3 target,
        DroneController drone,
        int layerMask)
    {
        Vector3 delta = target - origin;
        float distance = delta.magnitude;
        // Points closer together than 0.01 units count as clear.
        if (distance <= 0.01f) return true;

        RaycastHit[] hits = Physics.RaycastAll(
            origin,
            delta / distance,
            distance,
            layerMask,
            QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            // A hit on any collider outside this drone's hierarchy blocks the view; the drone's
            // own colliders are ignored.
            if (hit.collider != null &&
                hit.collider.GetComponentInParent<DroneController>() !=
                drone)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Update, CanServerSeeDrone and SetTarget all check this, so a drone that leaves the inside or
    /// is disabled is dropped as a target on the next Update.
    /// </summary>
    private static bool IsEligible(DroneController drone)
    {
        return drone != null &&
               drone.isActiveAndEnabled &&
               !drone.IsDisabled &&
               drone.IsInside && !drone.OnShip &&
               drone.NutcrackerAttacksDrone;
    }
}

// After a nutcracker fires at its drone target, the server checks whether the
// blast hit that drone and finishes the shot.
[HarmonyPatch(typeof(NutcrackerEnemyAI), "FireGunClientRpc")]
internal static class NutcrackerDroneShotPatch
{
    [HarmonyPostfix]
    private static void FireGunClientRpcPostfix(
        NutcrackerEnemyAI __instance)
    {
        // Only the server resolves drone hits; a nutcracker without a drone target returns with no
        // effect.
        if (!__instance.IsServer || __instance.gun == null)
            return;

        DroneController drone =
            NutcrackerDronePatches.GetTargetForShot(__instance);
        if (drone == null)
            return;

        // Hit or miss, the drone is told the shot is over and the target is cleared, which starts
        // the repeat-shot cooldown.
        bool hit = ShotIntersectsDrone(__instance, drone);
        if (hit)
            drone.ApplyNutcrackerShotDamageFromServer(__instance);
        drone.FinishNutcrackerShotServer(__instance);
        NutcrackerDronePatches.ClearTarget(__instance);
    }

    private static bool ShotIntersectsDrone(
        NutcrackerEnemyAI nutcracker,
        DroneController drone)
    {
        Vector3 origin = nutcracker.gun.shotgunRayPoint.position;
        Vector3 direction =
            nutcracker.gun.shotgunRayPoint.forward.normalized;
        StartOfRound startOfRound = StartOfRound.Instance;
        if (startOfRound == null || direction.sqrMagnitude < 0.01f)
            return false;

        // The sphere starts 10 units behind the muzzle and sweeps 15 units, so it covers 10 units
        // behind to 5 units ahead along the aim, with a 5-unit radius.
        Ray ray = new Ray(origin - direction * 10f, direction);
        RaycastHit[] hits = Physics.SphereCastAll(
            ray, 5f, 15f, 524288,
            QueryTriggerInteraction.Collide);
        foreach (RaycastHit candidate in hits)
        {
            // Hits with distance 0 overlap the sphere at its start and give no usable point. The
            // shooter itself and anything not part of the target drone are also skipped.
            if (candidate.collider == null ||
                candidate.distance == 0f ||
                candidate.collider.GetComponentInParent<NutcrackerEnemyAI>() ==
                    nutcracker ||
                candidate.collider.GetComponentInParent<DroneController>() !=
                    drone)
                continue;

            // The hit point must be visible in both directions from the muzzle, matching the
            // two-way sight test.
            bool visible = drone.HasShotLineOfSight(
                               origin,
                               candidate.point,
                               startOfRound
                                   .collidersAndRoomMaskAndDefault) &&
                           drone.HasShotLineOfSight(
                               candidate.point,
                               origin,
                               startOfRound
                                   .collidersAndRoomMaskAndDefault);
            if (visible)
                return true;
        }
        return false;
    }
}

/// <summary>
/// Both this class and the MouthDog cleanup patch postfix OnDestroy; each acts only on its own
/// enemy type.
/// </summary>
[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class NutcrackerDroneCleanupPatch
{
    // Clear a nutcracker's per-instance state once it leaves play.
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is NutcrackerEnemyAI nutcracker)
            NutcrackerDronePatches.Forget(nutcracker);
    }
}
