using System.Collections.Generic;

namespace LCDrone.Core.Commands;

/// <summary>
/// The commands every drone is born with, read once off a fresh drone.
/// </summary>
public static class DroneCommandCatalog
{
    /// <summary>
    /// Filled on first read from a throwaway drone with id 0, then kept. The list is a copy, so
    /// that drone's registry isn't shared.
    /// </summary>
    private static IReadOnlyList<DroneCommand>? builtIn;

    /// <summary>Every built-in command, in the order a new drone registers them.</summary>
    public static IReadOnlyList<DroneCommand> BuiltIn => builtIn ??=
        [.. new DroneCore(0, null, null).Commands.Commands];
}
