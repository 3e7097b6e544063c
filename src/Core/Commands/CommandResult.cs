using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Commands;

/// <summary>What a drone command asked the drone to do.</summary>
public sealed class CommandResult
{
    /// <summary>What kind of change this is asking for.</summary>
    public CommandResultKind Kind { get; }

    /// <summary>The behavior the drone should start, when <see cref="CommandResultKind.StartBehavior"/>.</summary>
    public DroneBehavior? Behavior { get; }

    /// <summary>What to report, when <see cref="Kind"/> is <see cref="CommandResultKind.Instant"/> or <see cref="CommandResultKind.Error"/>.</summary>
    public string? Message { get; }

    /// <summary>
    /// Private, so only the factories build one. Behavior is set only for StartBehavior, and
    /// Message only for Instant and Error.
    /// </summary>
    private CommandResult(CommandResultKind kind, DroneBehavior? behavior, string? message)
    {
        Kind = kind;
        Behavior = behavior;
        Message = message;
    }

    /// <summary>Replaces whatever's running with <paramref name="behavior"/>.</summary>
    public static CommandResult StartBehavior(DroneBehavior behavior)
    {
        // Checked here so a StartBehavior result always carries a behavior to run.
        if (behavior is null) throw new System.ArgumentNullException(nameof(behavior));
        return new CommandResult(CommandResultKind.StartBehavior, behavior, null);
    }

    /// <summary>Cancels whatever's running, leaving the drone hovering.</summary>
    public static CommandResult StopBehavior() => new(CommandResultKind.StopBehavior, null, null);

    /// <summary>Reports an answer without changing what's running.</summary>
    public static CommandResult Instant(string message) => new(CommandResultKind.Instant, null, message);

    /// <summary>Reports an error.</summary>
    public static CommandResult Error(string message) => new(CommandResultKind.Error, null, message);
}
