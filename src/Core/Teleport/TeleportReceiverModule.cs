/*
 * Declares a drone module whose only content is its fixed id, receiver, which Id returns.
 */
using LCDrone.Core.Modules;

namespace LCDrone.Core.Teleport
{
    /// <summary>Drone module that makes a drone a teleport receiver.</summary>
    public sealed class TeleportReceiverModule : DroneModule
    {
        /// <summary>The module's id.</summary>
        public const string ModuleId = "receiver";

        public override string Id => ModuleId;

        public TeleportReceiverModule()
        {
        }
    }
}
