/*
 * Holds one shared RoomScanLog, timed by real time since startup and cleared through
 * MapService.MapCleared from the class's first use.
 */
using LCDrone.Core.Scanning;
using LCDrone.Mapping;
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>The room scans the drones' mapping records, cleared whenever the map is.</summary>
internal static class DroneScans
{
    internal static RoomScanLog Shared { get; } = new(() => Time.realtimeSinceStartupAsDouble, null);

    static DroneScans()
    {
        MapService.MapCleared += Shared.Clear;
    }
}
