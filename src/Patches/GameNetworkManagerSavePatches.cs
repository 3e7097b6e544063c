/*
 * Hooks the game's save-data reset and save calls so that the drone fleet save follows them: it is
 * cleared before ResetSavedGameValues runs and flushed after SaveGame finishes.
 */
using HarmonyLib;
using LCDrone.Drone;

namespace LCDrone.Patches;

/// <summary>
/// Lethal Company clears generic SaveFileData when starting a new company, then
/// normal autosaves can immediately rewrite it. Clear the drone fleet save on
/// that reset and flush it whenever the game saves.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager))]
internal static class GameNetworkManagerSavePatches
{
    /// <summary>
    /// A prefix is used so the fleet save is already cleared when the vanilla reset runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(GameNetworkManager.ResetSavedGameValues))]
    private static void ResetSavedGameValuesPrefix()
    {
        DroneFleetSave.ClearForRunReset();
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(GameNetworkManager.SaveGame))]
    private static void SaveGamePostfix(GameNetworkManager __instance)
    {
        DroneFleetSave.FlushOnVanillaSave(__instance);
    }
}
