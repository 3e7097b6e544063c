using LCDrone.Core.Scanning;
using LCDrone.Mapping;
using UnityEngine;

namespace LCDrone.Drone
{
    // The one room scan log, shared by every drone.
    internal static class DroneScans
    {
        /// <summary>
        /// Time.realtimeSinceStartupAsDouble is not scaled by Time.timeScale, so scan times keep
        /// real time.
        /// </summary>
        internal static RoomScanLog Shared { get; } =
            new RoomScanLog(() => Time.realtimeSinceStartupAsDouble, null);

        /// <summary>
        /// Runs on first access to Shared, so scans are cleared with the map from then on.
        /// </summary>
        static DroneScans()
        {
            // A cleared map clears the scans too.
            MapService.MapCleared += Shared.Clear;
        }
    }
}
