/*
 * Returning false skips the original DetectNoise; that happens only on a non-owner peer while
 * DroneNoise reports a playing noise.
 */
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// While a drone noise is playing, only the owner of the Feiopar handles
// detected noises; other peers skip them.
[HarmonyPatch(typeof(PumaAI), nameof(PumaAI.DetectNoise),
    typeof(Vector3), typeof(float), typeof(int), typeof(int))]
internal static class FeioparDroneNoisePatch
{
    [HarmonyPrefix]
    private static bool DetectNoisePrefix(PumaAI __instance)
    {
        var heard = __instance.IsOwner || !DroneNoise.IsPlaying;
        return heard;
    }
}
