/*
 * Ties drone fleet persistence to the game's save cycle: the fleet is cleared before saved game
 * values reset and flushed after every vanilla SaveGame.
 */
using HarmonyLib;
using LCDrone.Drone;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal static class GameNetworkManagerSavePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("ResetSavedGameValues")]
        private static void ResetSavedGameValuesPrefix() => DroneFleetSave.ClearForRunReset();

        [HarmonyPostfix]
        [HarmonyPatch("SaveGame")]
        private static void SaveGamePostfix(GameNetworkManager __instance)
            => DroneFleetSave.FlushOnVanillaSave(__instance);
    }
}
