using HarmonyLib;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void AwakePostfix(RoundManager __instance)
        {
            // Removing before adding leaves the mapper subscribed at most once on this instance,
            // even if Awake runs again.
            __instance.OnFinishedGeneratingDungeon -= Mapping.InteriorMapper.OnFinishedGeneratingDungeon;
            __instance.OnFinishedGeneratingDungeon += Mapping.InteriorMapper.OnFinishedGeneratingDungeon;
        }

        /// <summary>The round manager is destroyed when leaving the game, so the generation hook comes off and the map, the drone log and the session state are cleared.</summary>
        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        private static void OnDestroyPostfix(RoundManager __instance)
        {
            __instance.OnFinishedGeneratingDungeon -= Mapping.InteriorMapper.OnFinishedGeneratingDungeon;
            // The map, the drone log and the session state are cleared after the handler comes
            // off, so no late generation callback can refill the map.
            Mapping.MapService.Clear("left the game");
            Drone.DroneLog.ClearAll();
            Drone.DroneController.ClearSessionState();
        }

        /// <summary>The map belongs to the level, so generating a new level clears it.</summary>
        [HarmonyPrefix]
        [HarmonyPatch("GenerateNewFloor")]
        private static void GenerateNewFloorPrefix() => Mapping.MapService.Clear("new level");
    }

    /// <summary>Exit IDs are assigned in SetExitIDs, so the outside-door snapshot is refreshed there.</summary>
    [HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerExitIdPatches
    {
        /// <summary>
        /// Runs after vanilla has assigned the IDs, so the snapshot sees the final values.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("SetExitIDs")]
        private static void SetExitIDsPostfix() => Mapping.OutsideMapper.OnExitIdsSet();
    }
}
