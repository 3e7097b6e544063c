/*
 * Geometry for keeping a drone on an elevator car, all measured from the car's inside point.
 * IsOnCar decides whether the drone is in the car. ClampDroneY and SnapDisabledOffsetY hold the
 * drone at or above its resting height, which is the floor top plus the body's clearance.
 * ShouldClampOnClient says when a client uses that resting height instead of the networked
 * position.
 */
using System;

namespace LCDrone.Core.Navigation;

/// <summary>
/// The drone inside an elevator car.
/// </summary>
public static class ElevatorCarMath
{
    /// <summary>How far the top of the car floor lies below the inside point.</summary>
    public const float FloorBelowInsidePoint = 0.139f;

    /// <summary>Horizontal reach from the inside point that still counts as in the car.</summary>
    public const float MaxHorizontalDistance = 1.8f;

    /// <summary>Height difference from the inside point that still counts as in the car.</summary>
    public const float MaxHeightDifference = 2.5f;

    /// <summary>Within this of the resting level the drone is settled at it.</summary>
    public const float SnapRange = 0.5f;

    /// <summary>
    /// How long, from the car last moving, the client keeps resting the drone
    /// on the car instead of trusting the network position.
    /// </summary>
    public const float ClientSettleTime = 1f;

    /// <summary>Floor change worth tracking, half a centimetre.</summary>
    public const float ClientMoveThreshold = 0.005f;

    /// <summary>The walkable top of the car floor.</summary>
    public static float FloorTopY(float insidePointY) => insidePointY - FloorBelowInsidePoint;

    /// <summary>Lowest world height whose body still rests on the floor.</summary>
    public static float MinDroneY(float insidePointY, float clearance) => FloorTopY(insidePointY) + clearance;

    /// <summary>
    /// Whether a world position is inside the car: within the height difference
    /// and the horizontal reach of the inside point.
    /// </summary>
    public static bool IsOnCar(float droneX, float droneY, float droneZ, float insideX, float insideY, float insideZ)
    {
        // Height is tested first, and a difference of exactly 2.5 already counts as outside.
        if (Math.Abs(droneY - insideY) >= MaxHeightDifference)
            return false;
        float dx = droneX - insideX, dz = droneZ - insideZ;
        // Compares squared distances to avoid a square root. For example, dx 1 and dz 1.5 give
        // 3.25, which is not below 1.8² = 3.24, so the drone is outside.
        return dx * dx + dz * dz < MaxHorizontalDistance * MaxHorizontalDistance;
    }

    /// <summary>Keeps a drone from dropping out of the car through the floor.</summary>
    public static float ClampDroneY(float droneY, float insidePointY, float clearance) =>
        Math.Max(droneY, MinDroneY(insidePointY, clearance));

    /// <summary>
    /// Snaps a disabled drone's height offset to the floor resting level when it
    /// is within <see cref="SnapRange"/> of it, so it does not drift; further off
    /// it keeps its offset.
    /// </summary>
    public static float SnapDisabledOffsetY(float offsetY, float clearance)
    {
        // Using an inside point of 0 makes the resting level an offset from that point. For
        // example, with clearance 0.3 the floor level is 0.161. An offset of 0.5 is 0.339 away and
        // snaps to 0.161, while 0.8 is 0.639 away and keeps its value.
        float floor = MinDroneY(0f, clearance);
        return Math.Abs(offsetY - floor) <= SnapRange ? floor : offsetY;
    }

    /// <summary>
    /// Whether this client should rest the drone on the car instead of reading it
    /// from the network: while the car is moving and for a short time after.
    /// </summary>
    public static bool ShouldClampOnClient(bool finishedMoving, float secondsSinceCarMoved) =>
        !finishedMoving || secondsSinceCarMoved < ClientSettleTime;
}
