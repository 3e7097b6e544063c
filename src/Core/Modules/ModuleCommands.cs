/*
 * Registers the module-bay console commands on a drone core and sends each one to its handler.
 * Every handler runs inside WhenEnabled, so a bay the host has switched off answers with one fixed
 * message before any argument is read. Buy, install and uninstall share TryGetTarget, which strips
 * "d<n>" words, checks the named drone where needed and resolves exactly one module name from the
 * catalog. They then pass the bay and definition to ModuleActions and turn its refusal code into
 * text through ModuleText. Output of several lines goes out through core.Report, and only the last
 * line is returned as the command result.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Modules
{
    public static class ModuleCommands
    {
        public const string Modules = "modules";

        public const string Module = "module";

        public const string BuyVerb = "buy";

        public const string InstallVerb = "install";

        public const string UninstallVerb = "uninstall";

        public const string RemoveVerb = "remove";

        public const string Buy = "module buy";

        public const string Install = "module install";

        public const string Uninstall = "module uninstall";

        public const string Remove = "module remove";

        public const string HelpLine =
            "modules / module <verb> <name> - Fit modules.";

        public const string ReleaseHelpLine =
            "release - Unlock; help upgrade/module - Shops.";

        public const string ReleaseOnlyModulesHelpLine =
            "release - Unlock; help module - Module bay.";

        /// <summary>
        /// Needs core.Commands to be set. Each lambda captures this core, so the handlers read
        /// core.ModuleBay when they run, not when they are registered.
        /// </summary>
        internal static void Register(DroneCore core)
        {
            DroneCommandRegistry registry = core.Commands;
            registry.Register(new DroneCommand(
                Modules,
                "List the modules, their prices and the ship's stock.",
                (context, args) =>
                    WhenEnabled(core, delegate
                    {
                        // The list takes no arguments. Anything extra gives the shared
                        // no-arguments error instead of a listing.
                        return args.Length == 0
                            ? ExecuteList(core)
                            : BuiltInCommands.NoArguments(Modules);
                    }),
                null,
                false,
                new[] { "module list", "module modules", "modules list" },
                DroneCommandKind.Instant,
                true,
                HelpLine));

            registry.Register(new DroneCommand(
                "module help",
                "Explain the module bay.",
                (context, args) =>
                    WhenEnabled(
                        core,
                        () => args.Length == 0
                            ? ExecuteHelp(core)
                            : BuiltInCommands.NoArguments("module help")),
                null,
                false,
                new[] { "modules help" },
                DroneCommandKind.Instant,
                true,
                HelpLine));

            // Buying fills the ship's stock, not a drone, so TryGetTarget is later called with
            // anyDrone true and ignores which drone was named.
            registry.Register(new DroneCommand(
                Buy,
                "Buy a module into the ship's stock.",
                (context, args) => WhenEnabled(core, delegate { return ExecuteBuy(core, args); }),
                "<name>",
                false,
                new[] { "modules buy" },
                kind: DroneCommandKind.Instant,
                readOnly: true,
                helpLine: HelpLine));

            registry.Register(new DroneCommand(
                Install,
                "Install a module from the stock on this drone.",
                (context, args) => WhenEnabled(core, delegate { return ExecuteInstall(core, args); }),
                "<name>",
                false,
                new[] { "modules install" },
                kind: DroneCommandKind.Instant,
                readOnly: false,
                helpLine: HelpLine));

            // Remove is registered only as an alias here, so "module remove" and "module
            // uninstall" run the same handler.
            registry.Register(new DroneCommand(
                Uninstall,
                "Move a module from this drone back to the stock.",
                (context, args) => WhenEnabled(core, delegate { return ExecuteUninstall(core, args); }),
                "<name>",
                false,
                new[] { Remove, "modules uninstall", "modules remove" },
                kind: DroneCommandKind.Instant,
                readOnly: false,
                helpLine: HelpLine));

            // The bare "module" entry does no work of its own: while the bay is enabled, it always
            // answers with the usage text.
            registry.Register(new DroneCommand(
                Module,
                "Buy, install or remove a module.",
                (context, args) =>
                    WhenEnabled(core, () => CommandResult.Error("Usage: module <buy|install|remove> <name>")),
                "<buy|install|remove> <name>",
                false,
                null,
                DroneCommandKind.Instant,
                true,
                HelpLine));
        }

        /// <summary>
        /// A null bay passes straight through so the handler can give the more specific NoBay
        /// message. Only a bay that exists and is disabled is stopped here.
        /// </summary>
        private static CommandResult WhenEnabled(DroneCore core, Func<CommandResult> execute)
        {
            IDroneModuleBay bay = core.ModuleBay;
            return bay == null || bay.Enabled
                ? execute()
                : CommandResult.Error(ModuleText.SwitchedOff);
        }

        private static CommandResult ExecuteList(DroneCore core)
        {
            IDroneModuleBay bay = core.ModuleBay;
            if (bay == null)
            {
                return CommandResult.Error(ModuleText.NoBay);
            }
            if (!bay.Enabled)
            {
                return CommandResult.Error(ModuleText.SwitchedOff);
            }
            // An empty catalog gives one line instead of a header with no entries under it.
            if (ModuleCatalog.All.Count == 0)
            {
                return CommandResult.Instant(ModuleText.NoneAvailable);
            }

            // FormatList always returns at least the header, the ammo line and the footer, so the
            // last-index access below is in range. The earlier lines are reported one by one, and
            // the final line becomes the result.
            List<string> lines = ModuleText.FormatList(bay);
            for (int i = 0; i < lines.Count - 1; i++)
            {
                core.Report(lines[i]);
            }
            return CommandResult.Instant(lines[lines.Count - 1]);
        }

        private static CommandResult ExecuteHelp(DroneCore core)
        {
            string[] lines = ModuleText.FormatHelp();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                core.Report(lines[i]);
            }
            return CommandResult.Instant(lines[lines.Length - 1]);
        }

        private static CommandResult ExecuteBuy(DroneCore core, string[] args)
        {
            // When StationPurchaseMustWait is true for the current sender, nothing is bought, ammo
            // included.
            if (BuiltInCommands.StationPurchaseMustWait(core, core.CurrentSender))
            {
                return CommandResult.Error("Someone is using the ship terminal. Buy when they're done.");
            }
            // Ammo is handled before the catalog lookup and has its own price and refusal
            // messages.
            if (IsAmmo(args))
            {
                return ExecuteBuyAmmo(core);
            }

            IDroneModuleBay bay;
            ModuleDefinition definition;
            CommandResult error;
            if (!TryGetTarget(core, args, true, out bay, out definition, out error))
            {
                return error;
            }

            int price;
            ModuleRefusal refusal = ModuleActions.Buy(bay, definition, out price);
            if (refusal != ModuleRefusal.None)
            {
                return CommandResult.Error(ModuleText.Refused(refusal, definition, core.DroneId, price, bay.Credits));
            }
            // The turret gets its own message, which also reports the ammo stock. Every other
            // module gets the plain stock count.
            return CommandResult.Instant(definition == ModuleCatalog.Turret
                ? ModuleText.BoughtTurret(price, bay.Stock.CountOf(definition), bay.AmmoStock.Count)
                : ModuleText.Bought(definition, price, bay.Stock.CountOf(definition)));
        }

        // True when the only word besides "d<n>" is "ammo".
        private static bool IsAmmo(string[] args)
        {
            // Drone words are skipped, and a second non-drone word returns false at once. So "ammo
            // box" is not an ammo purchase, while "d2 ammo" or "AMMO" is. With no words at all,
            // word stays null, which never equals "ammo".
            string word = null;
            foreach (string arg in args)
            {
                if (ReservedWords.IsShortDronePrefix(arg))
                {
                    continue;
                }
                if (word != null)
                {
                    return false;
                }
                word = arg;
            }
            return string.Equals(word, "ammo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the bay itself because this path does not go through TryGetTarget.
        /// </summary>
        private static CommandResult ExecuteBuyAmmo(DroneCore core)
        {
            IDroneModuleBay bay = core.ModuleBay;
            if (bay == null)
            {
                return CommandResult.Error(ModuleText.NoBay);
            }
            int price;
            ModuleRefusal refusal = ModuleActions.BuyAmmo(bay, out price);
            return refusal == ModuleRefusal.None
                ? CommandResult.Instant(ModuleText.BoughtAmmo(price, bay.AmmoStock.Count))
                : CommandResult.Error(ModuleText.AmmoRefused(refusal, price, bay.Credits));
        }

        private static CommandResult ExecuteInstall(DroneCore core, string[] args)
        {
            IDroneModuleBay bay;
            ModuleDefinition definition;
            CommandResult error;
            if (!TryGetTarget(core, args, false, out bay, out definition, out error))
            {
                return error;
            }

            int slot;
            // Install reports the slot it used through the out parameter, and that slot picks the
            // wording below.
            ModuleRefusal refusal = ModuleActions.Install(core, bay, definition, out slot);
            if (refusal != ModuleRefusal.None)
            {
                return CommandResult.Error(ModuleText.Refused(refusal, definition, core.DroneId));
            }
            // The turret message also needs core.Turret to read the loaded ammo. If core.Turret is
            // null, the plain install text is used instead.
            return CommandResult.Instant(definition == ModuleCatalog.Turret && core.Turret != null
                ? ModuleText.InstalledTurret(core.DroneId, slot, core.Turret.Ammo)
                : ModuleText.Installed(definition, core.DroneId, slot));
        }

        private static CommandResult ExecuteUninstall(DroneCore core, string[] args)
        {
            IDroneModuleBay bay;
            ModuleDefinition definition;
            CommandResult error;
            if (!TryGetTarget(core, args, false, out bay, out definition, out error))
            {
                return error;
            }

            ModuleRefusal refusal = ModuleActions.Uninstall(core, bay, definition);
            return refusal == ModuleRefusal.None
                ? CommandResult.Instant(ModuleText.Removed(definition, core.DroneId, bay.Stock.CountOf(definition)))
                : CommandResult.Error(ModuleText.Refused(refusal, definition, core.DroneId));
        }

        /// <summary>
        /// On false, error holds the message to return and definition is null. On true, bay and
        /// definition are both non-null.
        /// </summary>
        private static bool TryGetTarget(
            DroneCore core,
            string[] args,
            bool anyDrone,
            out IDroneModuleBay bay,
            out ModuleDefinition definition,
            out CommandResult error)
        {
            bay = core.ModuleBay;
            definition = null;
            error = null;
            if (bay == null)
            {
                error = CommandResult.Error(ModuleText.NoBay);
                return false;
            }

            var rest = new List<string>(args.Length);
            foreach (string arg in args)
            {
                if (!ReservedWords.IsShortDronePrefix(arg))
                {
                    rest.Add(arg);
                    continue;
                }
                // Outside buy, a drone word must name this drone. The text after its first
                // character, with leading zeros trimmed, must equal the drone id: "d03" passes on
                // drone 3, and "d4" fails there with the OtherDrone message.
                if (!anyDrone && arg.Substring(1).TrimStart('0') != core.DroneId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    error = CommandResult.Error(ModuleText.OtherDrone(core.DroneId, arg));
                    return false;
                }
            }
            // Drone words are dropped before counting, so "module install d2 turret" is left with
            // one word.
            args = rest.ToArray();

            // Exactly one name must remain. None, or several, give the usage text instead of a
            // guess.
            if (args.Length != 1)
            {
                error = CommandResult.Error("Usage: module <buy|install|remove> <name>");
                return false;
            }
            definition = ModuleCatalog.FindByName(args[0]);
            if (definition == null)
            {
                error = CommandResult.Error(ModuleText.UnknownModule(args[0]));
                return false;
            }
            return true;
        }
    }
}
