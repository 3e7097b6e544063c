using LCDrone.Core.Commands;
using System.Collections.Generic;

namespace LCDrone.Core;

/// <summary>
///     What one <see cref="DroneCore.SubmitCommand" /> did: whether the command was accepted (a rejection is not a
///     fault, running a bad line should not break a script) and every line it logged.
/// </summary>
public sealed class CommandOutcome
{
    public bool Accepted { get; }

    public DroneCommand Command { get; }

    public IReadOnlyList<DroneLogLine> Lines { get; }

    /// <summary>
    /// Lines holds only what was emitted during that one call, in order. A nested SubmitCommand
    /// keeps its lines in its own outcome.
    /// </summary>
    public CommandOutcome(bool accepted, DroneCommand command, IReadOnlyList<DroneLogLine> lines)
    {
        Accepted = accepted;
        Command = command;
        Lines = lines;
    }
}
