/*
 * Decides pickability in two layers: flag-only checks per pickup kind (scrap, equipment, tow) that
 * share CheckCommon, and candidate checks that add hold contents, a skip list, scope and weight.
 * Pick runs the candidate check over a scan and keeps the best accepted item, plus a count of the
 * too-heavy ones and the best of those. Within each layer, the first failing check decides the
 * rejection that is returned.
 */
using System.Collections.Generic;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Which of the discovered candidates the drone may pick up.
///
/// Split in two: <see cref="Check(ScrapItemFlags)"/> only asks about the item itself, while
/// the scope/hold check adds where it is and how full the drone is.
/// </summary>
public static class ScrapSelection
{
    /// <summary>
    /// Scrap needs the Scrap flag; everything after that is shared with equipment.
    /// </summary>
    public static ScrapRejection Check(ScrapItemFlags flags)
    {
        if ((flags & ScrapItemFlags.Scrap) == 0)
        {
            return ScrapRejection.NotScrap;
        }

        return CheckCommon(flags);
    }

    /// <summary>
    /// True when an item passes the flag checks for any pickup kind, or is scrap rejected only
    /// for being two-handed or a docked apparatus.
    /// </summary>
    public static bool IsFindable(ScrapItemFlags flags)
    {
        // Scrap rejected only for being two-handed or docked still counts as found; e.g. a
        // two-handed item fails Check but IsFindable is true.
        var asScrap = Check(flags);
        return asScrap == ScrapRejection.None
            || asScrap == ScrapRejection.TwoHanded
            || asScrap == ScrapRejection.DockedApparatus
            || CheckEquipment(flags) == ScrapRejection.None
            || CheckTow(flags) == ScrapRejection.None;
    }

    /// <summary>Two-handed items only; normal scrap must not match.</summary>
    public static ScrapRejection CheckTow(ScrapItemFlags flags)
    {
        // Tow accepts items flagged Scrap or Equipment, then also requires TwoHanded.
        if ((flags & (ScrapItemFlags.Scrap | ScrapItemFlags.Equipment)) == 0)
        {
            return ScrapRejection.NotScrap;
        }

        var common = CheckCommon(flags, allowTwoHanded: true);
        if (common != ScrapRejection.None)
        {
            return common;
        }

        return (flags & ScrapItemFlags.TwoHanded) == 0 ? ScrapRejection.NotTowable : ScrapRejection.None;
    }

    public static ScrapRejection Check(ScrapItemFlags flags, PickupKind kind)
    {
        // Any kind other than Equipment or Tow, Scrap included, uses the scrap check.
        return kind switch
        {
            PickupKind.Equipment => CheckEquipment(flags),
            PickupKind.Tow => CheckTow(flags),
            _ => Check(flags),
        };
    }

    /// <summary>Ground equipment only; normal scrap must not match.</summary>
    public static ScrapRejection CheckEquipment(ScrapItemFlags flags)
    {
        if ((flags & ScrapItemFlags.Equipment) == 0)
        {
            return ScrapRejection.NotEquipment;
        }

        return CheckCommon(flags);
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit is returned: an item that is both held and
    /// two-handed reports Taken, not TwoHanded.
    /// </summary>
    private static ScrapRejection CheckCommon(ScrapItemFlags flags, bool allowTwoHanded = false)
    {
        // Both grab flags must be set.
        if ((flags & ScrapItemFlags.Grabbable) == 0 || (flags & ScrapItemFlags.GrabbableToEnemies) == 0)
        {
            return ScrapRejection.NotGrabbable;
        }

        if ((flags & (ScrapItemFlags.Held | ScrapItemFlags.HeldByEnemy | ScrapItemFlags.HeldByPlayerOnServer
                      | ScrapItemFlags.Pocketed)) != 0)
        {
            return ScrapRejection.Taken;
        }

        if ((flags & ScrapItemFlags.InShip) != 0)
        {
            return ScrapRejection.InShip;
        }

        if ((flags & (ScrapItemFlags.Deactivated | ScrapItemFlags.UsedUp)) != 0)
        {
            return ScrapRejection.Unusable;
        }

        // Docked apparatus is rejected even when allowTwoHanded is set, so tow rejects it too.
        if ((flags & ScrapItemFlags.DockedApparatus) != 0)
        {
            return ScrapRejection.DockedApparatus;
        }

        if (!allowTwoHanded && (flags & ScrapItemFlags.TwoHanded) != 0)
        {
            return ScrapRejection.TwoHanded;
        }

        return ScrapRejection.None;
    }

    /// <summary>The flag checks plus carried, skipped, scope and weight.</summary>
    public static ScrapRejection Check(in ScrapCandidate candidate, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped = null)
    {
        return CheckCandidate(in candidate, scope, hold, skipped, PickupKind.Scrap);
    }

    public static ScrapRejection CheckEquipment(in ScrapCandidate candidate, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped = null)
    {
        return CheckCandidate(in candidate, scope, hold, skipped, PickupKind.Equipment);
    }

    public static ScrapRejection CheckTow(in ScrapCandidate candidate, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped = null)
    {
        return CheckCandidate(in candidate, scope, hold, skipped, PickupKind.Tow);
    }

    private static ScrapRejection CheckCandidate(in ScrapCandidate candidate, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped, PickupKind kind)
    {
        // The order matters for counting: an item reaches TooHeavy only after passing the flags,
        // carried, skipped and scope checks, so Pick's tooHeavy counts only items that would
        // otherwise have been taken.
        var byFlags = Check(candidate.Flags, kind);
        if (byFlags != ScrapRejection.None)
        {
            return byFlags;
        }

        if (hold.Contains(candidate.Id))
        {
            return ScrapRejection.Carried;
        }

        if (skipped != null && skipped.Contains(candidate.Id))
        {
            return ScrapRejection.Skipped;
        }

        if (!scope.Contains(candidate.Room, candidate.Position))
        {
            return ScrapRejection.OutOfScope;
        }

        // Tow ignores weight and only fails while something is already being towed.
        if (kind == PickupKind.Tow)
        {
            return hold.IsTowing ? ScrapRejection.TowFull : ScrapRejection.None;
        }

        return hold.Fits(candidate.Weight) ? ScrapRejection.None : ScrapRejection.TooHeavy;
    }

    public static ScrapPick Pick(IEnumerable<ScrapCandidate> candidates, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped = null)
    {
        return Pick(candidates, scope, hold, skipped, PickupKind.Scrap);
    }

    public static ScrapPick PickEquipment(IEnumerable<ScrapCandidate> candidates, CollectScope scope,
        CargoHold hold, ICollection<ulong> skipped = null)
    {
        return Pick(candidates, scope, hold, skipped, PickupKind.Equipment);
    }

    public static ScrapPick PickTow(IEnumerable<ScrapCandidate> candidates, CollectScope scope,
        CargoHold hold, ICollection<ulong> skipped = null)
    {
        return Pick(candidates, scope, hold, skipped, PickupKind.Tow);
    }

    private static ScrapPick Pick(IEnumerable<ScrapCandidate> candidates, CollectScope scope, CargoHold hold,
        ICollection<ulong> skipped, PickupKind kind)
    {
        var found = false;
        var best = default(ScrapCandidate);
        var tooHeavy = 0;
        ScrapCandidate? bestTooHeavy = null;

        // Null candidates give Found false and zero too-heavy items.
        if (candidates == null)
        {
            return new ScrapPick(false, best, tooHeavy);
        }

        foreach (var candidate in candidates)
        {
            var why = CheckCandidate(in candidate, scope, hold, skipped, kind);
            // Too-heavy items never become Best; they are counted, and the best of them is tracked
            // with the same ordering.
            if (why == ScrapRejection.TooHeavy)
            {
                tooHeavy++;
                if (!bestTooHeavy.HasValue || IsBetter(in candidate, bestTooHeavy.Value))
                {
                    bestTooHeavy = candidate;
                }
                continue;
            }

            if (why != ScrapRejection.None)
            {
                continue;
            }

            if (!found || IsBetter(in candidate, in best))
            {
                best = candidate;
                found = true;
            }
        }

        // When Found is false, Best is the default struct, so callers check Found first.
        return new ScrapPick(found, best, tooHeavy, bestTooHeavy);
    }

    /// <summary>
    /// Higher Value wins; on a tie, the smaller CargoWeight.Extra of the weight wins, then the
    /// lower Id. Example: two items of value 50 with equal Extra go to the lower Id, so with
    /// distinct ids the winner doesn't depend on scan order.
    /// </summary>
    private static bool IsBetter(in ScrapCandidate a, in ScrapCandidate b)
    {
        if (a.Value != b.Value)
        {
            return a.Value > b.Value;
        }

        var aHand = CargoWeight.Extra(a.Weight);
        var bHand = CargoWeight.Extra(b.Weight);
        if (aHand != bHand)
        {
            return aHand < bHand;
        }

        return a.Id < b.Id;
    }
}
