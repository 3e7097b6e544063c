/*
 * Makes the indoor shotgun enemy spot drones, aim at them and shoot them. Each Update postfix
 * first resamples drone motion. With a drone target it turns toward it, sends one aim request when
 * the muzzle lines up, and cancels on timeout or when the drone stops qualifying. With no target
 * it handles reload and inspection after a shot, and the owner, while inspecting, reports the
 * nearest visible moving drone to that drone. The server registers targets through the internal
 * methods, and the FireGunClientRpc postfix resolves the shot and clears the target. All state is
 * static, keyed per enemy or per drone.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "Update")]
    internal static class NutcrackerDronePatches
    {
        /// <summary>
        /// Last sampled position and time of one drone; MovingUntil is the time up to which the
        /// drone still counts as moving, 0.5 s past the last sample that showed movement.
        /// </summary>
        private struct MotionSample
        {
            internal Vector3 Position;
            internal float SampledAt;
            internal float MovingUntil;
        }

        /// <summary>
        /// Eye-to-drone distance limit, always compared squared so no square root is taken.
        /// </summary>
        private const float SightRange = 60f;
        /// <summary>
        /// Half of the view cone measured from the eye's forward direction, so the full cone spans
        /// 140 degrees.
        /// </summary>
        private const float SightHalfAngle = 70f;
        /// <summary>
        /// Seconds after a drone target is cleared before TryRegisterServerTarget accepts a new one
        /// for the same enemy; SetTarget does not check it.
        /// </summary>
        private const float RepeatShotCooldown = 6f;
        /// <summary>
        /// Seconds since a target was registered after which Update cancels it, whether or not a
        /// shot was fired.
        /// </summary>
        private const float TargetTimeout = 6f;

        /// <summary>
        /// Current drone target per enemy; an entry here switches Update into targeting mode and is
        /// what the shot patch resolves against.
        /// </summary>
        private static readonly Dictionary<NutcrackerEnemyAI, DroneController> droneTargets =
            new Dictionary<NutcrackerEnemyAI, DroneController>();

        /// <summary>
        /// When the current target was first set; SetTarget keeps an existing value, so setting the
        /// same enemy again doesn't extend the timeout.
        /// </summary>
        private static readonly Dictionary<NutcrackerEnemyAI, float> targetStartTimes =
            new Dictionary<NutcrackerEnemyAI, float>();

        /// <summary>
        /// When the last target was cleared, read by the repeat-shot cooldown.
        /// </summary>
        private static readonly Dictionary<NutcrackerEnemyAI, float> lastShotEndTimes =
            new Dictionary<NutcrackerEnemyAI, float>();

        /// <summary>
        /// When each enemy last reported a sighting, limiting reports to one per 2 seconds.
        /// </summary>
        private static readonly Dictionary<NutcrackerEnemyAI, float> lastSightReportTimes =
            new Dictionary<NutcrackerEnemyAI, float>();

        /// <summary>
        /// Enemies that already sent an aim request for the current target, so the owner asks only
        /// once per target.
        /// </summary>
        private static readonly HashSet<NutcrackerEnemyAI> aimRequestsStarted =
            new HashSet<NutcrackerEnemyAI>();

        /// <summary>
        /// Enemies whose inspection turn should restart once a shot is over and they are idle in
        /// state 1 again.
        /// </summary>
        private static readonly HashSet<NutcrackerEnemyAI> resumeInspectionAfterShot =
            new HashSet<NutcrackerEnemyAI>();

        /// <summary>
        /// Enemies that may need a reload after a drone shot; entries wait here until
        /// ReloadAfterDroneShot can act or finds nothing to do.
        /// </summary>
        private static readonly HashSet<NutcrackerEnemyAI> reloadAfterDroneShot =
            new HashSet<NutcrackerEnemyAI>();

        /// <summary>
        /// Motion history per drone, shared by all enemies and refreshed from each enemy's Update.
        /// </summary>
        private static readonly Dictionary<DroneController, MotionSample> motionSamples =
            new Dictionary<DroneController, MotionSample>();

        /// <summary>
        /// Reusable scratch list, since entries can't be removed from motionSamples while its keys
        /// are being enumerated.
        /// </summary>
        private static readonly List<DroneController> removedMotionSamples = new List<DroneController>();

        [HarmonyPostfix]
        private static void UpdatePostfix(NutcrackerEnemyAI __instance)
        {
            // A despawned or dead enemy has all of its per-enemy state dropped at once.
            if (!__instance.IsSpawned || __instance.isEnemyDead)
            {
                Forget(__instance);
                return;
            }

            // Runs before any check so sighting tests this frame use fresh motion data; with
            // several enemies it runs several times a frame.
            UpdateDroneMotion();

            if (droneTargets.TryGetValue(__instance, out DroneController target))
            {
                // A missing start time falls back to now, so the timeout can't fire on that frame.
                float startedAt = targetStartTimes.TryGetValue(__instance, out float recordedStart)
                    ? recordedStart
                    : Time.realtimeSinceStartup;

                bool aimingGun = __instance.aimingGun;

                // Example: a target registered at 100.0 s is cancelled at any Update after 106.0
                // s, even if the drone is still in view.
                if (!IsEligible(target) || Time.realtimeSinceStartup - startedAt > TargetTimeout)
                {
                    CancelTarget(__instance, target);
                    return;
                }

                // Leaving state 1 cancels the target unless an aim is already underway, which is
                // left to finish.
                if (__instance.currentBehaviourStateIndex != 1 && !aimingGun)
                {
                    CancelTarget(__instance, target);
                    return;
                }

                // Turns the enemy toward the drone on every peer each frame, which is what brings
                // the muzzle within the 30-degree window below.
                __instance.SetTargetDegreesToPosition(target.transform.position);

                float timeSinceFiring = __instance.timeSinceFiringGun;
                float timeSinceHitting = __instance.timeSinceHittingPlayer;
                // The aim point sits 0.4 units above the drone's origin, the same point the sight
                // checks use.
                Vector3 targetPoint = target.transform.position + Vector3.up * 0.4f;

                // The owner asks the server to aim only once per target, and only when loaded,
                // unstunned, not reloading or already aiming, at least 0.75 s after firing and 1 s
                // after hitting a player, and with the muzzle within 30 degrees of the aim point.
                if (__instance.IsOwner &&
                    !aimRequestsStarted.Contains(__instance) &&
                    __instance.currentBehaviourStateIndex == 1 &&
                    __instance.stunNormalizedTimer <= 0f &&
                    !__instance.reloadingGun &&
                    !aimingGun &&
                    __instance.gun != null &&
                    __instance.gun.shellsLoaded > 0 &&
                    timeSinceFiring > 0.75f &&
                    timeSinceHitting > 1f &&
                    Vector3.Angle(
                        __instance.gun.shotgunRayPoint.forward,
                        targetPoint - __instance.gun.shotgunRayPoint.position
                    ) < 30f)
                {
                    // Marked before the RPC so later frames don't send a second request; resetting
                    // the firing timer starts a fresh 0.75 s gate and zero agent speed stops the
                    // enemy moving.
                    aimRequestsStarted.Add(__instance);
                    __instance.timeSinceFiringGun = 0f;
                    __instance.agent.speed = 0f;
                    __instance.AimGunServerRpc(__instance.transform.position);
                }

                // While a target exists, the reload, inspection and spotting logic below is
                // skipped.
                return;
            }

            // Runs every frame until ReloadAfterDroneShot removes the entry.
            if (reloadAfterDroneShot.Contains(__instance))
            {
                ReloadAfterDroneShot(__instance);
            }

            // After a shot, inspection restarts once the enemy is idle in state 1; returning here
            // delays spotting until the next frame.
            if (resumeInspectionAfterShot.Contains(__instance) &&
                __instance.currentBehaviourStateIndex == 1 &&
                !__instance.aimingGun &&
                !__instance.isInspecting)
            {
                resumeInspectionAfterShot.Remove(__instance);
                __instance.StartInspectionTurn();
                return;
            }

            // Only the owner spots drones, and only while inspecting in state 1, unstunned, with a
            // gun holding at least one shell.
            if (!__instance.IsOwner ||
                __instance.currentBehaviourStateIndex != 1 ||
                __instance.stunNormalizedTimer > 0f ||
                !__instance.isInspecting ||
                __instance.gun == null ||
                __instance.gun.shellsLoaded <= 0)
            {
                return;
            }

            DroneController seen = FindNearestVisibleMovingDrone(__instance);
            if (seen == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Example: a report at 50.0 s blocks further reports from this enemy until 52.0 s,
            // even for a different drone.
            if (lastSightReportTimes.TryGetValue(__instance, out float lastReport) &&
                now - lastReport < 2f)
            {
                return;
            }

            lastSightReportTimes[__instance] = now;
            seen.ReportNutcrackerSight(__instance);
        }

        /// <summary>
        /// Requests a reload once the gun is empty after a drone shot. The entry is dropped without
        /// reloading when there's no gun, shells remain, a reload is already running or the enemy
        /// is in state 2; it stays queued while this peer isn't the owner, the enemy is aiming, or
        /// 0.75 s haven't passed since firing.
        /// </summary>
        private static void ReloadAfterDroneShot(NutcrackerEnemyAI nutcracker)
        {
            if (nutcracker.gun == null ||
                nutcracker.gun.shellsLoaded > 0 ||
                nutcracker.reloadingGun ||
                nutcracker.currentBehaviourStateIndex == 2)
            {
                reloadAfterDroneShot.Remove(nutcracker);
                return;
            }

            if (!nutcracker.IsOwner || nutcracker.aimingGun || nutcracker.timeSinceFiringGun <= 0.75f)
            {
                return;
            }

            reloadAfterDroneShot.Remove(nutcracker);
            // Set locally before the RPC so the next frame's check sees a reload in progress and
            // doesn't request another.
            nutcracker.reloadingGun = true;
            nutcracker.ReloadGunServerRpc();
        }

        /// <summary>
        /// Server-side registration: refused with false when the enemy already has a target or its
        /// last target was cleared less than 6 s ago; otherwise records the target and start time
        /// and allows a fresh aim request.
        /// </summary>
        internal static bool TryRegisterServerTarget(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            if (droneTargets.ContainsKey(nutcracker) ||
                (lastShotEndTimes.TryGetValue(nutcracker, out float lastEnd) &&
                 Time.realtimeSinceStartup - lastEnd < RepeatShotCooldown))
            {
                return false;
            }

            droneTargets[nutcracker] = drone;
            targetStartTimes[nutcracker] = Time.realtimeSinceStartup;
            aimRequestsStarted.Remove(nutcracker);
            return true;
        }

        /// <summary>
        /// Server-side form of the owner's sight test for one drone: eligible, moving within the
        /// last 0.5 s, closer than 60 units, inside the 70-degree half-cone from the eye, and with
        /// a clear line both ways. Returns false when StartOfRound or the eye is missing.
        /// </summary>
        internal static bool CanServerSeeDrone(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || nutcracker.eye == null || !IsEligible(drone) ||
                !motionSamples.TryGetValue(drone, out MotionSample motion) ||
                motion.MovingUntil < Time.realtimeSinceStartup)
            {
                return false;
            }

            Vector3 aimPoint = drone.transform.position + Vector3.up * 0.4f;
            Vector3 toDrone = aimPoint - nutcracker.eye.position;

            return toDrone.sqrMagnitude < SightRange * SightRange &&
                   Vector3.Angle(nutcracker.eye.forward, toDrone) < SightHalfAngle &&
                   HasClearLineOfSight(
                       nutcracker,
                       drone,
                       aimPoint,
                       startOfRound.collidersAndRoomMaskAndDefault
                   );
        }

        /// <summary>
        /// Returns null when the enemy has no drone target, in which case the shot patch does
        /// nothing.
        /// </summary>
        internal static DroneController GetTargetForShot(NutcrackerEnemyAI nutcracker)
        {
            return droneTargets.TryGetValue(nutcracker, out DroneController drone) ? drone : null;
        }

        /// <summary>
        /// Sets the target without the cooldown and existing-target checks of
        /// TryRegisterServerTarget, replacing any current drone. Ignored for a missing or
        /// ineligible drone or a missing or dead enemy. It also stops inspection and cancels a
        /// pending inspection restart, so the enemy stays on the drone.
        /// </summary>
        internal static void SetTarget(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            if (drone == null || !IsEligible(drone) || nutcracker == null || nutcracker.isEnemyDead)
            {
                return;
            }

            droneTargets[nutcracker] = drone;
            if (!targetStartTimes.ContainsKey(nutcracker))
            {
                targetStartTimes[nutcracker] = Time.realtimeSinceStartup;
            }

            aimRequestsStarted.Remove(nutcracker);
            resumeInspectionAfterShot.Remove(nutcracker);
            nutcracker.StopInspection();
        }

        /// <summary>
        /// Clears the target on this peer. The repeat-shot cooldown starts and a reload is queued
        /// only when a target was actually present; an inspection restart is queued whenever the
        /// living enemy is in state 1.
        /// </summary>
        internal static void ClearTarget(NutcrackerEnemyAI nutcracker)
        {
            if (droneTargets.Remove(nutcracker))
            {
                lastShotEndTimes[nutcracker] = Time.realtimeSinceStartup;
                if (!nutcracker.isEnemyDead)
                {
                    reloadAfterDroneShot.Add(nutcracker);
                }
            }

            targetStartTimes.Remove(nutcracker);
            aimRequestsStarted.Remove(nutcracker);

            if (nutcracker != null && !nutcracker.isEnemyDead &&
                nutcracker.currentBehaviourStateIndex == 1)
            {
                resumeInspectionAfterShot.Add(nutcracker);
            }
        }

        /// <summary>
        /// Clears only if the enemy is still targeting this exact drone, so a cancel for an older
        /// drone leaves a newer target alone; returns whether it cleared.
        /// </summary>
        internal static bool CancelServerTarget(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            if (!droneTargets.TryGetValue(nutcracker, out DroneController current) ||
                current != drone)
            {
                return false;
            }

            ClearTarget(nutcracker);
            return true;
        }

        /// <summary>
        /// Cancellation from Update: only the owner tells the drone, while every peer clears its
        /// own copy of the state.
        /// </summary>
        private static void CancelTarget(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            if (nutcracker.IsOwner)
            {
                drone.CancelNutcrackerTarget(nutcracker);
            }

            ClearTarget(nutcracker);
        }

        /// <summary>
        /// Unlike ClearTarget, also drops the cooldown and report throttle, leaving nothing for
        /// this enemy.
        /// </summary>
        internal static void Forget(NutcrackerEnemyAI nutcracker)
        {
            droneTargets.Remove(nutcracker);
            targetStartTimes.Remove(nutcracker);
            lastShotEndTimes.Remove(nutcracker);
            lastSightReportTimes.Remove(nutcracker);
            aimRequestsStarted.Remove(nutcracker);
            resumeInspectionAfterShot.Remove(nutcracker);
            reloadAfterDroneShot.Remove(nutcracker);
        }

        /// <summary>
        /// Removes samples for destroyed or disabled drones in two passes, because the dictionary
        /// can't change while its keys are enumerated. The null test uses Unity's object
        /// comparison, so destroyed drones match too.
        /// </summary>
        internal static void PruneMotionSamples()
        {
            removedMotionSamples.Clear();
            foreach (DroneController drone in motionSamples.Keys)
            {
                if (drone == null || !drone.isActiveAndEnabled)
                {
                    removedMotionSamples.Add(drone);
                }
            }

            foreach (DroneController drone in removedMotionSamples)
            {
                motionSamples.Remove(drone);
            }
        }

        /// <summary>
        /// Updates each active drone's motion sample. A new drone gets a baseline and doesn't count
        /// as moving yet; after that, the speed since the previous sample decides whether
        /// MovingUntil is pushed 0.5 s ahead.
        /// </summary>
        private static void UpdateDroneMotion()
        {
            PruneMotionSamples();

            float now = Time.realtimeSinceStartup;
            foreach (DroneController drone in DroneRegistry.Snapshot)
            {
                if (drone == null || !drone.isActiveAndEnabled)
                {
                    continue;
                }

                if (!motionSamples.TryGetValue(drone, out MotionSample previous))
                {
                    motionSamples[drone] = new MotionSample
                    {
                        Position = drone.transform.position,
                        SampledAt = now,
                        MovingUntil = 0f
                    };
                    continue;
                }

                float elapsed = now - previous.SampledAt;
                // Skipped when no time has passed, which would otherwise divide by zero.
                if (elapsed <= 0f)
                {
                    continue;
                }

                // Squared speed avoids a square root, so the 0.01 threshold means 0.1 units per
                // second. Example: 0.05 units in 0.25 s is 0.2 u/s, squared 0.04, so the drone
                // counts as moving until now + 0.5 s.
                float speedSquared =
                    (drone.transform.position - previous.Position).sqrMagnitude / (elapsed * elapsed);
                if (speedSquared > 0.01f)
                {
                    previous.MovingUntil = now + 0.5f;
                }

                // Position and time advance on every sample, so the next speed measures only
                // movement since this one.
                previous.Position = drone.transform.position;
                previous.SampledAt = now;
                motionSamples[drone] = previous;
            }
        }

        /// <summary>
        /// Returns the closest drone that is eligible, moved within the last 0.5 s, lies inside the
        /// 60-unit range and 70-degree half-cone of the eye, and has a clear line both ways; null
        /// if none does.
        /// </summary>
        private static DroneController FindNearestVisibleMovingDrone(NutcrackerEnemyAI nutcracker)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || nutcracker.eye == null)
            {
                return null;
            }

            DroneController nearest = null;
            // Starts at the range limit and shrinks to each accepted drone's distance, so farther
            // candidates are rejected before the costly raycasts.
            float nearestSqr = SightRange * SightRange;
            foreach (DroneController drone in DroneRegistry.Snapshot)
            {
                if (!IsEligible(drone) ||
                    !motionSamples.TryGetValue(drone, out MotionSample motion) ||
                    motion.MovingUntil < Time.realtimeSinceStartup)
                {
                    continue;
                }

                Vector3 aimPoint = drone.transform.position + Vector3.up * 0.4f;
                Vector3 toDrone = aimPoint - nutcracker.eye.position;
                float distanceSqr = toDrone.sqrMagnitude;
                if (distanceSqr >= nearestSqr ||
                    Vector3.Angle(nutcracker.eye.forward, toDrone) >= SightHalfAngle ||
                    !HasClearLineOfSight(nutcracker, drone, aimPoint, startOfRound.collidersAndRoomMaskAndDefault))
                {
                    continue;
                }

                nearest = drone;
                nearestSqr = distanceSqr;
            }

            return nearest;
        }

        /// <summary>
        /// Casts from the eye to the aim point and back; a ray doesn't report colliders it starts
        /// inside, so the reverse cast catches geometry enclosing either end.
        /// </summary>
        private static bool HasClearLineOfSight(
            NutcrackerEnemyAI nutcracker,
            DroneController drone,
            Vector3 aimPoint,
            int layerMask)
        {
            return IsRayClear(nutcracker.eye.position, aimPoint, drone, layerMask) &&
                   IsRayClear(aimPoint, nutcracker.eye.position, drone, layerMask);
        }

        /// <summary>
        /// True when nothing but the given drone's own colliders lies between the points on the
        /// mask, with triggers ignored. Points under 0.01 apart count as clear, which also avoids
        /// normalizing a near-zero vector.
        /// </summary>
        private static bool IsRayClear(
            Vector3 origin,
            Vector3 target,
            DroneController drone,
            int layerMask)
        {
            Vector3 ray = target - origin;
            float distance = ray.magnitude;
            if (distance <= 0.01f)
            {
                return true;
            }

            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                ray / distance,
                distance,
                layerMask,
                QueryTriggerInteraction.Ignore
            );
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<DroneController>() != drone)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A drone can be targeted only while active, not disabled, inside, not on the ship, and
        /// with NutcrackerAttacksDrone set.
        /// </summary>
        private static bool IsEligible(DroneController drone)
        {
            return drone != null &&
                   drone.isActiveAndEnabled &&
                   !drone.IsDisabled &&
                   drone.IsInside &&
                   !drone.OnShip &&
                   drone.NutcrackerAttacksDrone;
        }
    }

    /// <summary>
    /// Resolves the shotgun blast against the drone target on the server after the fire RPC runs.
    /// Damage is applied only on a hit, but the drone is always told the shot finished and the
    /// target is cleared, which starts the cooldown and queues the reload.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "FireGunClientRpc")]
    internal static class NutcrackerDroneShotPatch
    {
        [HarmonyPostfix]
        private static void FireGunClientRpcPostfix(NutcrackerEnemyAI __instance)
        {
            if (!__instance.IsServer || __instance.gun == null)
            {
                return;
            }

            DroneController drone = NutcrackerDronePatches.GetTargetForShot(__instance);
            if (drone == null)
            {
                return;
            }

            bool hitDrone = ShotIntersectsDrone(__instance, drone);
            if (hitDrone)
            {
                drone.ApplyNutcrackerShotDamageFromServer(__instance);
            }

            drone.FinishNutcrackerShotServer(__instance);
            NutcrackerDronePatches.ClearTarget(__instance);
        }

        /// <summary>
        /// Sweeps a 5-unit sphere for 15 units, starting 10 units behind the muzzle, so it covers
        /// from 10 behind to 5 ahead, on a fixed layer mask with triggers included. A hit counts
        /// only if it belongs to this drone, not the shooter, and the drone's own line test passes
        /// both ways between muzzle and hit point.
        /// </summary>
        private static bool ShotIntersectsDrone(NutcrackerEnemyAI nutcracker, DroneController drone)
        {
            Vector3 origin = nutcracker.gun.shotgunRayPoint.position;
            Vector3 direction = nutcracker.gun.shotgunRayPoint.forward.normalized;
            StartOfRound startOfRound = StartOfRound.Instance;
            // Catches a muzzle direction that normalized to zero.
            if (startOfRound == null || direction.sqrMagnitude < 0.01f)
            {
                return false;
            }

            Ray motionRay = new Ray(origin - direction * 10f, direction);
            RaycastHit[] hits = Physics.SphereCastAll(
                motionRay,
                5f,
                15f,
                524288,
                QueryTriggerInteraction.Collide
            );
            foreach (RaycastHit hit in hits)
            {
                // Hits with distance 0 are shapes already overlapping at the cast's start, for
                // which Unity gives no usable hit point.
                if (hit.collider == null ||
                    hit.distance == 0f ||
                    hit.collider.GetComponentInParent<NutcrackerEnemyAI>() == nutcracker ||
                    hit.collider.GetComponentInParent<DroneController>() != drone)
                {
                    continue;
                }

                if (drone.HasShotLineOfSight(origin, hit.point, startOfRound.collidersAndRoomMaskAndDefault) &&
                    drone.HasShotLineOfSight(hit.point, origin, startOfRound.collidersAndRoomMaskAndDefault))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The patch is on the base EnemyAI.OnDestroy, so it filters for the shotgun enemy before
    /// dropping its entries.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
    internal static class NutcrackerDroneCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(EnemyAI __instance)
        {
            if (__instance is NutcrackerEnemyAI nutcracker)
            {
                NutcrackerDronePatches.Forget(nutcracker);
            }
        }
    }
}
