/*
 * Declares the drone module whose identifier is the constant "receiver".
 */
using LCDrone.Core.Modules;

namespace LCDrone.Core.Teleport;

public sealed class TeleportReceiverModule : DroneModule
{
    public const string ModuleId = "receiver";

    public override string Id => ModuleId;
}
