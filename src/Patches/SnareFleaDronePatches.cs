using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches
{
    /// <summary>
    /// Lets snare fleas react to drones: a flea clinging to the ceiling drops when an eligible drone is beneath it with a clear line, and on the server a flea that is attached reports a collision to every eligible drone within reach.
    /// </summary>
    [HarmonyPatch(typeof(CentipedeAI), "Update")]
    internal static class SnareFleaDronePatches
    {
        private const int CENTIPEDE_CLINGING_TO_CEILING = 1;
        private const int CENTIPEDE_ATTACHED_TO_PLAYER = 2;
        private const float HorizontalDropRadius = 2.15f;
        private const float MaximumDropHeight = 20f;
        private const float DamageRadius = 2.15f;

        /// <summary>
        /// FieldRefs to private vanilla fields are built once and reused every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<CentipedeAI, GameNetcodeStuff.PlayerControllerB?> clingingToPlayerRef = AccessTools.FieldRefAccess<CentipedeAI, GameNetcodeStuff.PlayerControllerB?>("clingingToPlayer");
        private static readonly AccessTools.FieldRef<CentipedeAI, bool> clingingToCeilingRef = AccessTools.FieldRefAccess<CentipedeAI, bool>("clingingToCeiling");
        private static readonly AccessTools.FieldRef<CentipedeAI, bool> triggeredFallRef = AccessTools.FieldRefAccess<CentipedeAI, bool>("triggeredFall");

        [HarmonyPostfix]
        private static void UpdatePostfix(CentipedeAI __instance)
        {
            // Only the owner triggers falls and reports hits, so each flea acts once across
            // clients.
            if (!__instance.IsOwner || __instance.isEnemyDead || !__instance.IsSpawned) return;

            // A flea drops only if it hangs on the ceiling, holds no player and has not already
            // started to fall.
            if (__instance.currentBehaviourStateIndex == CENTIPEDE_CLINGING_TO_CEILING
                && clingingToCeilingRef(__instance) && clingingToPlayerRef(__instance) == null && !triggeredFallRef(__instance))
            {
                var triggerDrone = FindDroneBeneath(__instance);
                if (triggerDrone != null)
                {
                    // The flag is set before the RPC, so later frames do not trigger the fall
                    // again while it is under way.
                    triggeredFallRef(__instance) = true;
                    __instance.TriggerCentipedeFallServerRpc(0ul);
                }
            }

            // This runs every Update, so each eligible drone in reach is reported on every frame
            // the flea stays attached.
            if (__instance.IsOwner && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
                && __instance.currentBehaviourStateIndex == CENTIPEDE_ATTACHED_TO_PLAYER && clingingToCeilingRef(__instance))
            {
                foreach (var drone in DroneRegistry.All)
                {
                    if (drone == null || !IsEligible(drone)) continue;
                    // Reach is inclusive: a drone exactly 2.15 units away counts, unlike the
                    // exclusive drop check.
                    if ((drone.transform.position - __instance.transform.position).sqrMagnitude > DamageRadius * DamageRadius) continue;
                    drone.ReportSnareFleaCollision(__instance);
                }
            }
        }

        /// <remarks>
        /// Picks the nearest drone in the horizontal plane that sits below the flea, no more than the maximum drop height beneath it; a drone above the flea never counts.
        /// </remarks>
        private static DroneController FindDroneBeneath(CentipedeAI flea)
        {
            DroneController nearestDrone = null;
            // The limit shrinks to the best horizontal distance found so far. It starts at 2.15² ≈
            // 4.62, and a later drone must be strictly nearer to replace the current one.
            float radiusSquared = HorizontalDropRadius * HorizontalDropRadius;

            foreach (var drone in DroneRegistry.All)
            {
                if (drone == null || !IsEligible(drone)) continue;

                var offset = flea.transform.position - drone.transform.position;
                float horizontalDistanceSquared = offset.x * offset.x + offset.z * offset.z;
                // offset is flea minus drone, so a negative y means the drone is above the flea.
                if (offset.y < 0f || offset.y > MaximumDropHeight || horizontalDistanceSquared >= radiusSquared) continue;
                // The raycast runs only after the cheaper distance checks pass.
                if (!HasClearLineToFlea(flea, drone.transform.position)) continue;

                nearestDrone = drone;
                radiusSquared = horizontalDistanceSquared;
            }

            return nearestDrone;
        }

        /// <remarks>
        /// Casts from just above the drone towards the flea; a hit on the flea itself or one of its children counts as a clear line.
        /// </remarks>
        private static bool HasClearLineToFlea(CentipedeAI flea, Vector3 dronePosition)
        {
            var rayStart = dronePosition + Vector3.up * 0.35f;
            var target = flea.transform.position;
            var offset = target - rayStart;
            var distance = offset.magnitude;
            // A drone almost on the flea counts as clear, which also avoids dividing by a
            // near-zero distance.
            if (distance <= 0.01f) return true;

            // Trigger colliders are ignored. Only solid colliders and room geometry can block the
            // line.
            return !Physics.Raycast(rayStart, offset / distance, out var hit,
                distance, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore)
                || hit.transform == flea.transform || hit.transform.IsChildOf(flea.transform);
        }

        private static bool IsEligible(DroneController drone)
        {
            // Only drones indoors can be dropped on or hit.
            return drone.isActiveAndEnabled && !drone.IsDisabled && drone.IsInside && !drone.OnShip && drone.SnareFleaAttacksDrone;
        }
    }
}
