namespace LCDrone.Core.Save
{
    /// <summary>The price of the drone dock: the first drone comes with the
    /// dock, costs the dock's price on top, and must be bought alone.</summary>
    internal static class DockPricing
    {
        internal const int DockPrice = 400;
        internal const string FirstDroneAlone =
            "Buy your first drone on its own: it comes with the drone dock.";

        /// <summary>
        /// A negative drone price passes through with nothing added. Example: 200 with the dock
        /// lists as 600.
        /// </summary>
        internal static int ListedPrice(int dronePrice, bool includesDock) =>
            dronePrice < 0 ? dronePrice
                           : includesDock ? dronePrice + DockPrice : dronePrice;

        /// <summary>The terminal's refusal when an amount of >1 would carry the
        /// dock charge, null when the order is honest: the first drone alone,
        /// or any order over owned docks (nothing is added once one stands).</summary>
        internal static string AmountError(int amount, bool includesDock) =>
            includesDock && amount > 1 ? FirstDroneAlone : null;
    }

}
