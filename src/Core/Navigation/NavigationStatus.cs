using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation
{
    /// <summary>Where the navigator is up to, as <see cref="MoveToBehavior"/> reads it through
    /// <see cref="IDroneNavigator.Status"/>.</summary>
    public readonly struct NavigationStatus
    {
        /// <summary>
        /// MoveToBehavior succeeds on Arrived, fails on Failed, and fails as stopped on Idle. Any
        /// other phase keeps the watchdog going, and NoPath counts toward giving up only before the
        /// drone first moves.
        /// </summary>
        public NavigationPhase Phase { get; }

        /// <summary>How many times the destination could not be reached since this route started; how many
        /// count as giving up is <see cref="MoveSettings"/>'s business.</summary>
        public int NoPathResults { get; }

        /// <summary>Metres from the drone to the destination along the current route.</summary>
        public float RemainingDistance { get; }

        /// <summary>True when <see cref="RemainingDistance"/> is the straight-line distance to the target
        /// instead of the distance along the route, so the watchdog does not compare the two.</summary>
        public bool IsDistanceEstimate { get; }

        /// <summary>The drone's speed squared, tested against the watchdog's threshold.</summary>
        public float SpeedSqr { get; }

        /// <summary>Identity of the current route leg.</summary>
        public int LegId { get; }

        /// <summary>True while the drone is travelling through a connection such as a doorway.</summary>
        public bool IsTraversing { get; }

        /// <summary>True while the drone is holding at a closed door, which the watchdog does not count as
        /// stuck.</summary>
        public bool IsHoldingAtDoor { get; }

        /// <summary>Identity of the connection being made right now; a new connection is a new value even if
        /// it is the same doorway as the last one.</summary>
        public int TransitId { get; }

        /// <summary>Identity of the entrance the connection goes through, counted by the watchdog to spot a
        /// route that keeps going through the same door.</summary>
        public string TransitKey { get; }

        /// <summary>Identity of the current target: changes when the target moves, so the stuck clock does
        /// not measure across targets.</summary>
        public int TargetRevision { get; }

        /// <summary>A count that changes when entrance crossings should be counted afresh.</summary>
        public int TargetCrossings { get; }

        /// <summary>The drone's position right now, published with the rest so progress can be judged by how
        /// far the drone has moved.</summary>
        public Vec3 DronePosition { get; }

        /// <summary>Why navigation failed; null while it has not.</summary>
        public string FailReason { get; }

        /// <summary>What a missing path should be read as, for the words the player is given; null when there
        /// is nothing to add.</summary>
        public string NoPathHint { get; }

        /// <summary>
        /// A status built from a phase alone reads as zero measured distance, standing still, and
        /// neither traversing nor holding at a door.
        /// </summary>
        public NavigationStatus(
            NavigationPhase phase,
            int noPathResults = 0,
            float remainingDistance = 0f,
            float speedSqr = 0f,
            int legId = 0,
            bool isTraversing = false,
            string failReason = null,
            int transitId = 0,
            string transitKey = null,
            int targetRevision = 0,
            bool isDistanceEstimate = false,
            int targetCrossings = 0,
            Vec3 dronePosition = default(Vec3),
            bool isHoldingAtDoor = false,
            string noPathHint = null)
        {
            Phase = phase;
            NoPathResults = noPathResults;
            RemainingDistance = remainingDistance;
            SpeedSqr = speedSqr;
            LegId = legId;
            IsTraversing = isTraversing;
            FailReason = failReason;
            TransitId = transitId;
            TransitKey = transitKey;
            TargetRevision = targetRevision;
            IsDistanceEstimate = isDistanceEstimate;
            TargetCrossings = targetCrossings;
            DronePosition = dronePosition;
            IsHoldingAtDoor = isHoldingAtDoor;
            NoPathHint = noPathHint;
        }

        public override string ToString()
        {
            return Phase + " (no path x" + NoPathResults + ", remaining " + RemainingDistance.ToString("0.0")
                + " m" + (IsDistanceEstimate ? " (straight)" : "") + ", speed^2 " + SpeedSqr.ToString("0.000")
                + ", leg " + LegId + ", transit " + TransitId + ", target " + TargetRevision
                + "/" + TargetCrossings
                + (IsTraversing ? ", traversing" : "")
                + (IsHoldingAtDoor ? ", at a door" : "")
                + (FailReason != null ? ", " + FailReason : "") + ")";
        }
    }
}
