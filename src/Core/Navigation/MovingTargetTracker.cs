using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation
{
    /// <summary>What the drone makes of a destination it is watching move, kept apart from the game so it
    /// can be decided from plain numbers.</summary>
    public sealed class MovingTargetTracker
    {
        /// <summary>At most this often a moving target is looked for again.</summary>
        public const float CheckInterval = 0.5f;

        /// <summary>A player that has not moved further than this since the route was planned does not get a
        /// new one.</summary>
        public const float ReplanDistance = 1.5f;

        /// <summary>How close the drone has to be before it is with the player it follows.</summary>
        public const float ArriveDistance = 2.5f;

        /// <summary>A player this far above or below the drone is on another floor.</summary>
        public const float ArriveHeight = 2f;

        /// <summary>
        /// Zero until Start runs, so an Update before Start checks right away.
        /// </summary>
        private float nextCheckTime;

        /// <summary>Where the current route was planned for.</summary>
        public Vec3 PlannedPosition { get; private set; }

        /// <summary>Where the player was seen last, kept for the moment he cannot be.</summary>
        public Vec3 LastSeenPosition { get; private set; }

        /// <summary>The first thing known about the target, so the clock starts from now and the place is
        /// remembered even if it is never seen again.</summary>
        public void Start(Vec3 targetPosition, float time)
        {
            PlannedPosition = targetPosition;
            LastSeenPosition = targetPosition;
            nextCheckTime = time + CheckInterval;
        }

        /// <summary>Records that a route to the target's current position is running, without resetting the
        /// clock for refreshing it.</summary>
        public void Commit(Vec3 targetPosition)
        {
            PlannedPosition = targetPosition;
        }

        /// <summary>What to do about the target this frame, given whether it could be seen and where.</summary>
        public TargetCheck Update(float time, bool found, Vec3 targetPosition, Vec3 dronePosition)
        {
            // A lost target leaves LastSeenPosition at its last found place.
            if (!found)
            {
                return TargetCheck.Gone;
            }

            // Kept before anything else, so the drone has somewhere to head if the player is lost later.
            LastSeenPosition = targetPosition;

            // Arrival is checked every frame. Only re-planning waits for CheckInterval.
            if (IsNear(dronePosition, targetPosition))
            {
                return TargetCheck.Arrived;
            }

            if (time < nextCheckTime)
            {
                return TargetCheck.Unchanged;
            }
            // The interval restarts only when a check actually runs. Commit leaves it alone.
            nextCheckTime = time + CheckInterval;

            // Compared squared: moving more than 1.5 m means more than 2.25 here.
            if (Vec3.DistanceSquared(targetPosition, PlannedPosition)
                > ReplanDistance * ReplanDistance)
            {
                return TargetCheck.Moved;
            }
            return TargetCheck.Unchanged;
        }

        /// <summary>Whether the drone is at something moving: within <see cref="ArriveDistance"/> across and
        /// <see cref="ArriveHeight"/> up or down.</summary>
        public static bool IsNear(Vec3 dronePosition, Vec3 targetPosition)
        {
            float height = targetPosition.Y - dronePosition.Y;
            // Height is checked first, as a band of ±2 m. A player 2 m across on the same floor
            // counts as arrived, while one 3 m below does not. Exactly on either limit counts as
            // near.
            if (height > ArriveHeight || height < -ArriveHeight)
            {
                return false;
            }

            float dx = targetPosition.X - dronePosition.X;
            float dz = targetPosition.Z - dronePosition.Z;
            return dx * dx + dz * dz <= ArriveDistance * ArriveDistance;
        }

        /// <summary>How a player that cannot be found any more is reported.</summary>
        public static string FormatGone(string playerName)
        {
            return playerName + " is gone.";
        }
    }
}
