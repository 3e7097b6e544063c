/*
 * Finds the child Light named "Flashlight", inactive ones included, once at construction and
 * toggles its enabled flag. Control adapts a DroneController to IDroneLamp by reading LampOn and
 * forwarding Set to SetLamp.
 */
using LCDrone.Core.Lamp;
using UnityEngine;

namespace LCDrone.Drone;

// The flashlight on the drone, found by name the one time it's needed.
internal sealed class DroneLamp
{
    internal const string LightName = "Flashlight";
    private readonly Light? light;

    internal DroneLamp(Transform drone)
    {
        foreach (var item in drone.GetComponentsInChildren<Light>(true))
            if (item.name == LightName) { light = item; break; }

        if (light == null)
            Plugin.Logger.LogWarning("The drone prefab has no 'Flashlight' light; the lamp won't show.");
    }

    internal void Show(bool on)
    {
        // Writes only when the state differs; with no light found, Show does nothing.
        if (light != null && light.enabled != on) light.enabled = on;
    }

    internal sealed class Control : IDroneLamp
    {
        private readonly DroneController drone;
        internal Control(DroneController drone) => this.drone = drone;
        public bool IsOn => drone.LampOn;
        public void Set(bool on) => drone.SetLamp(on);
    }
}
