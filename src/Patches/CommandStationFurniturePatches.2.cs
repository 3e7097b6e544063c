/*
 * Turns build-mode move and store of a command station into station requests instead of vanilla
 * furniture handling, and refuses both while the station is occupied. The client prefixes read the
 * placement ghost, leave build mode and call RequestMove or RequestStore. The server prefix
 * rejects the matching placement and store RPCs for an occupied station, whatever the client
 * checked. A third patch closes the drone screen when the local player's special trigger
 * animations are cancelled.
 */
namespace LCDrone.Patches;

using System;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.TerminalScreen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

[HarmonyPatch(typeof(ShipBuildModeManager))]
internal static class CommandStationFurniturePatches
{
    /// <summary>
    /// Delegate bound once to the private PlayerMeetsConditionsToBuild, so each confirm calls it
    /// directly instead of looking it up by reflection.
    /// </summary>
    private static readonly Func<ShipBuildModeManager, bool, bool> CanBuild =
        AccessTools.MethodDelegate<Func<ShipBuildModeManager, bool, bool>>(
            AccessTools.Method(
                typeof(ShipBuildModeManager),
                "PlayerMeetsConditionsToBuild"
            )
        );

    [
        HarmonyPrefix,
        HarmonyPatch("ConfirmBuildMode_performed")
    ]
    private static bool ConfirmMovePrefix(
        ShipBuildModeManager __instance,
        InputAction.CallbackContext context,
        PlaceableShipObject ___placingObject,
        bool ___CanConfirmPosition,
        ref float ___timeSincePlacingObject
    )
    {
        CommandStation station = __instance.InBuildMode
            ? FindStation(___placingObject)
            : null;
        // Other furniture, or no build mode, returns true so the vanilla handler runs.
        if (station == null) return true;

        // Returning false skips vanilla. StopIfOccupied is reached only after the input phase and
        // the one-second placement delay pass, and it cancels build mode as a side effect.
        if (
            !context.performed
            || ___timeSincePlacingObject <= 1f
            || StopIfOccupied(__instance, station)
            || !CanBuild(__instance, true)
        )
            return false;

        if (!___CanConfirmPosition)
        {
            // A position the vanilla checks rejected plays the deny sound and stays in build mode.
            HUDManager.Instance.UIAudio.PlayOneShot(
                __instance.denyPlacementSFX
            );
            return false;
        }

        // Read the ghost before CancelBuildMode leaves build mode.
        Vector3 position = __instance.ghostObject.position;
        Vector3 euler = __instance.ghostObject.eulerAngles;

        // The placement timer is reset before build mode ends and the move request is sent.
        ___timeSincePlacingObject = 0f;
        __instance.CancelBuildMode(false);
        station.RequestMove(position, euler);
        return false;
    }

    [
        HarmonyPrefix,
        HarmonyPatch("StoreObjectLocalClient")
    ]
    private static bool StorePrefix(
        ShipBuildModeManager __instance,
        PlaceableShipObject ___placingObject,
        ref float ___timeSincePlacingObject
    )
    {
        CommandStation station = __instance.InBuildMode
            ? FindStation(___placingObject)
            : null;
        if (station == null) return true;
        // Stores are refused within 0.25 seconds of starting placement, while the station is
        // occupied, or when its unlockable cannot be stored.
        if (
            ___timeSincePlacingObject <= 0.25f
            || StopIfOccupied(__instance, station)
            || !StartOfRound
                .Instance
                .unlockablesList
                .unlockables[___placingObject.unlockableID]
                .canBeStored
        )
            return false;

        HUDManager.Instance.UIAudio.PlayOneShot(__instance.storeItemSFX);
        // Build mode ends before the scrap check, so a store refused for scrap also ends
        // placement.
        __instance.CancelBuildMode(false);
        // Any GrabbableObject under the station counts as scrap and blocks the store.
        if (
            station.GetComponentInChildren<GrabbableObject>()
            != null
        )
        {
            HUDManager.Instance.DisplayTip(
                "Cannot store!",
                "This furniture contains scrap.",
                false,
                false,
                "LC_Tip1"
            );
            return false;
        }

        ___timeSincePlacingObject = 0f;
        station.RequestStore();
        return false;
    }

    private static CommandStation FindStation(PlaceableShipObject placeable) =>
        placeable != null && placeable.parentObject != null
            ? placeable.parentObject.GetComponent<CommandStation>()
            : null;

    private static bool StopIfOccupied(
        ShipBuildModeManager buildMode,
        CommandStation station
    )
    {
        // When occupied, build mode is cancelled with true, the occupancy is reported, and true
        // tells the caller to abort.
        if (!station.IsOccupied) return false;
        buildMode.CancelBuildMode(true);
        CommandStation.ReportOccupied();
        return true;
    }
}

/// <summary>
/// The server must verify occupancy on the network object named by the client.
/// </summary>
[HarmonyPatch]
internal static class CommandStationFurnitureServerPatches
{
    /// <summary>
    /// Both RPCs take the object reference chosen by the client, so one prefix guards them.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.
        MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ShipBuildModeManager), "PlaceShipObjectServerRpc");
        yield return AccessTools.Method(typeof(ShipBuildModeManager), "StoreObjectServerRpc");
    }

    [HarmonyPrefix]
    private static bool Prefix(
        ShipBuildModeManager __instance,
        NetworkObjectReference objectRef
    )
    {
        NetworkObjectReference reference = objectRef;
        // The RPC runs on non-servers, for references that do not resolve, for objects without a
        // CommandStation and for free stations; only an occupied station blocks it.
        return
            !__instance.IsServer
            || !reference.TryGet(out NetworkObject networkObject)
            || !networkObject.TryGetComponent(out CommandStation station)
            || !station.IsOccupied;
    }
}

[HarmonyPatch(
    typeof(PlayerControllerB),
    nameof(PlayerControllerB.CancelSpecialTriggerAnimations)
)]
internal static class CommandStationPlayerPatch
{
    [HarmonyPrefix]
    private static void Prefix(PlayerControllerB __instance)
    {
        // Only the local player's cancellation closes the screen; other players' controllers are
        // ignored.
        if (__instance != GameNetworkManager.Instance?.localPlayerController)
            return;
        DroneScreen.CloseStation();
    }
}
