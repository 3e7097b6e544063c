/*
 * Handles terminal purchases of the item named LCDrone. On the host, the LoadNewNodeIfAffordable
 * prefix checks limits and spawns drones directly. On a client, it deducts credits and sends
 * BuyItemsServerRpc with one drone index per unit. On the host, the RPC prefix validates the
 * order, spawns the drones, strips them from the order and passes a PendingPurchase through
 * Harmony state. The postfix then keeps the drones or despawns them, and the finalizer despawns
 * them if the RPC throws. A rejection travels as a negative dropship count, which the
 * SyncGroupCreditsClientRpc postfix decodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dawn;
using Dusk;
using HarmonyLib;
using LCDrone.Core.Save;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches;

// Drone purchases skip the dropship: the host validates the order and spawns
// the drones on the ship directly.
[HarmonyPatch(typeof(Terminal))]
internal static class DroneShopPatches
{
    /// <summary>
    /// Shop items are matched against this name without regard to case.
    /// </summary>
    private const string DroneShopItemName = "LCDrone";
    /// <summary>
    /// Rejections are encoded from -100 down to -112 for dropship counts 0 to 12. For example, 3
    /// items become -103, and -100 - (-103) gives 3 back.
    /// </summary>
    private const int RejectedPurchaseSentinel = -100;

    /// <summary>
    /// Read by the shop predicate below to decide whether the drone appears in the store.
    /// </summary>
    internal static bool HooksInstalled { get; private set; }

    // Profiling plugins may wrap Terminal; patch failure must not kill load.
    internal static void SetHooksInstalled(bool installed)
    {
        HooksInstalled = installed;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Terminal.LoadNewNodeIfAffordable))]
    private static bool LoadNewNodeIfAffordablePrefix(Terminal __instance, TerminalNode node)
    {
        if (node == null ||
            !TryGetDroneShopIndex(__instance, out var droneIndex) ||
            node.buyItemIndex != droneIndex)
        {
            return true;
        }

        // A purchase is still waiting on the host; leave it to vanilla.
        if (__instance.useCreditsCooldown)
        {
            return true;
        }

        // The amount is at least 1 even when playerDefinedAmount is 0 or negative. With 3 drones
        // already registered, ordering 2 fails because 2 > 4 - 3.
        var amount = Math.Max(1, __instance.playerDefinedAmount);
        if (amount > 4 - DroneRegistry.Count)
        {
            LoadResult(__instance, $"You can have at most {4} drones at once.\n\n");
            return false;
        }

        var amountError = DockPricing.AmountError(amount, DockGrant.NextDroneIncludesDock);
        if (amountError != null)
        {
            LoadResult(__instance, amountError + "\n\n");
            return false;
        }

        // int.MaxValue is GetPurchaseCost's marker for missing or negative pricing.
        var totalCost = GetPurchaseCost(__instance, droneIndex, amount);
        if (totalCost == int.MaxValue)
        {
            LoadResult(__instance, "The drone shop price is invalid.\n\n");
            return false;
        }
        // When credits fall short, the original method runs with the node.
        if (__instance.groupCredits < totalCost)
        {
            return true;
        }

        // Set before both the confirmation branch and the final branch so each sees the batch
        // cost.
        __instance.totalCostOfItems = totalCost;
        if (node.isConfirmationNode)
        {
            // Show the confirmation step first.
            __instance.LoadNewNode(node);
            return false;
        }

        if (__instance.IsServer)
        {
            // CompletePurchase returns true only when credits fall short, letting the original
            // method run.
            return CompletePurchase(__instance, node, amount, totalCost);
        }

        SendClientPurchase(__instance, node, droneIndex, amount, totalCost);
        return false;
    }

    // Client half of the purchase: deduct credits locally and ask the host to
    // buy through the vanilla RPC.
    private static void SendClientPurchase(
        Terminal terminal, TerminalNode receiptNode, int droneIndex, int amount, int totalCost)
    {
        // One entry per drone; for example, amount 3 at index 7 gives [7, 7, 7].
        var purchases = Enumerable.Repeat(droneIndex, amount).ToArray();
        terminal.useCreditsCooldown = true; // vanilla's own spam guard
        // Credits stay between 0 and 10,000,000 after the local deduction.
        terminal.groupCredits = Mathf.Clamp(terminal.groupCredits - totalCost, 0, 10_000_000);
        terminal.BuyItemsServerRpc(purchases, terminal.groupCredits, terminal.numberOfItemsInDropship);
        terminal.LoadNewNode(receiptNode);
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
    private static bool BuyItemsServerRpcPrefix(
        Terminal __instance,
        ref int[] boughtItems,
        ref int newGroupCredits,
        ref int numItemsInShip,
        ref PendingPurchase __state)
    {
        if (!__instance.IsServer || boughtItems == null || boughtItems.Length == 0 ||
            !TryGetDroneShopIndex(__instance, out var droneIndex))
        {
            return true;
        }

        // Mixed orders are allowed; only the drone entries are counted here.
        var purchaseCount = boughtItems.Count(index => index == droneIndex);
        if (purchaseCount == 0)
        {
            return true;
        }

        DockGrant.RefreshDronePrice(__instance.buyableItemsList[droneIndex]);
        string error = null;
        // This is the host's own dropship count, unlike numItemsInShip, which comes from the
        // caller.
        var droneItemsInShip = __instance.numberOfItemsInDropship;
        var otherItemCount = boughtItems.Length - purchaseCount;
        // Checks run left to right and stop at the first failure; checks with a message store it
        // in error. For example, with 500 credits and a minimum spend of 300, a claimed 250 fails
        // because 250 > 200. The dock-paid check applies only to a single drone ordered alone.
        // Spawning comes last, so drones appear only after every other check passes.
        if (boughtItems.Length > 12 || numItemsInShip < 0 || numItemsInShip > 12 + purchaseCount ||
            purchaseCount > 4 - DroneRegistry.Count ||
            (error = DockPricing.AmountError(purchaseCount, DockGrant.NextDroneIncludesDock)) != null ||
            purchaseCount == 1 && otherItemCount == 0 &&
            (error = PaidForADockAlreadyGiven(__instance, droneIndex, newGroupCredits)) != null ||
            droneItemsInShip < 0 || droneItemsInShip > 12 ||
            droneItemsInShip + otherItemCount > 12 ||
            newGroupCredits < 0 || __instance.groupCredits < 0 ||
            !TryGetMinimumOrderSpend(__instance, boughtItems, out var minimumSpend) ||
            newGroupCredits > __instance.groupCredits - minimumSpend ||
            !TrySpawnPurchasedDrones(purchaseCount, out var newDrones, out error))
        {
            // Rejected: send an empty order and encode the current dropship
            // count below the sentinel so clients can tell a rejection apart.
            Plugin.Logger.LogWarning(
                $"Drone shop purchase was rejected: {error ?? "insufficient or invalid credits"}");
            var currentItemsInShip = Math.Max(0, Math.Min(12, __instance.numberOfItemsInDropship));
            // The original RPC still runs, but with no items and unchanged credits.
            boughtItems = [];
            newGroupCredits = __instance.groupCredits;
            numItemsInShip = RejectedPurchaseSentinel - currentItemsInShip;
            return true;
        }

        // The drones are already spawned, so strip their entries from the
        // dropship order and let vanilla handle the rest. They are finished in
        // the postfix once the original RPC has accepted the order.
        numItemsInShip = droneItemsInShip + boughtItems.Length - purchaseCount;
        boughtItems = boughtItems.Where(index => index != droneIndex).ToArray();
        // Records the credits the original must apply and the order count before it runs, so the
        // postfix can confirm it took effect.
        __state = new PendingPurchase(
            newDrones,
            newGroupCredits,
            __instance.orderedItemsFromTerminal.Count,
            boughtItems.Length);
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
    private static void BuyItemsServerRpcPostfix(Terminal __instance, PendingPurchase __state)
    {
        if (__state == null)
        {
            return;
        }

        // Keep the drones only if the vanilla RPC applied the credits and
        // queued the other items; otherwise despawn them.
        if (__instance.groupCredits == __state.ExpectedCredits &&
            __instance.orderedItemsFromTerminal.Count >=
                __state.OrderedCountBefore + __state.OtherItemCount)
        {
            FinishPurchase(__state.Drones);
        }
        else
        {
            foreach (var drone in __state.Drones)
            {
                drone.DespawnFromServer();
            }
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
    private static Exception BuyItemsServerRpcFinalizer(Exception __exception, PendingPurchase __state)
    {
        if (__exception != null && __state != null)
        {
            foreach (var drone in __state.Drones)
            {
                drone.DespawnFromServer();
            }
        }
        // Returning the exception unchanged lets it keep propagating after the cleanup.
        return __exception;
    }

    // Remember whether this terminal was waiting on a purchase before the sync runs.
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Terminal.SyncGroupCreditsClientRpc))]
    private static void SyncGroupCreditsClientRpcPrefix(Terminal __instance, out bool __state)
    {
        // Captured before the original runs, so the postfix sees the flag as it was before the
        // sync.
        __state = __instance.useCreditsCooldown;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Terminal.SyncGroupCreditsClientRpc))]
    private static void SyncGroupCreditsClientRpcPostfix(
        Terminal __instance,
        int numItemsInShip,
        bool __state)
    {
        // Only the rejection sentinel range is handled; restore the real
        // dropship count from it.
        if (numItemsInShip > RejectedPurchaseSentinel || numItemsInShip < RejectedPurchaseSentinel - 12)
        {
            return;
        }

        __instance.numberOfItemsInDropship = RejectedPurchaseSentinel - numItemsInShip;
        // Only the terminal that was waiting on a purchase shows the rejection text.
        if (__state)
        {
            LoadResult(__instance,
                "The purchase was rejected by the host. No credits were spent. " +
                "Check the drone and 12-item limits, then try again.\n\n");
        }
    }

    /// <summary>
    /// The host path spawns before it charges, so a failed spawn costs no credits.
    /// </summary>
    private static bool CompletePurchase(
        Terminal terminal, TerminalNode receiptNode, int amount, int totalCost)
    {
        if (terminal.groupCredits < totalCost)
        {
            return true;
        }

        if (amount > 4 - DroneRegistry.Count)
        {
            LoadResult(terminal, $"You can have at most {4} drones at once.\n\n");
            return false;
        }

        if (!TrySpawnPurchasedDrones(amount, out var newDrones, out var error))
        {
            LoadResult(terminal, "The drone could not be purchased: " + error + "\n\n");
            return false;
        }

        terminal.groupCredits -= totalCost;
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        FinishPurchase(newDrones);
        terminal.LoadNewNode(receiptNode);
        return false;
    }

    /// <summary>
    /// Saves the fleet first, then unlocks the dock, then runs each drone's arrival.
    /// </summary>
    private static void FinishPurchase(List<DroneController> drones)
    {
        DroneFleetSave.CommitPurchase(drones);
        DockGrant.EnsureDockUnlocked("first drone bought");
        foreach (var drone in drones)
        {
            drone.ArriveAsPurchase();
        }
    }

    /// <summary>
    /// When the dock was already granted and a base price is known, a charge at least as large as
    /// the dock bundle means the client paid for a dock it already has. This applies only when the
    /// bundle costs more than a plain drone. The long arithmetic keeps the charged difference from
    /// overflowing.
    /// </summary>
    private static string PaidForADockAlreadyGiven(
        Terminal terminal, int droneIndex, int newGroupCredits)
    {
        if (DockGrant.NextDroneIncludesDock || DockGrant.BaseDronePrice < 0 ||
            !TryGetPriceInputs(terminal, droneIndex, out var creditsWorth, out var salePercent))
        {
            return null;
        }

        var bundle = PurchasePricing.BatchCost(
            DockPricing.ListedPrice(DockGrant.BaseDronePrice, true),
            salePercent, 1);
        var plainDrone = PurchasePricing.BatchCost(
            DockGrant.BaseDronePrice, salePercent, 1);
        var charged = (long)terminal.groupCredits - newGroupCredits;
        return bundle > plainDrone && charged >= bundle
            ? "the dock price was paid, but the crew already has the dock"
            : null;
    }

    /// <summary>
    /// All or nothing: if any spawn fails, the drones spawned so far are despawned and error holds
    /// the spawner's message.
    /// </summary>
    private static bool TrySpawnPurchasedDrones(
        int amount, out List<DroneController> spawned, out string error)
    {
        spawned = [];
        if (!DroneFleetSave.Ready)
        {
            // Refuse the purchase until the saved fleet has loaded.
            error = "The saved fleet is still loading or cannot be read. Check the host log.";
            return false;
        }

        for (var purchased = 0; purchased < amount; purchased++)
        {
            var drone = DroneSpawner.SpawnOnShip(out error, owned: true);
            if (drone == null)
            {
                foreach (var spawn in spawned)
                {
                    spawn.DespawnFromServer();
                }
                return false;
            }
            spawned.Add(drone);
        }

        error = null;
        return true;
    }

    private static bool TryGetPriceInputs(
        Terminal terminal, int itemIndex, out int creditsWorth, out int salePercent)
    {
        creditsWorth = 0;
        salePercent = 0;
        // Both arrays are bounds-checked, because a price needs the item and its sale percentage
        // at the same index.
        if (terminal.buyableItemsList == null ||
            itemIndex < 0 || itemIndex >= terminal.buyableItemsList.Length ||
            terminal.itemSalesPercentages == null ||
            itemIndex >= terminal.itemSalesPercentages.Length ||
            terminal.buyableItemsList[itemIndex] == null)
        {
            return false;
        }

        creditsWorth = terminal.buyableItemsList[itemIndex].creditsWorth;
        salePercent = terminal.itemSalesPercentages[itemIndex];
        return true;
    }

    private static int GetPurchaseCost(Terminal terminal, int itemIndex, int amount)
    {
        if (!TryGetPriceInputs(terminal, itemIndex, out var creditsWorth, out var salePercent))
        {
            return int.MaxValue;
        }

        var total = PurchasePricing.BatchCost(creditsWorth, salePercent, amount);
        // A negative batch cost is treated as invalid, the same as missing inputs.
        return total < 0 ? int.MaxValue : total;
    }

    /// <summary>
    /// Groups the order by item index so each item is priced once as a batch. For example, [2, 2,
    /// 5] becomes index 2 with count 2 and index 5 with count 1. Any unpriceable group fails the
    /// whole order.
    /// </summary>
    private static bool TryGetMinimumOrderSpend(
        Terminal terminal, int[] items, out long minimumSpend)
    {
        minimumSpend = 0;
        foreach (var group in items.GroupBy(index => index))
        {
            if (!TryGetPriceInputs(terminal, group.Key, out var creditsWorth, out var salePercent))
            {
                return false;
            }

            var cost = PurchasePricing.MinimumSpend(creditsWorth, salePercent, group.Count());
            if (cost < 0)
            {
                return false;
            }

            minimumSpend += cost;
        }

        return true;
    }

    /// <summary>
    /// The first matching item wins; index stays -1 when none matches.
    /// </summary>
    internal static bool TryGetDroneShopIndex(Terminal terminal, out int index)
    {
        index = -1;
        if (terminal.buyableItemsList == null)
        {
            return false;
        }

        for (var i = 0; i < terminal.buyableItemsList.Length; i++)
        {
            var item = terminal.buyableItemsList[i];
            if (item != null && string.Equals(item.itemName, DroneShopItemName, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a one-off node that clears the screen before showing the text.
    /// </summary>
    private static void LoadResult(Terminal terminal, string text)
    {
        var result = ScriptableObject.CreateInstance<TerminalNode>();
        result.displayText = text;
        result.clearPreviousText = true;
        terminal.LoadNewNode(result);
    }

    /// <summary>
    /// Carried from the RPC prefix to its postfix and finalizer through Harmony's __state.
    /// </summary>
    private sealed class PendingPurchase(
        List<DroneController> drones,
        int expectedCredits,
        int orderedCountBefore,
        int otherItemCount)
    {
        internal readonly List<DroneController> Drones = drones;
        internal readonly int ExpectedCredits = expectedCredits;
        internal readonly int OrderedCountBefore = orderedCountBefore;
        internal readonly int OtherItemCount = otherItemCount;
    }
}

// Hides the drone in the store when the purchase hooks could not be installed.
public sealed class LCDroneShopPurchasePredicate : DuskTerminalPredicate
{
    public override void Register(NamespacedKey namespacedKey)
    {
    }

    /// <summary>
    /// Hidden when the hook flag is false; otherwise the purchase is always allowed.
    /// </summary>
    public override TerminalPurchaseResult CanPurchase()
    {
        if (!DroneShopPatches.HooksInstalled)
        {
            return TerminalPurchaseResult.Hidden();
        }

        return TerminalPurchaseResult.Success();
    }
}
