using System.Collections.Generic;
using Dawn;
using Dusk;
using LCDrone.Core.TerminalScreen;
using UnityEngine;

namespace LCDrone.TerminalScreen;

/// <summary>
/// Tracks which Command Station unlockables are owned or stored and decides which one the store offers.
/// </summary>
internal static class CommandStationShop
{
	private static TerminalNode allOwnedNode;
	private static TerminalNode buyNextNode;

	/// <summary>Resolves the live unlockables list entry for each slot (-1 when not registered).</summary>
	internal static bool TryGetSlots(out int[] ids, out bool[] owned, out bool[] stored)
	{
		// Three slots; slots with no registered unlockable default to owned with id -1.
		ids = new int[3];
		owned = new bool[3];
		stored = new bool[3];
		for (int i = 0; i < ids.Length; i++)
		{
			ids[i] = -1;
			owned[i] = true;
		}
		StartOfRound round = StartOfRound.Instance;
		List<UnlockableItem> unlockables =
			round != null && round.unlockablesList != null ? round.unlockablesList.unlockables : null;
		// Without a round or unlockables list the defaults are returned with false.
		if (unlockables == null) return false;
		bool any = false;
		for (int i = 0; i < unlockables.Count; i++)
		{
			UnlockableItem unlockable = unlockables[i];
			int slot = CommandStationSlots.SlotOf(unlockable?.unlockableName);
			// Only the first unlockable matching a slot counts; duplicates are ignored.
			if (slot < 0 || ids[slot] >= 0) continue;
			ids[slot] = i;
			// Bought or unlocked from the start both count as owned.
			owned[slot] = unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked;
			stored[slot] = unlockable.inStorage;
			any = true;
		}
		return any;
	}

	internal static bool IsOffered(int slot)
	{
		return TryGetSlots(out _, out bool[] owned, out bool[] stored) &&
		       CommandStationSlots.IsOffered(slot, owned, stored);
	}

	internal static TerminalNode RefusalNode()
	{
		// The "all owned" text needs resolved slots with none unowned; otherwise the buy-next hint
		// is shown.
		bool allOwned = TryGetSlots(out _, out bool[] owned, out _) && CommandStationSlots.NextUnowned(owned) < 0;
		return allOwned ? Node(ref allOwnedNode, "LCDroneCommandStationsAllOwned", CommandStationSlots.AllOwnedText) : Node(ref buyNextNode, "LCDroneCommandStationBuyNext",
			"Type 'buy command station' for the next Command Station.");
	}

	private static TerminalNode Node(ref TerminalNode node, string name, string text)
	{
		// Each node is created once and cached, so its text is fixed at first use.
		if (node == null)
		{
			node = ScriptableObject.CreateInstance<TerminalNode>();
			node.name = name;
			node.displayText = text + "\n\n";
			node.clearPreviousText = true;
		}
		return node;
	}
}

/// <summary>Shows a Command Station slot in the store only while that slot is offered.</summary>
public sealed class LCDroneCommandStationStorePredicate : DuskTerminalPredicate
{
	[SerializeField]
	private int slot;

	public override void Register(NamespacedKey namespacedKey)
	{
	}

	public override TerminalPurchaseResult CanPurchase()
	{
		// A slot that is not offered is hidden, and a purchase attempt gets the refusal node.
		return CommandStationShop.IsOffered(slot)
			? TerminalPurchaseResult.Success()
			: TerminalPurchaseResult.Hidden().SetFailNode(CommandStationShop.RefusalNode());
	}
}

/// <summary>Prices a slot with the cost of its source definition, or a fixed price without one.</summary>
public sealed class LCDroneCommandStationPricingStrategy : DuskPricingStrategy
{
	private const int FallbackPrice = 250;

	[SerializeField]
	private DuskUnlockableDefinition source;

	public override void Register(NamespacedKey id)
	{
	}

	public override int Provide()
	{
		// Configured cost wins, then the definition's cost; no source gives 250.
		return source == null ? FallbackPrice : source.Config?.Cost?.Value ?? source.Cost;
	}
}
