using System.Diagnostics;
using LCDrone.Drone;
using LCDrone.Core.Navigation;
using UnityEngine;

namespace LCDrone.Navigation;

/// <summary>
/// Carries a drone on the mineshaft elevator: a drone standing in the car when it starts
/// moving rides along at its boarding offset, and is released once the car has stopped
/// and either opened its doors or stayed still.
/// </summary>
internal sealed class ElevatorRider
{
    internal bool IsRiding => ridingCar != null;
    private const float StillTime = 1f;
    private const float StillDistance = 0.005f;

    private readonly int droneId;
    private MineshaftElevatorController ridingCar;
    private Vector3 offset;
    private float doorsOpenSince = -1f;
    private float carStillSince = -1f;
    private Vector3 lastCarPosition;
    private float nextRideLog;

    internal ElevatorRider(int droneId)
    {
        this.droneId = droneId;
    }

    /// <summary>
    /// Null when there is no RoundManager or the level has no mineshaft elevator.
    /// </summary>
    internal static MineshaftElevatorController CurrentCar =>
        RoundManager.Instance is { } rm ? rm.currentMineshaftElevator : null;

    /// <summary>Floor of a ship-interior position: 1 = upper floor, 0 = lower floor, -1 = unknown.</summary>
    internal static int GetFloor(Vector3 position)
    {
        var car = CurrentCar;
        if (car == null || car.elevatorTopPoint == null) return -1;
        // Anything higher than 4 units below the top point counts as the upper floor.
        return position.y > car.elevatorTopPoint.position.y - 4f ? 1 : 0;
    }

    /// <summary>The drone's navigation position is inside the car's footprint box.</summary>
    internal static bool IsInsideCar(MineshaftElevatorController car, Vector3 navPosition)
    {
        return car.elevatorBounds != null && car.elevatorBounds.bounds.Contains(navPosition);
    }

    /// <summary>The stopped elevator's doors have been open for at least the given seconds.</summary>
    internal bool DoorsOpenFor(float seconds)
    {
        return doorsOpenSince >= 0f && Time.time - doorsOpenSince >= seconds;
    }

    /// <summary>
    /// Watches the car each frame: boards a drone standing in the car while it moves, and
    /// releases it once the car has stopped and opened its doors or stayed still.
    /// </summary>
    internal Change Update(Vector3 dronePosition, Vector3 navPosition, bool disabled)
    {
        var car = CurrentCar;
        if (car == null || car.elevatorInsidePoint == null)
        {
            doorsOpenSince = -1f;
            if (ridingCar != null)
            {
                ridingCar = null;
                return Change.Ended;
            }
            return Change.None;
        }

        // A step over 0.005 units (0.005² = 0.000025) clears the stillness timer. The timer
        // restarts on the first frame after that with no such step.
        if ((car.elevatorInsidePoint.position - lastCarPosition).sqrMagnitude > StillDistance * StillDistance)
            carStillSince = -1f;
        else if (carStillSince < 0f)
            carStillSince = Time.time;
        lastCarPosition = car.elevatorInsidePoint.position;

        if (car.elevatorFinishedMoving && car.elevatorDoorOpen)
        {
            // The first timestamp is kept while the car stays stopped with its doors open, so
            // DoorsOpenFor measures the whole open spell.
            if (doorsOpenSince < 0f) doorsOpenSince = Time.time;
        }
        else doorsOpenSince = -1f;

        if (ridingCar == null)
        {
            // Boarding happens only while the car moves. The nav position must be inside the
            // footprint box and the real position must be on the car.
            if (!car.elevatorFinishedMoving &&
                IsInsideCar(car, navPosition) && IsOnCar(dronePosition, car.elevatorInsidePoint.position))
            {
                ridingCar = car;
                // The offset is taken from the inside point, so the drone keeps its place relative
                // to the car as the car moves.
                offset = dronePosition - car.elevatorInsidePoint.position;
                if (disabled)
                    offset.y = ElevatorCarMath.SnapDisabledOffsetY(offset.y, DroneController.GroundClearance);
                return Change.Started;
            }
            return Change.None;
        }

        bool carStillLongEnough = carStillSince >= 0f && Time.time - carStillSince >= StillTime;
        // The ride is released if the car object changed. It is also released once the car has
        // stopped and either opened its doors or stayed still for StillTime (1 s).
        if (ridingCar != car || (car.elevatorFinishedMoving && (car.elevatorDoorOpen || carStillLongEnough)))
        {
            ridingCar = null;
            return Change.Ended;
        }
        return Change.None;
    }

    /// <summary>
    /// Pins a riding drone to the car every frame at its boarding offset, never below the car floor.
    /// </summary>
    internal void FollowCar(Transform drone)
    {
        if (ridingCar == null || ridingCar.elevatorInsidePoint == null) return;
        var carPosition = ridingCar.elevatorInsidePoint.position;
        var position = carPosition + offset;
        var clampedY = ElevatorCarMath.ClampDroneY(position.y, carPosition.y, DroneController.GroundClearance);
        if (clampedY > position.y)
        {
            // The offset is raised as well, so later frames are not pulled back under the floor.
            offset.y += clampedY - position.y;
            position.y = clampedY;
        }
        drone.position = position;
    }

    [Conditional("DEBUG")]
    private void LogRide(float heightAboveInsidePoint)
    {
        if (Time.time < nextRideLog) return;
        nextRideLog = Time.time + 1f;
    }

    /// <summary>True if a position sits on the elevator car.</summary>
    internal static bool IsOnCar(Vector3 dronePosition, Vector3 insidePoint)
    {
        return ElevatorCarMath.IsOnCar(
            dronePosition.x, dronePosition.y, dronePosition.z,
            insidePoint.x, insidePoint.y, insidePoint.z);
    }

    /// <summary>Shifts a rider's carried offset by a displacement.</summary>
    internal void AdjustOffset(Vector3 displacement)
    {
        // This has no effect when not riding, because the next boarding takes a fresh offset.
        if (ridingCar != null) offset += displacement;
    }

    /// <summary>
    /// The timers restart so that a new ride is not judged by old door or stillness readings.
    /// </summary>
    internal void Reset()
    {
        ridingCar = null;
        doorsOpenSince = -1f;
        carStillSince = -1f;
    }

    internal enum Change { None, Started, Ended }

    internal string State
    {
        get
        {
            if (ridingCar != null) return "riding";
            var car = CurrentCar;
            if (car == null) return "none";
            return (car.elevatorFinishedMoving ? "stopped" : "moving") + " " + (car.elevatorMovingDown ? "down" : "up") + ", doors " + (car.elevatorDoorOpen ? "open" : "closed");
        }
    }
}
