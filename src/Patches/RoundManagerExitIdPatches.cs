/*
 * Notifies OutsideMapper after RoundManager.SetExitIDs finishes, so it runs after the exit IDs are
 * assigned.
 */
using HarmonyLib;
using LCDrone.Mapping;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerExitIdPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("SetExitIDs")]
        private static void SetExitIDsPostfix()
        {
            OutsideMapper.OnExitIdsSet();
        }
    }
}
