using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// A chasing MouthDog whose collider touches a drone reports the collision to
// that drone, on the dog's owner only.
[HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
internal static class MouthDogDroneCollisionPatch
{
    // Minimum time between two reports for the same (mouth dog, drone) pair.
    private const float ReportInterval = 0.3f;

    /// <summary>
    /// Entries are only removed by Forget when a dog is destroyed. A drone that goes away leaves
    /// its entries until then.
    /// </summary>
    private static readonly Dictionary<(MouthDogAI Dog, DroneController Drone), float> lastReports =
        new Dictionary<(MouthDogAI, DroneController), float>();

    [HarmonyPostfix]
    private static void OnTriggerStayPostfix(EnemyAICollisionDetect __instance, Collider other)
    {
        // Only the owner reports, and only in state 3, so each contact is reported once.
        if (__instance.mainScript is not MouthDogAI dog || !dog.IsOwner || dog.isEnemyDead)
            return;
        if (dog.currentBehaviourStateIndex != 3 || other == null)
            return;

        DroneController drone = other.GetComponentInParent<DroneController>();
        if (drone == null || !drone.isActiveAndEnabled || drone.IsDisabled ||
            drone.OnShip || !drone.MouthDogAttacksDrone)
            return;

        // Real time is unaffected by time scale. Reports at 1.0 s block the same pair until 1.3 s.
        float now = Time.realtimeSinceStartup;
        if (lastReports.TryGetValue((dog, drone), out float last) &&
            now - last < ReportInterval)
            return;
        lastReports[(dog, drone)] = now;

        drone.ReportMouthDogCollision(dog);
    }

    // Drop a dog's throttle entries once it leaves play.
    internal static void Forget(MouthDogAI dog)
    {
        // The keys are copied first, because removing from a dictionary while enumerating it
        // throws.
        foreach (var key in new List<(MouthDogAI, DroneController)>(lastReports.Keys))
        {
            if (key.Item1 == dog)
                lastReports.Remove(key);
        }
    }
}

// Dogs that are not owned locally ignore noises while a drone sound is playing.
[HarmonyPatch(
    typeof(MouthDogAI), nameof(MouthDogAI.DetectNoise),
    new[] { typeof(Vector3), typeof(float), typeof(int), typeof(int) })]
internal static class MouthDogDroneNoisePatch
{
    [HarmonyPrefix]
    private static bool DetectNoisePrefix(MouthDogAI __instance)
    {
        // Returning false skips the game's DetectNoise. Owned dogs always process noises.
        return __instance.IsOwner || !DroneNoise.IsPlaying;
    }
}

// Drop a dog's throttle entries when it is destroyed.
[HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
internal static class MouthDogDroneCollisionCleanupPatch
{
    [HarmonyPostfix]
    private static void OnDestroyPostfix(EnemyAI __instance)
    {
        // OnDestroy is shared by every enemy type, so only mouth dogs are handled here.
        if (__instance is MouthDogAI dog)
            MouthDogDroneCollisionPatch.Forget(dog);
    }
}
