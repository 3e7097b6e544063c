/*
 * On the server only, registers each AnimatedObjectTrigger with PickupDoors before its own Start
 * runs; clients register none.
 */
using HarmonyLib;
using LCDrone.Cargo;
using Unity.Netcode;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(AnimatedObjectTrigger), "Start")]
    internal static class PickupDoorPatches
    {
        [HarmonyPrefix]
        private static void StartPrefix(AnimatedObjectTrigger __instance)
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                PickupDoors.Register(__instance);
            }
        }
    }
}
