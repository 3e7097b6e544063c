namespace LCDrone.Core;

/// <summary>
/// Backed by a byte, so it can hold at most 256 kinds.
/// </summary>
public enum DroneLogKind : byte
{
    Accepted,
    Interrupted,
    Done,
    Failed,
    Stopped,
    Rejected,
    Info,
    Error,
    Command,
    Warning,
}

public interface IDroneControl
{
    /// <summary>Runs another behavior the drone started for itself (it answered a question, or got a new idea).</summary>
    void StartSelfInitiated(Behaviors.DroneBehavior behavior, string reason);

    /// <summary>Short note for the player chat, shown like any other line from the drone. No colours, no markup.</summary>
    void Report(string text);
}
