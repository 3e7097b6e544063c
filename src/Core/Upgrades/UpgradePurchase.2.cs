/*
 * Checks and buys upgrade levels against a shop. Check prices only the next level. CheckLevels
 * sums a run of consecutive levels. BuyLevels repeats Check and TryBuy one level at a time. Both
 * checks refuse in the same order: switched off, max level, not on the ship, needs items, then
 * credits. CheckLevels adds a range check after the max-level test.
 */
namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// The checks and buying steps for upgrade levels.
    /// </summary>
    public static class UpgradePurchase
    {
        public static UpgradeRefusal Check(IDroneUpgradeShop shop, UpgradeDefinition definition, out int level, out UpgradeCost cost)
        {
            // The next level is set before any refusal, so callers always get it back. Cost stays
            // null only for the switched-off and max-level refusals.
            level = shop.Levels.GetLevel(definition) + 1;
            cost = null;
            if (!shop.Enabled)
            {
                return UpgradeRefusal.SwitchedOff;
            }

            if (level > definition.MaxLevel)
            {
                return UpgradeRefusal.MaxLevel;
            }

            // Pricing comes before the ship check, so the NotOnShip refusal and every later
            // refusal carry a cost.
            cost = shop.GetCost(definition, level);
            if (!shop.OnShip)
            {
                return UpgradeRefusal.NotOnShip;
            }

            if (cost.Items.Count > 0)
            {
                return UpgradeRefusal.UnsupportedCost;
            }

            return shop.Credits >= cost.Credits ? UpgradeRefusal.None : UpgradeRefusal.NotEnoughCredits;
        }

        public static UpgradeRefusal CheckLevels(IDroneUpgradeShop shop, UpgradeDefinition definition, int levels, out int firstLevel, out int totalCredits)
        {
            firstLevel = shop.Levels.GetLevel(definition) + 1;
            totalCredits = 0;
            if (!shop.Enabled)
            {
                return UpgradeRefusal.SwitchedOff;
            }

            if (firstLevel > definition.MaxLevel)
            {
                return UpgradeRefusal.MaxLevel;
            }

            // With MaxLevel 5 and firstLevel 4, two levels pass (1 > 1 is false) and three are
            // refused (2 > 1). Because this runs before the loop, firstLevel + levels never goes
            // past MaxLevel + 1.
            if (levels < 1 || levels - 1 > definition.MaxLevel - firstLevel)
            {
                return UpgradeRefusal.TooManyLevels;
            }

            // The total is summed in a long so large prices cannot overflow. totalCredits is
            // capped at int.MaxValue for messages, while the credit test uses the full total.
            long total = 0;
            var needsItems = false;
            for (var level = firstLevel; level < firstLevel + levels; level++)
            {
                var cost = shop.GetCost(definition, level);
                total += cost.Credits;
                needsItems |= cost.Items.Count > 0;
            }

            totalCredits = total > int.MaxValue ? int.MaxValue : (int)total;
            if (!shop.OnShip)
            {
                return UpgradeRefusal.NotOnShip;
            }

            if (needsItems)
            {
                return UpgradeRefusal.UnsupportedCost;
            }

            return shop.Credits >= total ? UpgradeRefusal.None : UpgradeRefusal.NotEnoughCredits;
        }

        /// <summary>
        /// Buys up to <paramref name="levels"/> levels one by one, stopping at the first that fails.
        /// Returns how many were bought.
        /// </summary>
        public static int BuyLevels(IDroneUpgradeShop shop, UpgradeDefinition definition, int levels, out int spentCredits)
        {
            spentCredits = 0;
            var bought = 0;
            for (; bought < levels; bought++)
            {
                // Check runs again on each pass, so the level moves up after every successful
                // TryBuy. The first refusal or failed TryBuy ends the loop, and the levels already
                // bought stay bought.
                if (Check(shop, definition, out var level, out var cost) != UpgradeRefusal.None
                    || cost == null
                    || !shop.TryBuy(definition, level, cost))
                {
                    break;
                }

                spentCredits += cost.Credits;
            }

            return bought;
        }
    }
}
