/*
 * Tow module whose Id is the same "tow" string TowCommands checks for.
 */
using LCDrone.Core.Modules;

namespace LCDrone.Core.Tow;

public sealed class TowModule : DroneModule
{
    public const string ModuleId = "tow";

    public override string Id => ModuleId;
}
