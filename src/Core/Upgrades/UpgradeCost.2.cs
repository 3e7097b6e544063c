using System;
using System.Collections.Generic;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// An item an upgrade level asks for besides credits.
    /// </summary>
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

    /// <summary>
    /// What one upgrade level costs.
    /// </summary>
    public sealed class UpgradeCost
    {
        private static readonly IReadOnlyList<UpgradeItemRequirement> NoItems = Array.Empty<UpgradeItemRequirement>();

        public UpgradeCost(int credits, IReadOnlyList<UpgradeItemRequirement> items = null)
        {
            // A negative price becomes 0.
            Credits = Math.Max(0, credits);
            // Items is never null, so callers can read Count directly.
            Items = items ?? NoItems;
        }

        public int Credits { get; }
        public IReadOnlyList<UpgradeItemRequirement> Items { get; }
    }

    /// <summary>
    /// Prices each level at the upgrade's base price times the level, in credits only.
    /// </summary>
    public sealed class CreditsCostRule : IUpgradeCostRule
    {
        private readonly Func<UpgradeDefinition, int> basePrice;

        public CreditsCostRule(Func<UpgradeDefinition, int> basePrice)
        {
            // A null pricing function is refused here rather than on the first price asked.
            this.basePrice = basePrice ?? throw new ArgumentNullException(nameof(basePrice));
        }

        public UpgradeCost GetCost(UpgradeDefinition definition, int level)
        {
            // A level under 1 is priced as level 1. The product is worked out in long: base 100 at
            // level 3 costs 300.
            var credits = (long)Math.Max(0, basePrice(definition)) * Math.Max(1, level);
            // A price too large for an int is held at int.MaxValue.
            return new UpgradeCost(credits > int.MaxValue ? int.MaxValue : (int)credits);
        }
    }
}
