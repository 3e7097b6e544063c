/*
 * Lists the dock in the terminal store only while it is owned and in storage; otherwise the result
 * is Hidden.
 */
using Dusk;

namespace LCDrone.Drone
{
    public sealed class LCDroneDockStorePredicate : DuskTerminalPredicate
    {
        public override void Register(Dawn.NamespacedKey namespacedKey)
        {
        }

        public override Dawn.TerminalPurchaseResult CanPurchase() =>
            DockGrant.IsStored ? Dawn.TerminalPurchaseResult.Success() : Dawn.TerminalPurchaseResult.Hidden();
    }
}
