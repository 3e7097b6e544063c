/*
 * Builds every player-facing string of the upgrade shop. FormatList makes a credits header, one
 * line per catalog upgrade and a footer. Effect turns an upgrade level into its effect text
 * through the DroneStats formulas, so the shop and the stats use the same numbers. Refused maps
 * each UpgradeRefusal to a message. RefusedLevels words the multi-level credit and range cases
 * itself and passes the other refusals to Refused with no cost.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// The wording of the upgrade shop.
    /// </summary>
    public static class UpgradeText
    {
        public const string SwitchedOff = "Upgrades are switched off by the host.";
        public const string Footer = "Buy with: upgrade <name>";
        public const string Usage = "Usage: upgrade <health/speed/weight/reset> [levels]";
        public const string Cancelled = "Upgrade purchase cancelled.";
        public const string TimedOut = "Upgrade purchase cancelled: no answer.";
        public const string NothingWaiting = "No upgrade purchase is waiting for an answer.";

        public static string[] FormatHelp()
        {
            var percent = DroneStats.PercentPerLevel;
            var healthLevels = DroneStats.ResetHealthLevels;
            // The help numbers come from DroneStats and catalog constants. Concatenating a
            // definition prints its Id through ToString, as in "health - +10% max health per
            // level.". With ResetHealthLevels 3 and max level 5, the reset lines read "reset 1-3"
            // and "reset 4-5".
            return new[]
            {
                "Upgrade commands:",
                "upgrades - List levels and prices.",
                "upgrade <name> - Buy the next level.",
                "upgrade <name> <n> - Buy n levels, asks first.",
                UpgradeCatalog.Health + " - +" + percent + "% max health per level.",
                UpgradeCatalog.Speed + " - +" + DroneStats.SpeedPercentPerLevel + "% speed per level.",
                UpgradeCatalog.Weight + " - +" + percent + "% carry weight per level.",
                UpgradeCatalog.Reset + " 1-" + healthLevels + " - +" + DroneStats.ResetHealthPerLevel + " HP after a reset each.",
                UpgradeCatalog.Reset + " " + (healthLevels + 1) + "-" + UpgradeCatalog.Reset.MaxLevel + " - One more reset charge each.",
                UpgradeCatalog.DefaultMaxLevel + " levels each, per drone, paid with credits.",
                "The drone has to be on the ship.",
                "d<n> upgrade <name> upgrades drone n."
            };
        }

        public static List<string> FormatList(IDroneUpgradeShop shop)
        {
            var lines = new List<string> { "Upgrades (" + shop.Credits + " credits):" };
            foreach (var definition in UpgradeCatalog.All)
            {
                var level = shop.Levels.GetLevel(definition);
                // An upgrade at or above its max shows "max" and is not priced. Otherwise the line
                // shows the next level's effect and price, as in "speed 2/5 - next +45% speed: "
                // followed by the price.
                if (level >= definition.MaxLevel)
                {
                    lines.Add(definition.Id + " " + level + "/" + definition.MaxLevel + " - max");
                }
                else
                {
                    var price = shop.GetCost(definition, level + 1).Credits;
                    lines.Add(definition.Id + " " + level + "/" + definition.MaxLevel + " - next " + Effect(definition, level + 1, shop.BaseMaxHealth) + ": " + price);
                }
            }

            lines.Add(Footer);
            return lines;
        }

        /// <summary>
        /// What an upgrade gives at a level, as shown in the shop.
        /// </summary>
        public static string Effect(UpgradeDefinition definition, int level, int baseMaxHealth)
        {
            // These are reference comparisons against the catalog instances. Any other definition
            // falls through to a plain "level n".
            if (definition == UpgradeCatalog.Health)
            {
                // MaxHealthAt rounds the bonus up. At base 100 and level 3 the bonus is (3000 +
                // 99) / 100 = 30, giving 130 HP. At base 7 and level 1 it is (70 + 99) / 100 = 1,
                // giving 8 HP.
                return DroneStats.MaxHealthAt(baseMaxHealth, level) + " HP";
            }

            if (definition == UpgradeCatalog.Speed)
            {
                return "+" + (level * DroneStats.SpeedPercentPerLevel) + "% speed";
            }

            if (definition == UpgradeCatalog.Weight)
            {
                // Carry weight starts from 50. Level 1 gives 50 + (500 + 99) / 100 = 55 lb, and
                // level 5 gives 50 + 25 = 75 lb.
                return DroneStats.MaxPoundsAt(level) + " lb";
            }

            if (definition == UpgradeCatalog.Reset)
            {
                // Reset levels 1 to 3 show the health bonus, and higher levels show charges: level
                // 4 gives 3 + 1 = 4 charges, and level 5 gives 5.
                if (level > DroneStats.ResetHealthLevels)
                {
                    return DroneStats.MaxResetChargesAt(level) + " reset charges";
                }

                return "+" + DroneStats.ResetHealthBonusAt(level) + " HP after a reset";
            }

            return "level " + level;
        }

        public static string Bought(UpgradeDefinition definition, int level, int baseMaxHealth, int credits) =>
            "Upgraded " + definition.Id + " to level " + level + ": " + Effect(definition, level, baseMaxHealth) + " (-" + credits + " credits).";

        public static string Question(UpgradeDefinition definition, int firstLevel, int lastLevel, int baseMaxHealth, int totalCredits) =>
            "Buy " + definition.Id + " level " + firstLevel + "-" + lastLevel + " (" + Effect(definition, lastLevel, baseMaxHealth) + ") for " + totalCredits + " credits?";

        public static string NotYourPurchase(string askerName) => "Only " + askerName + " can answer this upgrade purchase.";

        public static string CouldNotBuy(UpgradeDefinition definition) => "The " + definition.Id + " upgrade could not be bought.";

        public static string RefusedLevels(UpgradeRefusal refusal, UpgradeDefinition definition, int levels, int currentLevel, int totalCredits, int credits)
        {
            // The levels left are counted from the current level and are only used in the
            // TooManyLevels wording. A count below one gets the usage line instead.
            var left = definition.MaxLevel - currentLevel;
            if (refusal == UpgradeRefusal.NotEnoughCredits)
            {
                return "Not enough credits: " + levels + " " + definition.Id + " levels cost " + totalCredits + ", you have " + credits + ".";
            }

            if (refusal == UpgradeRefusal.TooManyLevels)
            {
                return levels < 1 ? Usage : "The " + definition.Id + " upgrade has only " + left + " " + (left == 1 ? "level" : "levels") + " left.";
            }

            // Credits are handled above, so the null cost passed here never reaches the credits
            // wording in Refused.
            return Refused(refusal, definition, null, credits);
        }

        public static string UnknownUpgrade(string typed) => "No upgrade named '" + typed + "'. " + Usage;

        public static string Refused(UpgradeRefusal refusal, UpgradeDefinition definition, UpgradeCost cost, int credits)
        {
            switch (refusal)
            {
                case UpgradeRefusal.SwitchedOff:
                    return SwitchedOff;
                case UpgradeRefusal.MaxLevel:
                    return "The " + definition.Id + " upgrade is already at its max level (" + definition.MaxLevel + ").";
                case UpgradeRefusal.NotOnShip:
                    return "The drone has to be on the ship to install an upgrade.";
                case UpgradeRefusal.NotEnoughCredits:
                    // A null cost prints 0 as the price.
                    return "Not enough credits: the " + definition.Id + " upgrade costs " + (cost?.Credits ?? 0) + ", you have " + credits + ".";
                case UpgradeRefusal.UnsupportedCost:
                    return "The " + definition.Id + " upgrade can't be bought with credits alone.";
                // The default covers None, TooManyLevels and any other value not listed above.
                default:
                    return CouldNotBuy(definition);
            }
        }
    }
}
