/*
 * Holds the limits that govern following a target, each with a default value and a public setter.
 */
namespace LCDrone.Core.Navigation;

/// <summary>
/// Tuning knobs for following a target with a Drone. Kept free of Unity types so
/// the constants can be reasoned about without launching the game.
/// </summary>
public sealed class MoveSettings
{
    /// <summary>
    /// Builds a new instance on every read, so changing one returned object does not affect later
    /// ones.
    /// </summary>
    public static MoveSettings Default => new MoveSettings();

    /// <summary>Consecutive results that can never reach the target before giving up.</summary>
    public int UnreachableResults { get; set; } = 3;

    /// <summary>Longest a plan may take before the drive gives up and calls the target unreachable.</summary>
    public float PlanningTimeout { get; set; } = 6f;

    /// <summary>
    /// Seconds over which the drone must make real progress before a stall counts.
    /// </summary>
    public float StuckTime { get; set; } = 4f;

    /// <summary>Squared speed below which the drone counts as standing still.</summary>
    public float StuckSpeedSqr { get; set; } = 0.002f;

    /// <summary>Required progress over the window is this multiple of speed times time.</summary>
    public float NoProgressFactor { get; set; } = 3f;

    public float ProgressDistance { get; set; } = 0.5f;

    /// <summary>
    /// Longest one traversal may take before it is treated as unreachable rather
    /// than followed forever.
    /// </summary>
    public float MaxTraversalTime { get; set; } = 40f;

    /// <summary>Entrance crossings allowed.</summary>
    public int MaxEntranceCrossings { get; set; } = 3;

    /// <summary>Re-plans after which the drive gives up.</summary>
    public int MaxRepaths { get; set; } = 2;
}
