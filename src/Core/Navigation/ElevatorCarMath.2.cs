using System;

namespace LCDrone.Core.Navigation
{
    /// <summary>Pure geometry for a drone riding an elevator car.</summary>
    /// <remarks>
    /// Everything here takes raw float components only, so the namespace stays Unity-free.
    /// </remarks>
    public static class ElevatorCarMath
    {
        /// <summary>Distance from a car's inside point down to the floor's top face.</summary>
        public const float FloorBelowInsidePoint = 0.139f;

        /// <summary>The drone must be within this vertical distance of the inside point.</summary>
        public const float MaxHeightDifference = 2.5f;

        /// <summary>The drone must stand within this horizontal distance of the inside point.</summary>
        public const float MaxHorizontalDistance = 1.8f;

        /// <summary>An offset within this much of the standing height is snapped onto it.</summary>
        public const float SnapRange = 0.5f;

        /// <summary>How long after the car last moved a rider's own pose is repaired.</summary>
        public const float ClientSettleTime = 1f;

        /// <summary>Movement below this many units is not counted as elevator travel.</summary>
        public const float ClientMoveThreshold = 0.005f;

        /// <summary>Top face of the floor collider under a car whose inside point is at the given height.</summary>
        public static float FloorTopY(float insidePointY)
        {
            // Example: an inside point at 10 puts the floor top at 9.861.
            return insidePointY - FloorBelowInsidePoint;
        }

        /// <summary>Lowest drone height that rests on that floor, for a hull of the given clearance.</summary>
        public static float MinDroneY(float insidePointY, float clearance)
        {
            // Example: a clearance of 0.3 gives 10.161.
            return FloorTopY(insidePointY) + clearance;
        }

        /// <summary>True when the drone stands on the car: level with it AND over its footprint.</summary>
        public static bool IsOnCar(
            float droneX, float droneY, float droneZ,
            float insideX, float insideY, float insideZ)
        {
            // The bounds are strict, so exactly 2.5 units up or exactly 1.8 units across counts as
            // off the car. Squared distances avoid a square root.
            if (Math.Abs(droneY - insideY) >= MaxHeightDifference)
                return false;

            float dx = droneX - insideX;
            float dz = droneZ - insideZ;
            return dx * dx + dz * dz < MaxHorizontalDistance * MaxHorizontalDistance;
        }

        /// <summary>
        /// Keeps a riding drone from sinking through the floor.
        /// </summary>
        public static float ClampDroneY(float droneY, float insidePointY, float clearance)
        {
            float minY = MinDroneY(insidePointY, clearance);
            // Only ever raises the drone, never lowers it.
            return Math.Max(droneY, minY);
        }

        /// <summary>
        /// Snaps a disabled drone's offset onto the standing height when it is within <see cref="SnapRange"/> of it.
        /// </summary>
        public static float SnapDisabledOffsetY(float offsetY, float clearance)
        {
            // Offsets are relative to the inside point, hence 0. Example: with a clearance of 0.3,
            // standing is 0.161, so 0.5 snaps and 0.7 does not.
            float standing = MinDroneY(0f, clearance);
            return Math.Abs(offsetY - standing) <= SnapRange ? standing : offsetY;
        }

        /// <summary>True while the car moves and for <see cref="ClientSettleTime"/> after it stops.</summary>
        public static bool ShouldClampOnClient(bool finishedMoving, float secondsSinceCarMoved)
        {
            return !finishedMoving || secondsSinceCarMoved < ClientSettleTime;
        }
    }
}
