/*
 * Prefix on PumaAI.DetectNoise that lets the original run on the owner, or on other peers only
 * while DroneNoise.IsPlaying is false.
 */
using HarmonyLib;
using LCDrone.Drone;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(PumaAI), "DetectNoise", new[] { typeof(UnityEngine.Vector3), typeof(float), typeof(int), typeof(int) })]
    internal static class FeioparDroneNoisePatch
    {
        [HarmonyPrefix]
        private static bool DetectNoisePrefix(PumaAI __instance)
        {
            bool shouldApply = __instance.IsOwner || !DroneNoise.IsPlaying;
            _ = DroneNoise.IsPlaying;
            return shouldApply;
        }
    }
}
