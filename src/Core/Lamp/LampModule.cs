/*
 * Handles the lamp command. ExecuteWithModule refuses when a module bay exists and is switched
 * off, or when the module registry has no entry under the lamp id. Otherwise it hands the
 * arguments to Execute, which parses them into a target state and calls the lamp only when that
 * state differs. LampModule's id matches the command name, so the lookup finds the registered
 * module.
 */
using System;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Lamp
{
    /// <summary>
    /// The lamp command: <c>lamp</c> toggles the drone's lamp, <c>lamp on</c>/<c>lamp off</c>
    /// set it. Needs the lamp module.
    /// </summary>
    public static class LampCommands
    {
        public const string Lamp = "lamp";
        public const string On = "on";
        public const string Off = "off";
        public const string Usage = "[on|off]";
        public const string HelpLine = "open/close <code> - Door; lamp on/off - Light.";
        public const string NoLamp = "This drone has no lamp.";

        public static string NoLampModule(int droneId) =>
            $"Drone {droneId} has no lamp. Buy one: module buy {Lamp}";

        internal static void Register(DroneCore core)
        {
            core.Commands.Register(new DroneCommand(
                Lamp,
                "Switch the lamp on or off.",
                (context, args) => ExecuteWithModule(core, args),
                Usage,
                kind: DroneCommandKind.Instant,
                helpLine: HelpLine));
        }

        private static CommandResult ExecuteWithModule(DroneCore core, string[] args)
        {
            IDroneModuleBay bay = core.ModuleBay;
            // A null bay skips this host check; only a bay that exists and is disabled refuses.
            if (bay != null && !bay.Enabled)
                return CommandResult.Error("Modules are switched off by the host.");
            if (core.Modules.Get(Lamp) == null)
                return CommandResult.Error(NoLampModule(core.DroneId));

            return Execute(core.Lamp, args);
        }

        public static CommandResult Execute(IDroneLamp lamp, string[] args)
        {
            // Two or more arguments, such as "lamp on now", are a usage error before any lamp
            // check.
            if (args.Length > 1)
                return CommandResult.Error("Usage: lamp [on|off]");

            bool on;
            if (args.Length == 0)
            {
                // A bare toggle must read the current state, so a missing lamp is refused here
                // before IsOn is touched.
                if (lamp == null)
                    return CommandResult.Error(NoLamp);
                on = !lamp.IsOn;
            }
            else if (string.Equals(args[0], On, StringComparison.OrdinalIgnoreCase))
            {
                on = true;
            }
            else if (string.Equals(args[0], Off, StringComparison.OrdinalIgnoreCase))
            {
                on = false;
            }
            else
            {
                return CommandResult.Error("Usage: lamp [on|off]");
            }

            // The explicit on/off paths reach this point unchecked, so a bad argument reports
            // usage even on a drone with no lamp.
            if (lamp == null)
                return CommandResult.Error(NoLamp);
            // Asking for the state the lamp is already in reports that and never calls Set.
            if (lamp.IsOn == on)
                return CommandResult.Instant(on ? "The lamp is already on." : "The lamp is already off.");

            lamp.Set(on);
            return CommandResult.Instant(on ? "Lamp on." : "Lamp off.");
        }
    }

    /// <summary>
    /// The lamp module: a drone carrying it can use the "lamp" command.
    /// </summary>
    public sealed class LampModule : DroneModule
    {
        /// <summary>
        /// The registry key, equal to the command name, so the command's module lookup with
        /// <c>LampCommands.Lamp</c> and the registered module agree.
        /// </summary>
        public const string ModuleId = "lamp";

        public override string Id => ModuleId;
    }
}
