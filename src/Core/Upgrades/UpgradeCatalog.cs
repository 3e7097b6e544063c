/*
 * Defines the four built-in upgrades as shared instances, plus the terminal commands that sell
 * them. Each definition's Index gives both its place in All and its 4-bit slot in the packed form,
 * and All lists them in index order. FindById matches ids exactly, ignoring case; FindByName goes
 * through NameMatch. UpgradeCommands registers a read-only "upgrades" listing and an "upgrade" buy
 * command, both reading core.Upgrades and returning an error when it is null. A multi-level buy is
 * handed to core.UpgradePrompt and completed by a later answer, while a single level goes through
 * UpgradePurchase.Check and the shop's TryBuy at once.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// One upgradeable stat. Catalog definitions are singletons so identity and the
/// 4-bit pack index always agree.
/// </summary>
public sealed class UpgradeDefinition
{
    /// <summary>
    /// Internal, so only this assembly can create definitions.
    /// </summary>
    internal UpgradeDefinition(string id, int index, int maxLevel, string help)
    {
        Id = id;
        Index = index;
        MaxLevel = maxLevel;
        Help = help;
    }

    /// <summary>The canonical lower-case name the commands and saves use.</summary>
    public string Id { get; }

    /// <summary>The definition's slot in <see cref="UpgradeCatalog.All"/> and the packed sync form.</summary>
    public int Index { get; }

    /// <summary>The top level. Level 0 is a stock drone.</summary>
    public int MaxLevel { get; }

    /// <summary>One line for the console help.</summary>
    public string Help { get; }

    /// <summary>
    /// Returning Id lets string interpolation print the upgrade's name, as the help lines do.
    /// </summary>
    public override string ToString() => Id;
}

public static class UpgradeCatalog
{
    /// <summary>The highest level 4 bits can hold.</summary>
    public const int MaxPackedLevel = 15;

    /// <summary>How many upgrades fit in the packed 32-bit form at 4 bits each.</summary>
    public const int MaxPackedUpgrades = 8;

    public const int DefaultMaxLevel = 5;

    public static readonly UpgradeDefinition Health = new UpgradeDefinition(
        "health", 0, DefaultMaxLevel, "+10% max health per level");
    public static readonly UpgradeDefinition Speed = new UpgradeDefinition(
        "speed", 1, DefaultMaxLevel, "+15% speed per level");
    public static readonly UpgradeDefinition Weight = new UpgradeDefinition(
        "weight", 2, DefaultMaxLevel, "+10% carry weight per level");
    public static readonly UpgradeDefinition Reset = new UpgradeDefinition(
        "reset", 3, DefaultMaxLevel, "more health after a reset, then extra charges");

    /// <summary>
    /// The array order must match each Index, because FindByName maps a list position straight back
    /// to All[index].
    /// </summary>
    public static IReadOnlyList<UpgradeDefinition> All { get; } = new[] { Health, Speed, Weight, Reset };

    /// <summary>By id, case-insensitively.</summary>
    public static UpgradeDefinition FindById(string id)
    {
        foreach (var definition in All)
        {
            // A null or unknown id matches nothing, and the method returns null.
            if (string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>By name, tolerating abbreviation and a typo the same way command names get tolerated.</summary>
    public static UpgradeDefinition FindByName(string typed)
    {
        // Ids are collected in All order, so the index NameMatch returns maps back to All; a
        // negative index is treated as no match.
        var ids = new List<string>(All.Count);
        foreach (var definition in All)
        {
            ids.Add(definition.Id);
        }

        var index = NameMatch.Find(ids, typed);
        return index < 0 ? null : All[index];
    }
}

public static class UpgradeCommands
{
    public const string Upgrades = "upgrades";
    public const string Upgrade = "upgrade";
    public const string HelpLine = "upgrades / upgrade <name> - Buy stat upgrades.";
    public const string ReleaseHelpLine = "release - Unlock; help upgrade - Upgrade shop.";

    internal static void Register(DroneCore core)
    {
        var registry = core.Commands;

        // Any argument at all is answered by the no-arguments result instead of the listing.
        registry.Register(new DroneCommand(Upgrades,
            "List this drone's upgrades and their prices.",
            (context, args) => args.Length == 0
                ? ExecuteList(core)
                : BuiltInCommands.NoArguments(Upgrades),
            allowsExtraArguments: false, executionMode: DroneCommandKind.Instant, readOnly: true,
            helpLines: HelpLine));

        // Argument checking happens in ExecuteBuy rather than at registration.
        registry.Register(new DroneCommand(Upgrade,
            "Buy the next level of an upgrade for this drone.",
            (context, args) => ExecuteBuy(core, args),
            allowsExtraArguments: false,
            argumentDescription: "<name> [levels]",
            helpLines: HelpLine));
    }

    private static CommandResult NoShop()
    {
        return CommandResult.Error("This drone can't be upgraded.");
    }

    private static CommandResult ExecuteList(DroneCore core)
    {
        var shop = core.Upgrades;
        // A null shop is checked before the enabled flag, so a drone without a shop always gets
        // the "can't be upgraded" error.
        if (shop == null)
        {
            return NoShop();
        }

        if (!shop.Enabled)
        {
            return CommandResult.Error(UpgradeText.SwitchedOff);
        }

        var lines = UpgradeText.FormatList(shop);

        // Every line but the last is reported, so a frontend that shows only
        // the result still shows the whole menu.
        for (var i = 0; i < lines.Count - 1; i++)
        {
            core.Report(lines[i]);
        }

        // FormatList always returns at least a header and the footer, so the last index exists;
        // the footer becomes the command result.
        return CommandResult.Instant(lines[lines.Count - 1]);
    }

    private static CommandResult ExecuteBuy(DroneCore core, string[] args)
    {
        // This runs before the prompt is cleared, so a busy terminal leaves any pending
        // multi-level purchase in place.
        if (BuiltInCommands.StationPurchaseMustWait(core, core.CurrentSender))
        {
            return CommandResult.Error("Someone is using the ship terminal. Buy when they're done.");
        }

        var shop = core.Upgrades;
        if (shop == null)
        {
            return NoShop();
        }

        // A new buy always supersedes a pending one.
        core.UpgradePrompt.Clear();

        if (args.Length < 1 || args.Length > 2)
        {
            return CommandResult.Error("Usage: upgrade <health/speed/weight/reset> [levels]");
        }

        var upgrade = UpgradeCatalog.FindByName(args[0]);
        if (upgrade == null)
        {
            return CommandResult.Error(UpgradeText.UnknownUpgrade(args[0]));
        }

        // More than one level asks for a confirmation first; a count of one
        // buys at once.
        if (args.Length == 2)
        {
            // NumberStyles.None rejects signs and whitespace, so "-1" and "+2" fail here, and
            // count < 1 rejects "0".
            if (!int.TryParse(args[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var count) || count < 1)
            {
                return CommandResult.Error("Usage: upgrade <health/speed/weight/reset> [levels]");
            }

            if (count > 1)
            {
                // Ask validates and stores the purchase; its refusal is returned as is. Otherwise
                // the question is reported and the result tells the player how to answer.
                var asked = core.UpgradePrompt.Ask(shop, upgrade, count, core.CurrentSender);
                if (asked.Kind == CommandResultKind.Error)
                {
                    return asked;
                }

                core.Report(asked.Message);
                return CommandResult.Instant(
                    $"Confirm with d{core.DroneId} y/n.");
            }
        }

        // Reached with no count or with a count of 1; both buy exactly the next level.
        var refusal = UpgradePurchase.Check(shop, upgrade, out var level, out var cost);
        // Cost is null only when Check refused before pricing, but it is tested as well so the buy
        // never runs without a price.
        if (refusal != UpgradeRefusal.None || cost == null)
        {
            return CommandResult.Error(UpgradeText.Refused(refusal, upgrade, cost, shop.Credits));
        }

        // TryBuy can still refuse after a passing check, which gives a separate error.
        if (!shop.TryBuy(upgrade, level, cost))
        {
            return CommandResult.Error(UpgradeText.CouldNotBuy(upgrade));
        }

        return CommandResult.Instant(UpgradeText.Bought(upgrade, level, shop.BaseMaxHealth, cost.Credits));
    }
}
