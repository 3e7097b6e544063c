/*
 * Builds all the upgrade shop's player-facing strings. FormatList produces a header with the
 * credits, one line per catalog upgrade, and the footer. Effect is the single formatter for what a
 * level gives. The list, the success line and the confirmation question all use it, and
 * UpgradePrompt compares two Effect results to detect a changed quote, so it must return the same
 * text for the same inputs.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// All the upgrade shop's user-facing wording, in one place, like the other
/// command families.
/// </summary>
public static class UpgradeText
{
    public const string SwitchedOff = "Upgrades are switched off by the host.";
    public const string Footer = "Buy with: upgrade <name>";
    public const string Usage = "Usage: upgrade <health/speed/weight/reset> [levels]";
    public const string Cancelled = "Upgrade purchase cancelled.";
    public const string TimedOut = "Upgrade purchase cancelled: no answer.";
    public const string NothingWaiting = "No upgrade purchase is waiting for an answer.";
    public const string QuoteChanged = "Upgrade quote changed. Run the upgrade command again.";

    /// <summary>The "help upgrade" pages, already split into per-line strings.</summary>
    public static string[] FormatHelp()
    {
        const int healthStep = 10, speedStep = 15, weightStep = 10, resetHealthStep = 1;
        // Taken from DroneStats, so with 3 health levels and a max of 5 the reset rows read "reset
        // 1-3" and "reset 4-5".
        const int resetLevels = DroneStats.ResetHealthLevels;

        return new[]
        {
            "Upgrade commands:",
            "upgrades - List levels and prices.",
            "upgrade <name> - Buy the next level.",
            "upgrade <name> <n> - Buy n levels, asks first.",
            $"{UpgradeCatalog.Health} - +{healthStep}% max health per level.",
            $"{UpgradeCatalog.Speed} - +{speedStep}% speed per level.",
            $"{UpgradeCatalog.Weight} - +{weightStep}% carry weight per level.",
            $"{UpgradeCatalog.Reset} 1-{resetLevels} - +{resetHealthStep} HP after a reset each.",
            $"{UpgradeCatalog.Reset} {resetLevels + 1}-{UpgradeCatalog.Reset.MaxLevel} - One more reset charge each.",
            $"{UpgradeCatalog.DefaultMaxLevel} levels each, per drone, paid with credits.",
            "The drone has to be on the ship.",
            "d<n> upgrade <name> upgrades drone n.",
        };
    }

    /// <summary>
    /// The "upgrades" list: current levels, the next level's price, and the
    /// matching buy line, one string per line.
    /// </summary>
    public static List<string> FormatList(IDroneUpgradeShop shop)
    {
        var lines = new List<string>
        {
            $"Upgrades ({shop.Credits} credits):",
        };

        foreach (var definition in UpgradeCatalog.All)
        {
            var level = shop.Levels.GetLevel(definition);
            // A level at or above the max shows "max" with no price.
            if (level >= definition.MaxLevel)
            {
                lines.Add($"{definition.Id} {level}/{definition.MaxLevel} - max");
            }
            else
            {
                // Priced through the shop for the next level. For health at level 2 with base 100,
                // the line reads "health 2/5 - next 130 HP:" followed by that price.
                var price = shop.GetCost(definition, level + 1).Credits;

                lines.Add($"{definition.Id} {level}/{definition.MaxLevel} - next " +
                          $"{Effect(definition, level + 1, shop.BaseMaxHealth)}: {price}");
            }
        }

        lines.Add(Footer);
        return lines;
    }

    /// <summary>One upgrade's effect at a level: health shows the number (the point of the upgrade).</summary>
    public static string Effect(UpgradeDefinition definition, int level, int baseMaxHealth)
    {
        // Matched by reference against the catalog instances; any other definition falls back to
        // "level N".
        if (definition == UpgradeCatalog.Health)
        {
            return $"{DroneStats.MaxHealthAt(baseMaxHealth, level)} HP";
        }

        if (definition == UpgradeCatalog.Speed)
        {
            // Level 3 reads "+45% speed".
            return $"+{level * DroneStats.SpeedPercentPerLevel}% speed";
        }

        if (definition == UpgradeCatalog.Weight)
        {
            return $"{DroneStats.MaxPoundsAt(level)} lb";
        }

        if (definition == UpgradeCatalog.Reset)
        {
            // Levels 1–3 describe the health bonus; level 4 reads "4 reset charges".
            return level <= DroneStats.ResetHealthLevels
                ? $"+{DroneStats.ResetHealthBonusAt(level)} HP after a reset"
                : $"{DroneStats.MaxResetChargesAt(level)} reset charges";
        }

        return $"level {level}";
    }

    /// <summary>The success line for a bought level, with its effect and price.</summary>
    public static string Bought(UpgradeDefinition definition, int level, int baseMaxHealth, int credits)
    {
        // Example: "Upgraded speed to level 2: +30% speed (-400 credits)."
        return $"Upgraded {definition.Id} to level {level}: {Effect(definition, level, baseMaxHealth)} (-{credits} credits).";
    }

    /// <summary>The confirmation that names everything a purchase is about to buy.</summary>
    public static string Question(UpgradeDefinition definition, int firstLevel, int lastLevel,
        int baseMaxHealth, int totalCredits)
    {
        // Example with base 100 health: "Buy health level 2-4 (140 HP) for 900 credits?", where
        // the effect is the last level's.
        return $"Buy {definition.Id} level {firstLevel}-{lastLevel} " +
               $"({Effect(definition, lastLevel, baseMaxHealth)}) for {totalCredits} credits?";
    }

    public static string NotYourPurchase(string askerName)
    {
        return $"Only {askerName} can answer this upgrade purchase.";
    }

    public static string CouldNotBuy(UpgradeDefinition definition)
    {
        return $"The {definition.Id} upgrade could not be bought.";
    }

    public static string RefusedLevels(UpgradeRefusal refusal, UpgradeDefinition definition,
        int levels, int currentLevel, int totalCredits, int credits)
    {
        // With max 5 and current level 3, remaining is 2 and the message says "levels".
        var remaining = definition.MaxLevel - currentLevel;
        return refusal switch
        {
            UpgradeRefusal.NotEnoughCredits =>
                $"Not enough credits: {levels} {definition.Id} levels cost {totalCredits}, you have {credits}.",
            UpgradeRefusal.TooManyLevels =>
                levels < 1 ? Usage :
                $"The {definition.Id} upgrade has only {remaining} {(remaining == 1 ? "level" : "levels")} left.",
            _ => Refused(refusal, definition, null, credits),
        };
    }

    public static string UnknownUpgrade(string typed)
    {
        return $"No upgrade named '{typed}'. {Usage}";
    }

    /// <summary>Why a buy can't happen.</summary>
    public static string Refused(UpgradeRefusal refusal, UpgradeDefinition definition,
        UpgradeCost cost, int credits)
    {
        // A null cost shows as 0 in the credits message.
        return refusal switch
        {
            UpgradeRefusal.SwitchedOff => SwitchedOff,
            UpgradeRefusal.MaxLevel =>
                $"The {definition.Id} upgrade is already at its max level ({definition.MaxLevel}).",
            UpgradeRefusal.NotOnShip => "The drone has to be on the ship to install an upgrade.",
            UpgradeRefusal.NotEnoughCredits =>
                $"Not enough credits: the {definition.Id} upgrade costs {cost?.Credits ?? 0}, you have {credits}.",
            UpgradeRefusal.UnsupportedCost =>
                $"The {definition.Id} upgrade can't be bought with credits alone.",
            _ => $"The {definition.Id} upgrade could not be bought.",
        };
    }
}
