using System;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Scanning
{
    /// <summary>The scanner module: 'scan' runs on it, and it brings the
    /// hidden 'debug scan' command.</summary>
    public sealed class ScannerModule : DroneModule
    {
        public const string ModuleId = "scanner";
        public override string Id => ModuleId;

        /// <summary>When this module last scanned — its own, so a drone with
        /// two scanners has two charges.</summary>
        internal double? LastScan { get; set; }

        protected override void OnAttach(IDroneContext context)
        {
            // ExecuteScan needs a DroneCore, so any other context fails at attach rather than on
            // first use.
            if (!(context is DroneCore core))
                throw new InvalidOperationException("The scanner needs a drone core.");
            RegisterCommand(new DroneCommand(
                ScanCommands.DebugScan,
                "Scan and always spawn bonus scrap in the room.",
                (_, args) => ScanCommands.ExecuteScan(core, args, forceBonus: true, scanner: null),
                debugOnly: true));
        }
    }
}
