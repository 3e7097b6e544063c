/*
 * Handles drone purchases from the terminal on the host, both when the host buys locally and when
 * a client's order arrives through BuyItemsServerRpc. Drones are spawned before credits change.
 * The fleet save is committed and the dock unlocked only once the charge goes through, and any
 * failure despawns the drones spawned for that request. Mixed orders have the drones stripped out,
 * vanilla handles the rest, and a PendingPurchase carries the spawned drones to the postfix and
 * finalizer. Rejected client orders come back as a negative ship-item count that clients decode.
 */
namespace LCDrone.Patches;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LCDrone.Core.Save;
using LCDrone.Drone;
using LCDrone.TerminalScreen;
using Unity.Netcode;
using UnityEngine;

[HarmonyPatch(typeof(Terminal))]
internal static class DroneShopPatches
{
    private const string DroneShopItemName = "LCDrone";
    /// <summary>
    /// A rejection encodes the client's ship-item count c as -100 - c, so with 12 slots the values
    /// run from -112 to -100; a count of 3 is sent as -103.
    /// </summary>
    private const int RejectedPurchaseSentinel = -100;
    private const int MaxDrones = 4;
    private const int ItemSlotCapacity = 12;

    /// <summary>
    /// Read by LCDroneShopPurchasePredicate to hide the drone entry until the hooks are in place.
    /// </summary>
    internal static bool HooksInstalled { get; private set; }

    internal static void SetHooksInstalled(bool installed)
    {
        HooksInstalled = installed;
    }

    [
        HarmonyPrefix,
        HarmonyPatch(nameof(Terminal.LoadNewNodeIfAffordable))
    ]
    private static bool LoadNewNodeIfAffordablePrefix(
        Terminal __instance,
        TerminalNode node
    )
    {
        // Anything other than a direct purchase of the drone item goes to vanilla.
        if (
            node == null
            || node.isConfirmationNode
            || !TryGetDroneShopIndex(__instance, out int itemIndex)
            || node.buyItemIndex != itemIndex
        )
            return true;

        // An amount of 0 counts as 1. With 3 drones registered, a request for 2 exceeds the single
        // free place and is refused.
        int amount = Math.Max(1, __instance.playerDefinedAmount);
        if (amount > MaxDrones - DroneRegistry.Count)
        {
            LoadResult(__instance, $"You can have at most {MaxDrones} drones at once.\n\n");
            return false;
        }
        string amountError = DockPricing.AmountError(
            amount,
            DockGrant.NextDroneIncludesDock
        );
        if (amountError != null)
        {
            LoadResult(__instance, amountError + "\n\n");
            return false;
        }

        // Clients other than the server let vanilla continue after these local checks; only the
        // server spawns and charges here.
        if (!__instance.IsServer)
            return true;

        int totalCost = GetPurchaseCost(__instance, itemIndex, amount);
        // int.MaxValue from GetPurchaseCost marks missing price data or a negative batch cost.
        if (totalCost == int.MaxValue)
        {
            LoadResult(__instance, "The drone shop price is invalid.\n\n");
            return false;
        }

        return CompletePurchase(__instance, node, amount, totalCost);
    }

    [
        HarmonyPrefix,
        HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))
    ]
    private static bool BuyItemsServerRpcPrefix(
        Terminal __instance,
        ref int[] boughtItems,
        int newGroupCredits,
        ref int numItemsInShip,
        ref PendingPurchase __state
    )
    {
        // Orders seen by a non-server, empty orders and shops without the drone item go to vanilla
        // unchanged.
        if (
            !__instance.IsServer
            || boughtItems == null
            || boughtItems.Length == 0
            || !TryGetDroneShopIndex(__instance, out int droneIndex)
        )
            return true;

        int amount = boughtItems.Count(index => index == droneIndex);
        if (amount == 0)
            return true;

        // Validate against the current price, not a stale one.
        DockGrant.RefreshDronePrice(__instance.buyableItemsList[droneIndex]);

        // newGroupCredits may not exceed current credits minus the order's minimum spend. With 500
        // credits and a minimum of 300, a claim of 250 is refused and 200 is accepted.
        string rejectionReason = null;
        // The client's listed count plus the non-drone items must fit 12 slots; 10 listed plus 3
        // others is refused.
        int clientListCount = __instance.numberOfItemsInDropship;
        int otherItemCount = boughtItems.Length - amount;
        // Checks run in order and stop at the first failure; rejectionReason is set inside the
        // condition only where a reason exists. The dock-price check applies only to one drone
        // with no other items. Spawning comes last, so drones exist only after every other check
        // passes.
        if (
            boughtItems.Length > ItemSlotCapacity
            || numItemsInShip < boughtItems.Length
            || numItemsInShip > ItemSlotCapacity
            || amount > MaxDrones - DroneRegistry.Count
            || (rejectionReason = DockPricing.AmountError(
                amount,
                DockGrant.NextDroneIncludesDock
            )) != null
            || (
                amount == 1
                && otherItemCount == 0
                && (rejectionReason = PaidForADockAlreadyGiven(
                    __instance,
                    droneIndex,
                    newGroupCredits
                )) != null
            )
            || clientListCount < 0
            || clientListCount > ItemSlotCapacity
            || clientListCount + otherItemCount > ItemSlotCapacity
            || newGroupCredits < 0
            || __instance.groupCredits < 0
            || !TryGetMinimumOrderSpend(__instance, boughtItems, out long minimumSpend)
            || newGroupCredits > __instance.groupCredits - minimumSpend
            || !TrySpawnPurchasedDrones(
                amount,
                out List<DroneController> drones,
                out rejectionReason
            )
        )
        {
            Plugin.Logger.LogWarning(
                "Drone shop purchase was rejected: "
                    + (rejectionReason ?? "insufficient or invalid credits")
            );
            // Credits stay unchanged; the sentinel carries the client's
            // ship-item count back so it can be restored.
            int safeClientListCount = Math.Max(0, Math.Min(ItemSlotCapacity, __instance.numberOfItemsInDropship));
            __instance.SyncGroupCreditsClientRpc(
                __instance.groupCredits,
                RejectedPurchaseSentinel - safeClientListCount
            );
            return false;
        }

        // Drones leave the order, and numItemsInShip is rewritten for vanilla as the client's
        // count plus only the non-drone items.
        int[] nonDroneItems = boughtItems.Where(index => index != droneIndex).ToArray();
        numItemsInShip = clientListCount + nonDroneItems.Length;

        // A drones-only order is completed here and vanilla is skipped.
        if (nonDroneItems.Length == 0)
        {
            __instance.groupCredits = newGroupCredits;
            __instance.SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
            DroneFleetSave.CommitPurchase(drones);
            DockGrant.EnsureDockUnlocked("first drone bought");
            return false;
        }

        // Vanilla runs with the non-drone items only, and __state hands the spawned drones and the
        // expected outcome to the postfix.
        boughtItems = nonDroneItems;
        __state = new PendingPurchase(
            drones,
            newGroupCredits,
            __instance.orderedItemsFromTerminal.Count,
            nonDroneItems.Length
        );
        return true;
    }

    [
        HarmonyPostfix,
        HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))
    ]
    private static void BuyItemsServerRpcPostfix(Terminal __instance, PendingPurchase __state)
    {
        // A null __state means the prefix did not defer a drone purchase.
        if (__state == null)
            return;

        // Vanilla is taken to have accepted the rest when credits match and the ordered list grew
        // by at least the other items. With 2 ordered before and 3 others, at least 5 are needed;
        // otherwise the drones are despawned.
        if (
            __instance.groupCredits == __state.ExpectedCredits
            && __instance.orderedItemsFromTerminal.Count
                >= __state.OrderedCountBefore + __state.OtherItemCount
        )
        {
            DroneFleetSave.CommitPurchase(__state.Drones);
            DockGrant.EnsureDockUnlocked("first drone bought");
            return;
        }

        foreach (DroneController drone in __state.Drones)
            drone.DespawnFromServer();
    }

    [
        HarmonyFinalizer,
        HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))
    ]
    private static Exception BuyItemsServerRpcFinalizer(
        Exception __exception,
        PendingPurchase __state
    )
    {
        if (__exception != null && __state != null)
        {
            // No save commit exists on this path, so the drones spawned by
            // this request go away too.
            foreach (DroneController drone in __state.Drones)
                drone.DespawnFromServer();
        }
        // Returning the exception unchanged lets it propagate as it would without the finalizer.
        return __exception;
    }

    [
        HarmonyPostfix,
        HarmonyPatch(nameof(Terminal.SyncGroupCreditsClientRpc))
    ]
    private static void SyncGroupCreditsClientRpcPostfix(
        Terminal __instance,
        int numItemsInShip
    )
    {
        // Only values from -112 to -100 are sentinels, and ordinary counts pass through; -103
        // decodes to 3 ship items.
        if (numItemsInShip > RejectedPurchaseSentinel || numItemsInShip < RejectedPurchaseSentinel - ItemSlotCapacity)
            return;

        // Restore the ship-item count carried by the sentinel and show the
        // rejection on the terminal.
        __instance.numberOfItemsInDropship = RejectedPurchaseSentinel - numItemsInShip;
        LoadResult(
            __instance,
            "The purchase was rejected by the host. No credits were spent. Check the drone and 12-item limits, then try again.\n\n"
        );
    }

    private static bool CompletePurchase(
        Terminal terminal,
        TerminalNode receiptNode,
        int amount,
        int totalCost
    )
    {
        // Leave vanilla's path unchanged when credits are insufficient.
        if (terminal.groupCredits < totalCost)
            return true;

        // The drone cap is checked again right before spawning.
        if (amount > MaxDrones - DroneRegistry.Count)
        {
            LoadResult(terminal, $"You can have at most {MaxDrones} drones at once.\n\n");
            return false;
        }

        if (!TrySpawnPurchasedDrones(
            amount,
            out List<DroneController> spawned,
            out string error
        ))
        {
            LoadResult(terminal, $"The drone could not be purchased: {error}\n\n");
            return false;
        }

        // Credits are deducted only after every drone has spawned, and they are synced with the
        // unchanged dropship count.
        terminal.groupCredits -= totalCost;
        terminal.SyncGroupCreditsClientRpc(
            terminal.groupCredits,
            terminal.numberOfItemsInDropship
        );
        DroneFleetSave.CommitPurchase(spawned);
        DockGrant.EnsureDockUnlocked("first drone bought");
        // The receipt shown is the node passed in by the prefix.
        terminal.LoadNewNode(receiptNode);
        return false;
    }

    private static string PaidForADockAlreadyGiven(
        Terminal terminal,
        int droneIndex,
        int newGroupCredits
    )
    {
        // Rejects an order that paid the dock-inclusive price after the dock
        // was already granted.
        if (
            DockGrant.NextDroneIncludesDock
            || DockGrant.BaseDronePrice < 0
            || !TryGetPriceInputs(
                terminal,
                droneIndex,
                out int currentPrice,
                out int salePercent
            )
        )
            return null;

        // Prices one drone at the dock-inclusive listed price and at the normal price under the
        // same sale. The order is refused only when these differ and it spent at least the dock
        // price.
        int paidForDock = PurchasePricing.BatchCost(
            DockPricing.ListedPrice(DockGrant.BaseDronePrice, true),
            salePercent,
            1
        );
        int exactNormalPrice = PurchasePricing.BatchCost(
            DockGrant.BaseDronePrice,
            salePercent,
            1
        );
        // The subtraction is done in long so an extreme newGroupCredits cannot overflow it.
        long spentByOrder = (long) terminal.groupCredits - newGroupCredits;
        return paidForDock > exactNormalPrice && spentByOrder >= paidForDock
            ? "the dock price was paid, but the crew already has the dock"
            : null;
    }

    private static bool TrySpawnPurchasedDrones(
        int amount,
        out List<DroneController> spawned,
        out string error
    )
    {
        spawned = new List<DroneController>();
        // Nothing spawns until the saved fleet is ready.
        if (!DroneFleetSave.Ready)
        {
            error = "The saved fleet is still loading or cannot be read. Check the host log.";
            return false;
        }

        for (int i = 0; i < amount; i++)
        {
            DroneController drone = DroneSpawner.SpawnOnShip(
                out error
            );
            // All or nothing: a failed spawn despawns the drones this call already spawned, and
            // error keeps the spawner's reason.
            if (drone == null)
            {
                foreach (DroneController partial in spawned)
                    partial.DespawnFromServer();
                return false;
            }
            spawned.Add(drone);
        }
        error = null;
        return true;
    }

    private static bool TryGetPriceInputs(
        Terminal terminal,
        int itemIndex,
        out int creditsWorth,
        out int salePercent
    )
    {
        creditsWorth = 0;
        salePercent = 0;
        // Both arrays are bounds-checked at itemIndex; on failure both outputs stay 0.
        if (
            terminal.buyableItemsList == null
            || itemIndex < 0
            || itemIndex >= terminal.buyableItemsList.Length
            || terminal.itemSalesPercentages == null
            || itemIndex >= terminal.itemSalesPercentages.Length
            || terminal.buyableItemsList[itemIndex] == null
        )
            return false;

        creditsWorth = terminal.buyableItemsList[itemIndex].creditsWorth;
        salePercent = terminal.itemSalesPercentages[itemIndex];
        return true;
    }

    private static int GetPurchaseCost(
        Terminal terminal,
        int itemIndex,
        int amount
    )
    {
        if (!TryGetPriceInputs(terminal, itemIndex, out int creditsWorth, out int salePercent))
            return int.MaxValue;
        int cost = PurchasePricing.BatchCost(creditsWorth, salePercent, amount);
        // A negative batch cost is treated as invalid.
        return cost >= 0 ? cost : int.MaxValue;
    }

    private static bool TryGetMinimumOrderSpend(
        Terminal terminal,
        int[] items,
        out long minimumSpend
    )
    {
        minimumSpend = 0L;
        // Repeated indices are grouped so each line is priced once with its count, and the total
        // is summed in long. An unknown index or a negative line cost fails the whole order.
        foreach (IGrouping<int, int> line in items.GroupBy(index => index))
        {
            if (!TryGetPriceInputs(
                terminal,
                line.Key,
                out int creditsWorth,
                out int salePercent
            ))
                return false;
            long lineSpend = PurchasePricing.MinimumSpend(
                creditsWorth,
                salePercent,
                line.Count()
            );
            if (lineSpend < 0L)
                return false;
            minimumSpend += lineSpend;
        }
        return true;
    }

    private static bool TryGetDroneShopIndex(
        Terminal terminal,
        out int index
    )
    {
        // Takes the first item named LCDrone, ignoring case; index stays -1 when none is found.
        index = -1;
        if (terminal.buyableItemsList == null)
            return false;

        for (int i = 0; i < terminal.buyableItemsList.Length; i++)
        {
            Item item = terminal.buyableItemsList[i];
            if (
                item != null
                && string.Equals(
                    item.itemName,
                    DroneShopItemName,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                index = i;
                return true;
            }
        }
        return false;
    }

    private static void LoadResult(Terminal terminal, string text)
    {
        // A throwaway node with clearPreviousText replaces the screen with just the message.
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        terminal.LoadNewNode(node);
    }

    /// <summary>
    /// State passed from the BuyItemsServerRpc prefix to its postfix and finalizer for an order
    /// that mixes drones with other items.
    /// </summary>
    private sealed class PendingPurchase
    {
        internal readonly List<DroneController> Drones;
        internal readonly int ExpectedCredits;
        internal readonly int OrderedCountBefore;
        internal readonly int OtherItemCount;

        internal PendingPurchase(
            List<DroneController> drones,
            int expectedCredits,
            int orderedCountBefore,
            int otherItemCount
        )
        {
            Drones = drones;
            ExpectedCredits = expectedCredits;
            OrderedCountBefore = orderedCountBefore;
            OtherItemCount = otherItemCount;
        }
    }
}
