namespace LCDrone.Core.Navigation
{
    /// <summary>
    /// Tunable thresholds for autonomous movement and route recovery.
    /// </summary>
    public sealed class MoveSettings
    {
        public static MoveSettings Default
        {
            // A new instance on every read, so changing one copy never alters later defaults.
            get { return new MoveSettings(); }
        }

        /// <summary>
        /// None of these setters checks the value it is given.
        /// </summary>
        public int UnreachableResults { get; set; } = 3;

        public float PlanningTimeout { get; set; } = 6f;

        public float StuckTime { get; set; } = 4f;

        /// <summary>Squared speed below which the drone counts as blocked, not just slow.</summary>
        public float StuckSpeedSqr { get; set; } = 0.002f;

        /// <summary>Multiple of a step's straight-line expected time before it counts as stuck.</summary>
        public float NoProgressFactor { get; set; } = 3f;

        /// <summary>Metres the drone must close on the current step to count as progress at all.</summary>
        public float ProgressDistance { get; set; } = 0.5f;

        /// <summary>Hard ceiling on how long one route may take before it is given up.</summary>
        public float MaxTraversalTime { get; set; } = 40f;

        /// <summary>Entrance crossings a single route may make.</summary>
        public int MaxEntranceCrossings { get; set; } = 3;

        /// <summary>Consecutive route failures before a drone gives up on its order.</summary>
        public int MaxRepaths { get; set; } = 2;
    }
}
