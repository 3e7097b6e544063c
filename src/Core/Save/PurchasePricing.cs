/*
 * Turns a shop item's price, sale percentage and quantity into credits, reporting -1 for invalid
 * input or for a total too large for an int.
 */
namespace LCDrone.Core.Save;

/// <summary>Pure Shop pricing arithmetic.</summary>
internal static class PurchasePricing
{
    /// <returns>Credits for a batch, or -1 when the batch would not fit in an int.</returns>
    internal static int BatchCost(int creditsWorth, int salePercent, int amount)
    {
        if (creditsWorth < 0 || salePercent < 0 || amount < 1)
            return -1;
        float cost = creditsWorth * (salePercent / 100f) * amount;
        // The float total is truncated toward zero. For example, price 100 at 50% for 3 items
        // costs 150.
        return float.IsNaN(cost) || cost < 0f || cost >= 2147483648f ? -1 : (int)cost;
    }

    /// <returns>The spend for the requested count at the single unit price, or -1
    /// when the count is below one or a single unit's cost is invalid.</returns>
    internal static long MinimumSpend(int creditsWorth, int salePercent, int amount)
    {
        // Truncates per unit, so the result can fall below BatchCost. For example, price 15 at 50%
        // for 4 items gives 7 × 4 = 28 here but 30 from BatchCost. The long multiply cannot
        // overflow.
        int single = BatchCost(creditsWorth, salePercent, 1);
        return single >= 0 && amount >= 1 ? (long)single * amount : -1;
    }
}
