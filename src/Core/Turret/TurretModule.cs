/*
 * Turret module whose Id is the same "turret" string TurretCommands looks up.
 */
using LCDrone.Core.Modules;

namespace LCDrone.Core.Turret;

public sealed class TurretModule : DroneModule
{
    public const string ModuleId = "turret";

    public override string Id => ModuleId;
}
