/*
 * Models a level's price as credits plus optional item requirements. CreditsCostRule is the
 * IUpgradeCostRule that prices level n at basePrice(definition) times n, with no items.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades;

/// <summary>One item an upgrade level needs: a ship item, by name, and a count.</summary>
public readonly struct UpgradeItemRequirement
{
    public UpgradeItemRequirement(string itemName, int count)
    {
        ItemName = itemName;
        Count = count;
    }

    public string ItemName { get; }
    public int Count { get; }
}

/// <summary>What one upgrade level costs: credits and optional ship items.</summary>
public sealed class UpgradeCost
{
    public UpgradeCost(int credits, IReadOnlyList<UpgradeItemRequirement> items = null)
    {
        // Negative credits are stored as 0.
        Credits = Math.Max(0, credits);
        // A null list becomes a shared empty array, so callers can read Items.Count without a null
        // check.
        Items = items ?? NoItems;
    }

    public int Credits { get; }

    /// <summary>Item requirements a rule may ask for. Credits-only costs give none.</summary>
    public IReadOnlyList<UpgradeItemRequirement> Items { get; }

    private static readonly IReadOnlyList<UpgradeItemRequirement> NoItems =
        Array.Empty<UpgradeItemRequirement>();
}

/// <summary>
/// The default rule: a level costs the configured base price times the level.
/// </summary>
public sealed class CreditsCostRule : IUpgradeCostRule
{
    private readonly Func<UpgradeDefinition, int> basePrice;

    public CreditsCostRule(Func<UpgradeDefinition, int> basePrice)
    {
        this.basePrice = basePrice ?? throw new ArgumentNullException(nameof(basePrice));
    }

    public UpgradeCost GetCost(UpgradeDefinition definition, int level)
    {
        // With a base price of 200, level 3 costs 600. Level 0 or below is priced as level 1, and
        // a negative base as 0. The product is computed as a long and held at int.MaxValue.
        var credits = (long)Math.Max(0, basePrice(definition)) * Math.Max(1, level);
        return new UpgradeCost(credits > int.MaxValue ? int.MaxValue : (int)credits);
    }
}
