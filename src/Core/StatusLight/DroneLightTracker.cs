/*
 * Remembers when the drone last reported a line it could not carry out, so the status light can
 * warn for DroneStatusLight.FailedSeconds afterwards. The controller advances it to the clock time
 * before each use; State then resolves the light from the drone's flags.
 */
namespace LCDrone.Core.StatusLight
{
    public sealed class DroneLightTracker
    {
        private float now;
        private float failedUntil = float.NegativeInfinity;

        public void Advance(float time) => now = time;

        /// <summary>A failed or refused line starts the warning; a newly accepted command ends it.</summary>
        public void OnLine(DroneLogKind kind)
        {
            if (kind == DroneLogKind.Failed || kind == DroneLogKind.Rejected || kind == DroneLogKind.Error)
                failedUntil = now + DroneStatusLight.FailedSeconds;
            else if (kind == DroneLogKind.Accepted)
                failedUntil = float.NegativeInfinity;
        }

        public DroneLightState State(bool disabled, bool running)
            => DroneStatusLight.Resolve(disabled, running, now < failedUntil);
    }
}
