namespace LCDrone.Core.Commands;

/// <summary>
/// StartBehavior is the default value of this enum.
/// </summary>
public enum CommandResultKind
{
    StartBehavior,
    StopBehavior,
    Instant,
    Error,
}

public enum DroneCommandKind
{
    Behavior,
    Instant,
}

/// <summary>
/// Whether a command the drone is reading may be carried out, and if not, what to tell
/// whoever asked.
/// </summary>
public interface ICommandBlocker
{
    string GetBlockReason(DroneCommand command, CommandSender? sender);
}

public enum LockEndReason
{
    Died,
    Left,
}
