/*
 * Ties map, door and drone state to the RoundManager's lifetime. InteriorMapper listens for
 * finished dungeons while the manager exists, and the map is cleared before each new floor is
 * generated. Destroying the manager clears the map, doors, logs and drone session state.
 */
using HarmonyLib;
using LCDrone.Cargo;
using LCDrone.Drone;
using LCDrone.Mapping;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void AwakePostfix(RoundManager __instance)
        {
            // Removing first keeps a single subscription if Awake runs again; removing a handler
            // that isn't attached does nothing.
            __instance.OnFinishedGeneratingDungeon -= InteriorMapper.OnFinishedGeneratingDungeon;
            __instance.OnFinishedGeneratingDungeon += InteriorMapper.OnFinishedGeneratingDungeon;
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        private static void OnDestroyPostfix(RoundManager __instance)
        {
            __instance.OnFinishedGeneratingDungeon -= InteriorMapper.OnFinishedGeneratingDungeon;
            MapService.Clear("left the game");
            PickupDoors.Clear();
            DroneLog.ClearAll();
            DroneController.ClearSessionState();
        }

        [HarmonyPrefix]
        [HarmonyPatch("GenerateNewFloor")]
        private static void GenerateNewFloorPrefix()
        {
            MapService.Clear("new level");
        }
    }
}
