/*
 * Registers two instant commands on the core's command registry. Listing sends every formatted
 * shop line but the last through core.Report and returns the last as the command's own result.
 * Buying checks the ship terminal, then the shop, then drops any waiting multi-level purchase
 * before it reads the arguments. A count above one opens a yes/no prompt through
 * core.UpgradePrompt. No count, or a count of one, buys the next level at once through
 * UpgradePurchase.Check and shop.TryBuy.
 */
using System.Globalization;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// The drone commands for the upgrade shop: <c>upgrades</c> lists levels and prices,
    /// <c>upgrade &lt;name&gt; [levels]</c> buys.
    /// </summary>
    public static class UpgradeCommands
    {
        public const string Upgrades = "upgrades";
        public const string Upgrade = "upgrade";
        public const string HelpLine = "upgrades / upgrade <name> - Buy stat upgrades.";
        public const string ReleaseHelpLine = "release - Unlock; help upgrade - Upgrade shop.";

        internal static void Register(DroneCore core)
        {
            var registry = core.Commands;
            // The list command turns away any argument with the NoArguments reply; it does not
            // reach the shop.
            registry.Register(new DroneCommand(
                Upgrades,
                "List this drone's upgrades and their prices.",
                (IDroneContext context, string[] args) => args.Length != 0 ? BuiltInCommands.NoArguments(Upgrades) : ExecuteList(core),
                null,
                false,
                null,
                DroneCommandKind.Instant,
                true,
                HelpLine));

            registry.Register(new DroneCommand(
                Upgrade,
                "Buy the next level of an upgrade for this drone.",
                (IDroneContext context, string[] args) => ExecuteBuy(core, args),
                "<name> [levels]",
                false,
                null,
                DroneCommandKind.Instant,
                false,
                HelpLine));
        }

        private static CommandResult NoShop() => CommandResult.Error("This drone can't be upgraded.");

        private static CommandResult ExecuteList(DroneCore core)
        {
            var shop = core.Upgrades;
            if (shop == null)
            {
                return NoShop();
            }

            if (!shop.Enabled)
            {
                return CommandResult.Error(UpgradeText.SwitchedOff);
            }

            var lines = UpgradeText.FormatList(shop);
            // The loop stops one short so the final line, the footer, becomes the result.
            // FormatList always adds a header and a footer, so there are at least two lines and
            // the last index is valid.
            for (var i = 0; i < lines.Count - 1; i++)
            {
                core.Report(lines[i]);
            }

            return CommandResult.Instant(lines[lines.Count - 1]);
        }

        private static CommandResult ExecuteBuy(DroneCore core, string[] args)
        {
            // This check runs before the shop lookup and before the prompt is cleared, so a
            // purchase turned away here leaves a waiting purchase in place.
            if (BuiltInCommands.StationPurchaseMustWait(core, core.CurrentSender))
            {
                return CommandResult.Error("Someone is using the ship terminal. Buy when they're done.");
            }

            var shop = core.Upgrades;
            if (shop == null)
            {
                return NoShop();
            }

            // A new buy drops any purchase still waiting for an answer.
            core.UpgradePrompt.Clear();

            // The argument count is checked after the prompt is cleared, so even a malformed buy
            // drops the purchase that was waiting.
            if (args.Length < 1 || args.Length > 2)
            {
                return CommandResult.Error(UpgradeText.Usage);
            }

            var definition = UpgradeCatalog.FindByName(args[0]);
            if (definition == null)
            {
                return CommandResult.Error(UpgradeText.UnknownUpgrade(args[0]));
            }

            if (args.Length == 2)
            {
                // NumberStyles.None rejects signs, spaces and separators, so "+2", " 2" and "-1"
                // fail to parse. "0" parses but is turned away by the asked < 1 test.
                if (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var asked) || asked < 1)
                {
                    return CommandResult.Error(UpgradeText.Usage);
                }

                // A count of exactly one falls through to the single-level path, so "upgrade speed
                // 1" buys at once without asking.
                if (asked > 1)
                {
                    var ask = core.UpgradePrompt.Ask(shop, definition, asked, core.CurrentSender);
                    if (ask.Kind == CommandResultKind.Error)
                    {
                        return ask;
                    }

                    core.Report(ask.Message);
                    // The question goes out through Report, and the result says how to answer,
                    // such as "Confirm with d2 y/n." for drone 2.
                    return CommandResult.Instant("Confirm with d" + core.DroneId + " y/n.");
                }
            }

            // Check leaves cost null when it refuses before pricing (switched off or at max
            // level), so Refused is written to cope with a null cost.
            var refusal = UpgradePurchase.Check(shop, definition, out var level, out var cost);
            if (refusal != UpgradeRefusal.None || cost == null)
            {
                return CommandResult.Error(UpgradeText.Refused(refusal, definition, cost, shop.Credits));
            }

            if (!shop.TryBuy(definition, level, cost))
            {
                return CommandResult.Error(UpgradeText.CouldNotBuy(definition));
            }

            return CommandResult.Instant(UpgradeText.Bought(definition, level, shop.BaseMaxHealth, cost.Credits));
        }
    }
}
