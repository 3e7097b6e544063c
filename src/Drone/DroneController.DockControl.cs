/*
 * Adapts the drone to the IDroneDock interface through a nested wrapper whose members forward to
 * the drone's own docking state and methods.
 */
using LCDrone.Core.Dock;
using Unity.Netcode;

namespace LCDrone.Drone;

// Core networked controller for a drone entity.
public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
{
    private sealed class DockControl(DroneController drone) : IDroneDock
    {
        public bool IsDocked => drone.IsDocked;
        /// <summary>
        /// Unlike the other members, this reason is not read through the captured drone instance.
        /// </summary>
        public string GetUnavailableReason() => DroneDock.GetUnavailableReason();
        public bool TryStow(out string error) => drone.TryStowInDock(out error);
        public bool TryUndock(out string error) => drone.TryLeaveDock(out error);
        public void TaskStarted() => drone.StopWaitingForDock();
    }
}
