/*
 * Implements the dock interface for one drone by forwarding staying, leaving and task-start calls
 * to the owning DroneController; only the unavailable reason comes from the shared static dock
 * check, so it is the same for every drone.
 */
using LCDrone.Core.Dock;
using Unity.Netcode;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable {
    private sealed class DockControl(DroneController drone) : IDroneDock {
        public bool IsDocked => drone.IsDocked;

        public string GetUnavailableReason() {
            return DroneDock.GetUnavailableReason();
        }

        public bool TryStow(out string error) {
            return drone.TryStowInDock(out error);
        }

        public bool TryUndock(out string error) {
            return drone.TryLeaveDock(out error);
        }

        public void TaskStarted() {
            drone.StopWaitingForDock();
        }
    }
}
