/*
 * Lets clay surgeons damage drones they touch inside the facility. A Harmony postfix on the enemy
 * trigger check reports each hit from the barber's owner, limited per barber by real time and by
 * the barber's own snip timer. A second postfix removes a destroyed barber's cooldown entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches
{
    // A clay surgeon (barber) touching a drone inside the facility snips it: the barber's owner
    // reports the hit to the drone, at most once a second per barber.
    [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
    internal static class BarberDroneCollisionPatch
    {
        private const float barberSnipReportCooldown = 1f;

        private static readonly Dictionary<ClaySurgeonAI, float> lastSnipReportTimes = new Dictionary<ClaySurgeonAI, float>();

        internal static void Forget(ClaySurgeonAI barber)
        {
            lastSnipReportTimes.Remove(barber);
        }

        [HarmonyPostfix]
        private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
        {
            // Runs only on the owning client, so a hit is reported once, and never for dead or
            // stunned barbers.
            if (!(__instance.mainScript is ClaySurgeonAI barber) ||
                !barber.IsOwner ||
                barber.isEnemyDead ||
                barber.stunNormalizedTimer > 0f ||
                other == null) return;

            var drone = other.GetComponentInParent<DroneController>();
            if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || !drone.IsInside || drone.OnShip) return;

            if (!drone.BarberAttacksDrone) return;

            var now = Time.realtimeSinceStartup;
            // A report at 10.0 s blocks further reports from that barber until 11.0 s.
            if (lastSnipReportTimes.TryGetValue(barber, out var lastReported) && now - lastReported < barberSnipReportCooldown) return;
            if (barber.timeSinceSnip < 1f) return;

            // Both timers are set before the calls, so the next trigger stay is held back.
            lastSnipReportTimes[barber] = now;
            barber.timeSinceSnip = 0f;
            barber.KillPlayerServerRpc();
            drone.ReportBarberCollision(barber);
        }
    }

    // Keeps a destroyed barber's entry out of the cooldown dictionary.
    [HarmonyPatch(typeof(ClaySurgeonAI), "OnDestroy")]
    internal static class BarberDroneCleanupPatch
    {
        [HarmonyPostfix]
        private static void OnDestroyPostfix(ClaySurgeonAI __instance)
        {
            BarberDroneCollisionPatch.Forget(__instance);
        }
    }
}
