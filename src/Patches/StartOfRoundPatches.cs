using System;
using HarmonyLib;
using LCDrone.Drone;
using LCDrone.Mapping;

namespace LCDrone.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        /// <summary>StartOfRound's Start begins a new session.</summary>
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void StartPostfix(StartOfRound __instance) => DroneFleetSave.BeginSession(__instance);

        /// <summary>
        /// Before the ship becomes ready to land, the drones get their overnight repair, except on levels without a day clock.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("SetShipReadyToLand")]
        private static void SetShipReadyToLandPrefix(StartOfRound __instance)
        {
            var level = __instance.currentLevel;
            // A null level still gets the repair; only a level known to lack time skips it.
            if (level != null && !level.planetHasTime) return; // Levels without time get no overnight repair.
            DroneController.OvernightRepairAllFromServer();
        }

        /// <summary>
        /// Handles the drones when the ship leaves, then clears the map.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("ShipHasLeft")]
        private static void ShipHasLeftPostfix()
        {
            // A drone failure is logged and not rethrown, so the map is still cleared afterwards.
            try
            {
                DroneController.ShipDepartedAllFromServer();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Handling the drones at the ship's departure failed: {exception}");
            }

            MapService.Clear("ship left");
        }
    }
}
