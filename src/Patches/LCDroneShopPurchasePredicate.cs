/*
 * Terminal predicate that hides the drone entry until DroneShopPatches reports its hooks
 * installed, and otherwise allows the purchase.
 */
namespace LCDrone.Patches;

using Dawn;
using Dusk;

public sealed class LCDroneShopPurchasePredicate : DuskTerminalPredicate
{
    public override void Register(NamespacedKey namespacedKey) {}

    public override TerminalPurchaseResult CanPurchase()
    {
        if (!DroneShopPatches.HooksInstalled)
            return TerminalPurchaseResult.Hidden();
        return TerminalPurchaseResult.Success();
    }
}
