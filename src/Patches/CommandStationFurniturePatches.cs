/*
 * Keeps the local player's command station from being moved or stored while someone occupies it.
 * Build mode is refused while the local player uses the station. Confirming a move or a store of
 * the station is taken over from the vanilla handlers and sent through the station's own requests.
 * The server also rejects place and store RPCs for an occupied station, and leaving a special
 * animation closes the station screen.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.TerminalScreen;
using Unity.Netcode;
using UnityEngine.InputSystem;

namespace LCDrone.Patches;

// No build mode while the local player uses the command station.
[HarmonyPatch(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.PlayerMeetsConditionsToBuild))]
static class CommandStationBuildModePatch
{
    [HarmonyPrefix]
    static bool Prefix(ref bool __result)
    {
        // Forces PlayerMeetsConditionsToBuild to false and skips the vanilla check.
        if (!DroneScreen.IsUsingStation)
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ShipBuildModeManager))]
static class CommandStationFurniturePatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ShipBuildModeManager.ConfirmBuildMode_performed))]
    static bool ConfirmMovePrefix(ShipBuildModeManager __instance, InputAction.CallbackContext context,
        PlaceableShipObject ___placingObject, bool ___CanConfirmPosition, ref float ___timeSincePlacingObject)
    {
        // Only build mode with the station as the object being placed is intercepted; everything
        // else runs the vanilla handler.
        var station = __instance.InBuildMode ? FindStation(___placingObject) : null;
        if (station == null)
            return true;
        // The input is swallowed while not performed or within 1 s of the last placement.
        if (!context.performed || ___timeSincePlacingObject <= 1f)
            return false;
        if (StopIfOccupied(__instance, station))
            return false;
        if (!__instance.PlayerMeetsConditionsToBuild())
            return false;
        if (!___CanConfirmPosition)
        {
            HUDManager.Instance.UIAudio.PlayOneShot(__instance.denyPlacementSFX);
            return false;
        }
        // The ghost pose is read before CancelBuildMode.
        var position = __instance.ghostObject.position;
        var rotation = __instance.ghostObject.eulerAngles;
        ___timeSincePlacingObject = 0f;
        __instance.CancelBuildMode(false);
        // The station carries out the move itself instead of the vanilla placement.
        station.RequestMove(position, rotation);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(ShipBuildModeManager.StoreObjectLocalClient))]
    static bool StorePrefix(ShipBuildModeManager __instance, PlaceableShipObject ___placingObject, ref float ___timeSincePlacingObject)
    {
        var station = __instance.InBuildMode ? FindStation(___placingObject) : null;
        if (station == null)
            return true;
        // Debounces repeated store presses within 0.25 s.
        if (___timeSincePlacingObject <= 0.25f)
            return false;
        if (StopIfOccupied(__instance, station))
            return false;
        // Looks up the unlockable's canBeStored flag by the placed object's unlockable ID.
        if (!StartOfRound.Instance.unlockablesList.unlockables[___placingObject.unlockableID].canBeStored)
            return false;
        HUDManager.Instance.UIAudio.PlayOneShot(__instance.storeItemSFX);
        __instance.CancelBuildMode(false);
        // This check runs after build mode is cancelled, so a station holding scrap leaves build
        // mode with a tip and isn't stored.
        if (station.GetComponentInChildren<GrabbableObject>() != null)
        {
            HUDManager.Instance.DisplayTip("Cannot store!", "This furniture contains scrap.");
            return false;
        }
        ___timeSincePlacingObject = 0f;
        station.RequestStore();
        return false;
    }

    static CommandStation FindStation(PlaceableShipObject placeable) =>
        placeable && placeable.parentObject ? placeable.parentObject.GetComponent<CommandStation>() : null;

    /// <summary>
    /// Returns true when it has cancelled build mode and reported the occupancy, telling the caller
    /// to stop.
    /// </summary>
    static bool StopIfOccupied(ShipBuildModeManager buildMode, CommandStation station)
    {
        if (!station.IsOccupied)
            return false;
        buildMode.CancelBuildMode(true);
        CommandStation.ReportOccupied();
        return true;
    }
}

// The server also refuses to place or store an occupied station.
[HarmonyPatch]
static class CommandStationFurnitureServerPatches
{
    static IEnumerable<MethodBase> TargetMethods() =>
    [
        AccessTools.Method(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.PlaceShipObjectServerRpc)),
        AccessTools.Method(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.StoreObjectServerRpc))
    ];

    [HarmonyPrefix]
    static bool Prefix(ShipBuildModeManager __instance, NetworkObjectReference objectRef) =>
        !__instance.IsServer || !objectRef.TryGet(out var placed)
        || !placed.TryGetComponent<CommandStation>(out var station) || !station.IsOccupied;
}

// The local player leaving a special animation closes the station screen.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.CancelSpecialTriggerAnimations))]
static class CommandStationPlayerPatch
{
    [HarmonyPrefix]
    static void Prefix(PlayerControllerB __instance)
    {
        // Only the local player's own animation cancel closes the screen.
        if (__instance == GameNetworkManager.Instance?.localPlayerController)
            DroneScreen.CloseStation();
    }
}
