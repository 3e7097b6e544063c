using HarmonyLib;
using LCDrone.TerminalScreen;

namespace LCDrone.Patches;

// Build mode is not allowed while the player is using the Command Station.
[HarmonyPatch(typeof(ShipBuildModeManager), "PlayerMeetsConditionsToBuild")]
internal static class CommandStationBuildModePatch
{
    [HarmonyPrefix]
    private static bool Prefix(ref bool __result)
    {
        if (!DroneScreen.IsUsingStation)
        {
            return true;
        }

        // Forces the result false and skips the original check while the station is in use.
        __result = false;
        return false;
    }
}
