/*
 * On the Barber owner's side, each trigger-stay contact with an eligible drone inside the facility
 * resets the Barber's snip timer, calls its kill RPC and then reports the contact to that drone.
 * This happens at most once a second per Barber, timed by real time. A second patch removes a
 * Barber's timestamp when that Barber is destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace LCDrone.Patches;

// When the Barber's collider touches an eligible drone, the owner reports the contact. Repeated reports are debounced, and the
// Barber's snip timer is used as a gate.
[HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
internal static class BarberDroneCollisionPatch
{
    /// <summary>
    /// Last report time per Barber, in Time.realtimeSinceStartup seconds.
    /// </summary>
    private static readonly Dictionary<ClaySurgeonAI, float> lastSnipReportTimes = new();

    internal static void Forget(ClaySurgeonAI barber)
    {
        lastSnipReportTimes.Remove(barber);
    }

    [HarmonyPostfix]
    private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        if (__instance.mainScript is not ClaySurgeonAI barber
            || !barber.IsOwner
            || barber.isEnemyDead
            || barber.stunNormalizedTimer > 0f
            || other == null)
        {
            return;
        }

        Drone.DroneController drone = other.GetComponentInParent<Drone.DroneController>();
        if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled || !drone.IsInside || drone.OnShip || !drone.BarberAttacksDrone)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // A report at 10.0 s blocks this Barber until 11.0 s, so a contact at 10.4 s returns here.
        if (lastSnipReportTimes.TryGetValue(barber, out float lastReportTime) && now - lastReportTime < 1f)
        {
            return;
        }

        if (Traverse.Create(barber).Field<float>("timeSinceSnip").Value < 1f)
        {
            return;
        }

        lastSnipReportTimes[barber] = now;
        // Zeroing the Barber's own timer makes the check above reject contacts until that timer
        // climbs back past 1.
        Traverse.Create(barber).Field<float>("timeSinceSnip").Value = 0f;
        barber.KillPlayerServerRpc();
        drone.ReportBarberCollision(barber);
    }
}

// Drops a destroyed Barber's debounce entry.
[HarmonyPatch(typeof(ClaySurgeonAI), nameof(ClaySurgeonAI.OnDestroy))]
internal static class BarberDroneCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(ClaySurgeonAI __instance) => BarberDroneCollisionPatch.Forget(__instance);
}
