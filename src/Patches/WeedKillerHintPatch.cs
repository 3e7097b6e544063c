using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Core.Hull;
using LCDrone.Drone;
using CommandStationShop = LCDrone.TerminalScreen.CommandStationShop;
using TMPro;
using System;
using Dawn;

namespace LCDrone.Patches {

    /// <summary>
    /// Runs after the game has set the cursor tip for this frame, so it can read and replace it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
    internal static class WeedKillerRepairHintPatch {

        /// <summary>
        /// The postfix runs every frame, so a failure is logged only once instead of flooding the
        /// log.
        /// </summary>
        private static bool loggedError;
        // The last tip we wrote ourselves. If the cursor still shows it, the game has not set
        // a tip of its own since, so it counts as no tip at all.
        private static string lastTip;

        /// <summary>
        /// A disabled trigger's tip is compared exactly, with a null disabledHoverTip counting as
        /// empty.
        /// </summary>
        private static bool IsTipOf(InteractTrigger trigger, string text) {
            if (!trigger.interactable) {
                return text == (trigger.disabledHoverTip ?? "");
            }
            // Interactable triggers append " : [key]"; ignore that part.
            return text.Length > 0 && WithoutKeyHint(text) == WithoutKeyHint(trigger.hoverTip ?? "");
        }

        /// <summary>
        /// "Reset : [E]" becomes "Reset"; the last " : [" is used, so text before it may hold
        /// another one.
        /// </summary>
        private static string WithoutKeyHint(string tip) {
            int i = tip.LastIndexOf(" : [", StringComparison.Ordinal);
            return i < 0 ? tip : tip.Substring(0, i);
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance) {
            try {
                if (__instance.cursorTip == null) {
                    return;
                }
                string tip = __instance.cursorTip.text ?? "";
                // Without this, our own text would count as a game tip and the repair line would
                // be stacked onto it again each frame.
                bool last = lastTip != null && tip == lastTip;
                if (last) {
                    tip = "";
                }
                DroneController drone = null;
                bool charged = false;
                // charged is only meaningful while a weed killer is held; otherwise drone stays
                // null and no hint is shown.
                if (WeedKillerRepair.TryGetHeldWeedKiller(__instance, out charged)) {
                    drone = WeedKillerRepair.FindHintTarget(__instance);
                }
                InteractTrigger hover = __instance.hoveringOverTrigger;
                bool controlLocked = drone != null && hover != null
                    && drone.IsResetTrigger(hover) && IsTipOf(hover, tip);
                // Any other game tip wins. Our text is cleared only if it is still on screen, so a
                // tip the game just set is not wiped.
                if (drone == null || (tip.Length > 0 && !controlLocked)) {
                    if (last) {
                        __instance.cursorTip.text = "";
                    }
                    lastTip = null;
                    return;
                }
                string repairTip = HullText.RepairTip(drone.DroneId, drone.Health, drone.MaxHealth,
                    drone.ResetCharges, drone.IsDisabled, charged, drone.MaxResetCharges);
                // While the player aims at the drone's own usable reset trigger, its tip stays
                // and the repair line goes under it; otherwise the repair line stands alone.
                string text = controlLocked && hover.interactable && tip.Length > 0
                    ? tip + "\n" + repairTip
                    : repairTip;
                __instance.cursorTip.text = text;
                lastTip = text;
            } catch (Exception e) {
                if (!loggedError) {
                    loggedError = true;
                    Plugin.Logger.LogError($"Weed killer repair hint failed: {e}");
                }
            }
        }
    }

    // When the player picks a command station slot's node at the terminal, the shop may send
    // the purchase to another slot; the answer then becomes that slot's request node.
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class CommandStationBuyPatch {

        [HarmonyPostfix]
        private static void Postfix(ref TerminalNode __result) {
            // Only nodes that name a ship unlockable and do not perform the purchase themselves
            // are considered.
            if (__result == null || __result.shipUnlockableID < 0 || __result.buyUnlockable) {
                return;
            }
            int[] slots;
            bool[] occupied;
            bool[] revealed;
            if (!CommandStationShop.TryGetSlots(out slots, out occupied, out revealed)) {
                return;
            }
            // -1 when the unlockable is not a station slot; it is passed on unchanged.
            int slot = Array.IndexOf(slots, __result.shipUnlockableID);
            int redirect = LCDrone.Core.TerminalScreen.CommandStationSlots.RedirectFrom(slot, occupied, revealed);
            // A negative result keeps the node the game chose.
            if (redirect < 0) {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            UnlockableItem unlock = round.unlockablesList.unlockables[slots[redirect]];
            DawnUnlockableItemInfo info = unlock.GetDawnInfo();
            TerminalNode request = info != null ? info.RequestNode : null;
            // If the target slot has no Dawn info or request node, the original answer stands.
            if (request != null) {
                __result = request;
            }
        }
    }
}
