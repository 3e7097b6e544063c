/*
 * Each frame, Apply reads the current elevator car's inside point and records the last time that
 * point moved by more than ElevatorCarMath.ClientMoveThreshold.
 * ElevatorCarMath.ShouldClampOnClient then decides from the car's finished flag and the seconds
 * since that move whether to clamp at all. When it says yes and the drone sits on the car, the
 * drone's height is clamped against the car floor plus ground clearance, and the result is applied
 * only when it raises the drone.
 */
using UnityEngine;
using LCDrone.Core.Navigation;
using LCDrone.Drone;

namespace LCDrone.Navigation;

/// <summary>
/// Keeps a drone from sinking below the floor of the mineshaft elevator car on the client.
/// </summary>
internal sealed class ElevatorClientClamp
{
    private readonly int droneId;
    private Vector3 lastCarPosition;
    private bool hasLastCarPosition;
    private float nextLog;
    private float lastCarMoveTime = float.NegativeInfinity;

    internal ElevatorClientClamp(int droneId)
    {
        this.droneId = droneId;
    }

    internal void Apply(Transform drone)
    {
        var car = ElevatorRider.CurrentCar;
        if (car == null || car.elevatorInsidePoint == null)
        {
            // Clearing the flag makes the next frame with a car count as movement, so the clamp
            // timing restarts whenever the car reappears.
            hasLastCarPosition = false;
            return;
        }

        var carPosition = car.elevatorInsidePoint.position;
        // Squared lengths are compared to avoid a square root.
        if (!hasLastCarPosition || (carPosition - lastCarPosition).sqrMagnitude > ElevatorCarMath.ClientMoveThreshold * ElevatorCarMath.ClientMoveThreshold)
            lastCarMoveTime = Time.time;
        lastCarPosition = carPosition;
        hasLastCarPosition = true;

        if (!ElevatorCarMath.ShouldClampOnClient(car.elevatorFinishedMoving,
            Time.time - lastCarMoveTime))
            return;

        var p = drone.position;
        if (!ElevatorRider.IsOnCar(p, carPosition)) return;
        var clampedY = ElevatorCarMath.ClampDroneY(p.y, carPosition.y, DroneController.GroundClearance);
        // Only an upward correction is applied; a drone already at or above the clamped height is
        // left alone.
        if (clampedY <= p.y) return;

        if (Time.time >= nextLog)
            nextLog = Time.time + 1f;
        p.y = clampedY;
        drone.position = p;
    }
}
