/*
 * Routes the vanilla terminal's input and lifecycle through the drone screen. While the screen is
 * active, a submitted line goes to DroneScreen and vanilla's OnSubmit is skipped. Each loaded node
 * is passed to the screen, and opening, quitting or disabling the terminal leaves it. Most calls
 * into the drone screen sit in try blocks that log the exception instead of letting it reach the
 * terminal method being patched.
 */
using System;
using HarmonyLib;
using LCDrone.TerminalScreen;

namespace LCDrone.Patches
{
    /// <summary>
    /// While the drone screen is active, a first-priority prefix takes over a submitted line and skips vanilla's OnSubmit; the postfix then scrolls the screen to the bottom.
    /// </summary>
    [HarmonyPatch(typeof(Terminal))]
    internal static class TerminalPatches
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on OnSubmit, so the drone screen
        /// sees the line before they do.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.OnSubmit))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool OnSubmitPrefix(Terminal __instance)
        {
            if (!DroneScreen.IsActive(__instance)) return true;

            try
            {
                DroneScreen.Submit(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"The drone screen failed to handle the typed line: {exception}");
            }
            // False is returned even when Submit threw, so vanilla never handles a line typed
            // while the drone screen was active.
            return false;
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so this still runs after
        /// the drone screen took the line; IsActive is checked again, so scrolling only happens
        /// while the screen is still active.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.OnSubmit))]
        [HarmonyPostfix]
        private static void OnSubmitPostfix(Terminal __instance)
        {
            try
            {
                if (DroneScreen.IsActive(__instance)) DroneScreen.ScrollToBottom(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to scroll the drone screen: {exception}");
            }
        }

        /// <summary>
        /// The TerminalNode argument type selects the LoadNewNode overload; Priority.Last orders
        /// this postfix after higher-priority postfixes, once vanilla has loaded the node.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "LoadNewNode", typeof(TerminalNode))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void LoadNewNodePostfix(Terminal __instance, TerminalNode node)
        {
            try
            {
                DroneScreen.OnNodeLoaded(__instance, node);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to open the drone screen: {exception}");
            }
        }

        /// <remarks>
        /// The station and the drone screen are closed before vanilla opens the terminal.
        /// </remarks>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPrefix]
        private static void BeginUsingTerminalPrefix(Terminal __instance)
        {
            try
            {
                // As a void prefix it can never stop vanilla from opening the terminal; the
                // station is closed first, then the screen is left.
                DroneScreen.CloseStation();
                DroneScreen.Leave(__instance, "terminal opened");
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to close the drone screen before opening the terminal: {exception}");
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
        [HarmonyPostfix]
        private static void QuitTerminalPostfix(Terminal __instance)
        {
            try
            {
                // Quitting, like disabling below, leaves the screen and passes the reason along.
                DroneScreen.Leave(__instance, "terminal closed");
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to close the drone screen after leaving the terminal: {exception}");
            }
        }
    }

    /// <summary>Closes the drone screen whenever the terminal is disabled.</summary>
    [HarmonyPatch(typeof(Terminal), "OnDisable")]
    internal static class TerminalDisablePatches
    {
        [HarmonyPostfix]
        private static void OnDisablePostfix(Terminal __instance)
        {
            try
            {
                DroneScreen.Leave(__instance, "terminal disabled");
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to close the drone screen after disabling the terminal: {exception}");
            }
        }
    }
}
