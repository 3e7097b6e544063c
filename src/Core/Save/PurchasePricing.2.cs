namespace LCDrone.Core.Save
{
    /// <summary>
    /// Purchase price arithmetic kept outside Unity: buying N items is one whole purchase (price x N).
    /// </summary>
    internal static class PurchasePricing
    {
        /// <summary>Whole-number price for buying <paramref name="amount"/> at once, or -1
        /// if the inputs are invalid or the result does not fit.  The product is computed in float.</summary>
        internal static int BatchCost(int creditsWorth, int salePercent, int amount)
        {
            // A zero price or zero percent yields 0, not -1.
            if (creditsWorth < 0 || salePercent < 0 || amount < 1) return -1;
            // Example: 30 credits at 80% for 3 items gives 72.
            float cost = creditsWorth * (salePercent / 100f) * amount;
            // The cast truncates toward zero, so 74.9 becomes 74.
            if (!float.IsNaN(cost) && cost >= 0f && cost < int.MaxValue)
                return (int)cost;
            return -1;
        }

        /// <summary>The single-item price times <paramref name="amount"/>, or -1 if either is invalid.</summary>
        internal static long MinimumSpend(int creditsWorth, int salePercent, int amount)
        {
            int single = BatchCost(creditsWorth, salePercent, 1);
            // Rounds per item first. For example, 15 credits at 50% for 2 gives 7 x 2 = 14, while
            // BatchCost gives 15. long keeps the product from overflowing.
            return single < 0 || amount < 1 ? -1L : (long)single * amount;
        }
    }
}
