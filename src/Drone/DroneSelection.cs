/*
 * Tracks the id of the drone that commands target, with 0 meaning none, and raises Changed when
 * the id moves. Current resolves the id through DroneRegistry and falls back to the
 * lowest-numbered drone. Initialize hooks unregistration so that a removed drone's selection
 * resets.
 */
using System;

namespace LCDrone.Drone;

/// <summary>
/// The drone a command goes to.
///
/// A selection left on an id that is no longer registered falls back to the first drone,
/// <see cref="Current"/>.
/// </summary>
public static class DroneSelection
{
    private static int selectedId;
    public static event Action Changed;

    internal static void Initialize()
    {
        // Removing the handler first keeps repeated Initialize calls from subscribing twice.
        DroneRegistry.Unregistered -= OnUnregistered;
        DroneRegistry.Unregistered += OnUnregistered;
    }

    /// <summary>The selected drone's id, <c>0</c> when nothing is picked out and <see cref="Current"/> applies.</summary>
    public static int SelectedId => selectedId;

    /// <summary>The drone a command goes to right now, the fallback when the selection has no drone.</summary>
    public static DroneController Current
    {
        get
        {
            if (selectedId != 0 && DroneRegistry.TryGet(selectedId, out var drone) && drone != null)
                return drone;
            return DroneRegistry.First;
        }
    }

    internal static void Select(int droneId)
    {
        // The id isn't checked against the registry. An unknown id only makes Current fall back.
        if (selectedId == droneId) return;
        selectedId = droneId;
        RaiseChanged();
    }

    internal static void Clear()
    {
        if (selectedId == 0) return;
        selectedId = 0;
        RaiseChanged();
    }

    private static void OnUnregistered(int droneId)
    {
        if (droneId == selectedId)
        {
            selectedId = 0;
            RaiseChanged();
        }
    }

    private static void RaiseChanged()
    {
        try
        {
            // A throwing handler is logged, but handlers after it in the invocation list are not
            // called.
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"DroneSelection handler threw an exception: {e}");
        }
    }
}
