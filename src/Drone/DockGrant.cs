/*
 * Finds the dock unlockable by a case-insensitive name match in the round's unlockables list, and
 * uses its list index as the unlock id. On the host, EnsureDockUnlocked unlocks it through a
 * delegate to a private StartOfRound method, resolved once by reflection, and then tells clients
 * through the buy RPC. Whether the dock is owned (either flag) drives pricing:
 * NextDroneIncludesDock stays true while the dock exists unowned, and RefreshDronePrice copies the
 * strategy's price into the item.
 */
using Dawn;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone
{
    internal static class DockGrant
    {
        internal const string UnlockableName = "LCDock";

        /// <summary>
        /// False when the dock isn't registered, so a missing dock never counts as included.
        /// </summary>
        internal static bool NextDroneIncludesDock =>
            TryGetDock(out _, out UnlockableItem dock) && !IsOwned(dock);

        /// <summary>
        /// Leaves creditsWorth unchanged if the item is null or no pricing strategy has registered
        /// yet.
        /// </summary>
        internal static void RefreshDronePrice(Item droneItem)
        {
            LCDroneDronePricingStrategy pricing = LCDroneDronePricingStrategy.Instance;
            if (droneItem != null && pricing != null)
                droneItem.creditsWorth = pricing.Provide();
        }

        /// <summary>
        /// -1 means no pricing strategy has registered.
        /// </summary>
        internal static int BaseDronePrice =>
            LCDroneDronePricingStrategy.Instance?.BasePrice ?? -1;

        // Host only. No-op once owned or when the unlock method is missing.
        internal static void EnsureDockUnlocked(string why)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer) return;

            if (!TryGetDock(out int dockId, out UnlockableItem dock))
            {
                Plugin.Logger.LogWarning("The drone dock isn't registered, so no dock was given ("
                    + why + "). Rebuild the asset bundle.");
                return;
            }

            // Checked before the delegate, so an owned dock returns quietly even when the unlock
            // method is missing.
            if (IsOwned(dock)) return;
            if (unlockShipObject == null)
            {
                Plugin.Logger.LogError("Can't unlock the drone dock: StartOfRound.UnlockShipObject wasn't found.");
                return;
            }

            // The RPC carries the terminal's current credits. Without a terminal the local unlock
            // still runs but clients get no RPC.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            unlockShipObject(round, dockId);
            if (terminal != null) round.BuyShipUnlockableClientRpc(terminal.groupCredits, dockId);

            Plugin.Logger.LogInfo("Gave the crew the drone dock (" + why + ").");
        }

        private static bool IsOwned(UnlockableItem dock) =>
            dock.hasBeenUnlockedByPlayer || dock.alreadyUnlocked;

        internal static bool IsStored =>
            TryGetDock(out _, out UnlockableItem dock) && IsOwned(dock) && dock.inStorage;

        /// <summary>
        /// The first matching entry wins. For example, an entry named "lcdock" at index 7 gives id
        /// 7, which is the id passed to the unlock and to the RPC.
        /// </summary>
        private static bool TryGetDock(out int id, out UnlockableItem dock)
        {
            id = -1;
            dock = null;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null) return false;

            List<UnlockableItem> all = round.unlockablesList.unlockables;
            for (int index = 0; index < all.Count; index++)
            {
                UnlockableItem entry = all[index];
                if (entry == null || !string.Equals(entry.unlockableName, UnlockableName, StringComparison.OrdinalIgnoreCase)) continue;
                id = index;
                dock = entry;
                return true;
            }
            return false;
        }

        // There is no public wrapper, so resolve the private (int) overload once.
        private static readonly Action<StartOfRound, int> unlockShipObject = CreateUnlock();

        /// <summary>
        /// Returns null when the method isn't found or resolving it throws. EnsureDockUnlocked then
        /// logs an error instead of unlocking.
        /// </summary>
        private static Action<StartOfRound, int> CreateUnlock()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(StartOfRound), "UnlockShipObject", new[] { typeof(int) });
                return method == null ? null : AccessTools.MethodDelegate<Action<StartOfRound, int>>(method, null, true);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[LCDrone] Couldn't find StartOfRound.UnlockShipObject: {exception}");
                return null;
            }
        }
    }
}
