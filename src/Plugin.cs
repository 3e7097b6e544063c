using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LCDrone.Configuration;
using LCDrone.Drone;
using LCDrone.Mapping;
using LCDrone.Patches;
using LCDrone.TerminalScreen;

namespace LCDrone
{
    /// <summary>
    /// The plug-in BepInEx loads: binds the config, applies the Harmony patches, and starts the
    /// parts that listen for game events.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        internal static new ManualLogSource Logger { get; private set; } = null!;
        internal static PluginConfig BoundConfig { get; private set; } = null!;

        private void Awake()
        {
            Logger = base.Logger;
            BoundConfig = new PluginConfig(Config);

            // A patch that fails to apply is logged, and the shop hides the drone.
            try
            {
                new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();
                DroneShopPatches.SetHooksInstalled(true);
            }
            catch (Exception exception)
            {
                Logger.LogError($"Failed to apply the Harmony patches: {exception}");
            }

            DroneLog.Initialize();
            DroneSelection.Initialize();
            DroneThrusterColors.Initialize();
            MapLabels.Initialize();
            MapOutlines.Initialize();
            ShipMonitorPan.Initialize();
            DroneTerminalCommand.Register();

            Logger.LogInfo($"{PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} is loaded.");
        }
    }
}
