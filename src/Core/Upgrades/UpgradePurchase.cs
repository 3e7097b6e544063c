/*
 * Shared buy rules. Check tests the next single level. CheckLevels tests a run of levels and sums
 * their costs. BuyQuotedLevels spends a list of already-computed costs, and BuyLevels re-checks
 * before each level. Refusals come in a fixed order: switched off, max level, too many levels
 * (CheckLevels only), not on ship, item costs, then credits.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// The buy rules the command and prompt paths share: level bounds, on-ship
/// and affordability. Pure over the shop state, so none of it needs the game.
/// </summary>
public static class UpgradePurchase
{
    /// <summary>Why a buy can't happen, or None when it can.</summary>
    public static UpgradeRefusal Check(IDroneUpgradeShop shop, UpgradeDefinition definition,
        out int level, out UpgradeCost cost)
    {
        // The next level is set even on refusal, so callers can name it.
        level = shop.Levels.GetLevel(definition) + 1;
        cost = null;

        if (!shop.Enabled) return UpgradeRefusal.SwitchedOff;
        if (level > definition.MaxLevel) return UpgradeRefusal.MaxLevel;

        // Pricing happens before the on-ship check, so a NotOnShip refusal still carries a cost.
        // Only the switched-off and max-level refusals leave it null.
        cost = shop.GetCost(definition, level);
        if (!shop.OnShip) return UpgradeRefusal.NotOnShip;
        if (cost.Items.Count > 0) return UpgradeRefusal.UnsupportedCost;
        if (shop.Credits < cost.Credits) return UpgradeRefusal.NotEnoughCredits;
        return UpgradeRefusal.None;
    }

    /// <summary>
    /// Why buying <paramref name="levels"/> more at once can't start, and what
    /// those levels together cost.
    /// </summary>
    public static UpgradeRefusal CheckLevels(IDroneUpgradeShop shop, UpgradeDefinition definition,
        int levels, out int firstLevel, out int totalCredits)
    {
        return CheckLevels(shop, definition, levels, out firstLevel, out totalCredits, null);
    }

    internal static UpgradeRefusal CheckLevels(IDroneUpgradeShop shop, UpgradeDefinition definition,
        int levels, out int firstLevel, out int totalCredits, System.Collections.Generic.List<UpgradeCost> costs)
    {
        firstLevel = shop.Levels.GetLevel(definition) + 1;
        totalCredits = 0;

        if (!shop.Enabled) return UpgradeRefusal.SwitchedOff;
        if (firstLevel > definition.MaxLevel) return UpgradeRefusal.MaxLevel;
        // With max 5 and current level 2, firstLevel is 3 and up to 3 levels (3, 4, 5) are
        // allowed; asking 4 gives TooManyLevels.
        if (levels < 1 || levels > definition.MaxLevel - firstLevel + 1)
            return UpgradeRefusal.TooManyLevels;

        var credits = 0L;
        var hasItemCost = false;
        for (var level = firstLevel; level < firstLevel + levels; level++)
        {
            var cost = shop.GetCost(definition, level);
            credits += cost.Credits;
            hasItemCost |= cost.Items.Count > 0;
            // The cost list is filled only when one is passed, as Answer does, so the exact costs
            // checked are the ones later spent.
            costs?.Add(cost);
        }

        // The total is set before the remaining refusals, so their messages can still show it.
        totalCredits = credits > int.MaxValue ? int.MaxValue : (int)credits;

        if (!shop.OnShip) return UpgradeRefusal.NotOnShip;
        if (hasItemCost) return UpgradeRefusal.UnsupportedCost;
        return shop.Credits < credits ? UpgradeRefusal.NotEnoughCredits : UpgradeRefusal.None;
    }

    internal static int BuyQuotedLevels(IDroneUpgradeShop shop, UpgradeDefinition definition,
        int firstLevel, IReadOnlyList<UpgradeCost> costs, out int spentCredits)
    {
        spentCredits = 0;
        for (var i = 0; i < costs.Count; i++)
        {
            var cost = costs[i];
            // Enabled and on-ship are rechecked before every level. Credits are not checked here;
            // TryBuy's result alone decides each level.
            if (!shop.Enabled || !shop.OnShip || !shop.TryBuy(definition, firstLevel + i, cost))
            {
                // i is the number of levels already bought.
                return i;
            }

            spentCredits += cost.Credits;
        }

        return costs.Count;
    }

    /// <summary>
    /// Buys up to <paramref name="levels"/> levels, stopping at the first that
    /// can't be bought now. Returns how many were bought and the total
    /// credits spent.
    /// </summary>
    public static int BuyLevels(IDroneUpgradeShop shop, UpgradeDefinition definition,
        int levels, out int spentCredits)
    {
        spentCredits = 0;
        var bought = 0;
        for (; bought < levels; bought++)
        {
            // Check re-reads the current level from shop.Levels on each pass rather than counting
            // from a fixed start.
            var refusal = Check(shop, definition, out var level, out var cost);
            if (refusal != UpgradeRefusal.None || cost == null || !shop.TryBuy(definition, level, cost))
            {
                // Either the check refused it or the shop did not complete the buy.
                break;
            }

            spentCredits += cost.Credits;
        }

        return bought;
    }
}
