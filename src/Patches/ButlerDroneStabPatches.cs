/*
 * Makes a butler stab a drone that stays in its collision trigger, by reporting the contact to the
 * drone. An enraged butler reports on every trigger frame. Otherwise each butler's last attempt
 * time is stored per instance, and attempts are rate-limited and rolled by chance. A separate
 * OnDestroy patch removes a destroyed butler's entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// The butler's stab, driven by the drone touching the butler's collision area (owner).
// A butler that isn't enraged only stabs some of the time, and after a try it waits ten seconds before the
// next one. An enraged one stabs every time.
[HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay))]
static class ButlerDroneStabPatch
{
    const float StealthStabInterval = 10; // seconds between tries when not enraged
    const float StealthStabChance = 0.25f;

    static readonly Dictionary<ButlerEnemyAI, float> lastStealthTries = [];

    [HarmonyPostfix]
    static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        // Only the owner acts, and dead or stunned butlers don't stab.
        if (__instance.mainScript is not ButlerEnemyAI butler || other == null || !butler.IsOwner || butler.isEnemyDead || butler.stunNormalizedTimer > 0)
            return;
        var drone = other.GetComponentInParent<DroneController>();
        if (drone == null)
            return;
        // The drone's setting can turn stabs off, and disabled drones or drones on the ship are
        // never stabbed.
        if (!drone.ButlerStabsDrone || drone.IsDisabled || drone.OnShip)
            return;
        if (butler.berserkModeTimer <= 0)
        {
            // Not enraged: one try per interval, which succeeds by chance.
            var now = Time.realtimeSinceStartup;
            // Real time since startup. Example: after a try at 100 s, the next try can come at 110
            // s.
            if (lastStealthTries.TryGetValue(butler, out var lastTry) && now - lastTry < StealthStabInterval)
                return;
            // Recorded before the roll, so a failed roll also uses up the interval.
            lastStealthTries[butler] = now;
            // Random.value lies in [0, 1], so only a roll below 0.25 stabs, about one try in four.
            if (Random.value >= StealthStabChance)
                return;
        }
        drone.ReportEnemyContact(butler, DroneContact.Butler);
    }

    internal static void Forget(ButlerEnemyAI butler) => lastStealthTries.Remove(butler);
}

// Stops tracking a butler that is destroyed.
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
static class ButlerDroneStabCleanupPatch
{
    [HarmonyPostfix]
    static void OnDestroyPostfix(EnemyAI __instance)
    {
        if (__instance is ButlerEnemyAI butler)
            ButlerDroneStabPatch.Forget(butler);
    }
}
