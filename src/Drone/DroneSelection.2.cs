using System;
using JetBrains.Annotations;

namespace LCDrone.Drone
{
    // The drone the player has selected.
    [PublicAPI]
    public static class DroneSelection
    {
        private static int selectedId;

        public static event Action? Changed;

        /// <summary>
        /// Unsubscribing first keeps a repeated Initialize from adding the handler twice.
        /// </summary>
        internal static void Initialize()
        {
            DroneRegistry.Unregistered -= OnUnregistered;
            DroneRegistry.Unregistered += OnUnregistered;
        }

        // 0 while nothing is selected.
        public static int SelectedId => selectedId;

        // The selected drone, or the oldest one if the selected id is gone or
        // was never set.
        public static DroneController? Current =>
            selectedId != 0 && DroneRegistry.TryGet(selectedId, out DroneController drone) && drone != null
                ? drone
                : DroneRegistry.First;

        /// <summary>
        /// The id is not checked against the registry. An unknown id makes Current fall back to
        /// First.
        /// </summary>
        internal static void Select(int droneId)
        {
            // No Changed event when the selection stays the same.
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
            // Only the selected drone's removal resets the selection.
            if (droneId != selectedId) return;
            // The selected drone is gone.
            selectedId = 0;
            RaiseChanged();
        }

        private static void RaiseChanged()
        {
            // The handlers share one try, so a throwing handler stops the ones after it. It is
            // logged, not rethrown.
            try
            {
                Changed?.Invoke();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"DroneSelection handler threw an exception: {exception}");
            }
        }
    }
}
