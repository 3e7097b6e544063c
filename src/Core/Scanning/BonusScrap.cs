using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core.Scanning;

public readonly struct BonusScrapOption
{
    public int Index { get; }
    public int Rarity { get; }
    public int MinValue { get; }
    public int MaxValue { get; }
    /// <summary>
    /// Float division keeps halves: min 10 and max 15 give 12.5.
    /// </summary>
    public float AverageValue => (MinValue + MaxValue) / 2f;

    public BonusScrapOption(int index, int rarity, int minValue, int maxValue)
    {
        Index = index;
        Rarity = rarity;
        MinValue = minValue;
        MaxValue = maxValue;
    }
}

public readonly struct BonusScrapFound
{
    public string Name { get; }
    public int Value { get; }

    public BonusScrapFound(string name, int value)
    {
        // A null or blank name is shown as "item".
        Name = string.IsNullOrWhiteSpace(name) ? "item" : name;
        Value = value;
    }
}

public static class BonusScrap
{
    // Share of the scrap types, cheapest first, that the bonus is usually drawn from
    public const double LowMidShare = 0.6;

    // Chance that the bonus is drawn from all scrap types instead, whatever their value
    public const double AnyItemChance = 0.1;

    /// <summary>
    /// Picks one of the scannable scrap types, weighted by rarity, and rolls its value
    /// (stock rules: random between min and max, scaled by the day's multiplier).
    /// </summary>
    public static bool TryPick(IReadOnlyList<BonusScrapOption> options, float valueMultiplier, Random random,
        out BonusScrapOption picked, out int value)
    {
        picked = default;
        value = 0;

        // Types with rarity 0 or less, or with max below min, can never be picked. If none are
        // left, this returns false.
        BonusScrapOption[] pool = (options ?? Array.Empty<BonusScrapOption>())
            .Where(o => o.Rarity > 0 && o.MaxValue >= o.MinValue)
            .ToArray();

        if (pool.Length == 0)
        {
            return false;
        }

        // On 90% of rolls only the cheapest 60% by average value take part, rounded up and at
        // least one. For example, 7 types gives ceil(4.2) = 5. Ties are ordered by Index so the
        // cut stays stable.
        if (random.NextDouble() >= AnyItemChance)
        {
            int take = Math.Max(1, (int)Math.Ceiling(pool.Length * LowMidShare));
            pool = pool.OrderBy(o => o.AverageValue).ThenBy(o => o.Index).Take(take).ToArray();
        }

        picked = PickWeighted(pool, random);

        // The upper bound of Random.Next is exclusive, so MaxValue itself is never rolled unless
        // min equals max.
        int rawValue = picked.MaxValue > picked.MinValue
            ? random.Next(picked.MinValue, picked.MaxValue)
            : picked.MinValue;

        // Truncated, then raised to at least 1. For example, 45 × 1.5 gives 67.
        value = Math.Max(1, (int)(rawValue * valueMultiplier));
        return true;
    }

    private static BonusScrapOption PickWeighted(BonusScrapOption[] pool, Random random)
    {
        // Every rarity in the pool is positive, so total is at least 1. With rarities 3 and 1,
        // rolls 0–2 pick the first type and a roll of 3 picks the second.
        int total = pool.Sum(o => o.Rarity);
        int roll = random.Next(total);

        foreach (BonusScrapOption option in pool)
        {
            roll -= option.Rarity;
            if (roll < 0)
            {
                return option;
            }
        }

        return pool[pool.Length - 1];
    }
}
