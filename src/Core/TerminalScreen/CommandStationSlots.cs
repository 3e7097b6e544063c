/*
 * Maps Command Station unlockable names to slot indices 0 to 2, matching names case-insensitively.
 * It also decides which slot a purchase should offer, using per-slot owned and stored flags.
 * Callers pass owned and stored lists of equal length, and slots are checked against owned.Count.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.TerminalScreen;

public static class CommandStationSlots
{
    public const int Count = 3;
    public const string BuyNextText = "Type 'buy command station' for the next Command Station.";

    public static readonly IReadOnlyList<string> Names = ["Command Station", "Command Station 2", "Command Station 3"];

    public static string AllOwnedText => string.Format("The crew already has all {0} Command Stations.", Count);

    public static int SlotOf(string unlockableName)
    {
        if (unlockableName == null)
            return -1;
        for (int i = 0; i < Names.Count; i++)
        {
            if (string.Equals(Names[i], unlockableName, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    public static int NextUnowned(IReadOnlyList<bool> owned)
    {
        for (int i = 0; i < owned.Count; i++)
        {
            if (!owned[i])
                return i;
        }
        return -1;
    }

    /// <summary>
    /// A slot is offered when it is owned and in storage, or when it is the first unowned slot. For
    /// example, owned [true,false,false] with nothing stored offers only slot 1.
    /// </summary>
    public static bool IsOffered(int slot, IReadOnlyList<bool> owned, IReadOnlyList<bool> stored)
    {
        if (slot < 0 || slot >= owned.Count)
            return false;
        return (owned[slot] && stored[slot]) || slot == NextUnowned(owned);
    }

    /// <summary>
    /// Returns the slot to send the buyer to instead, or -1. An owned, stored slot comes first;
    /// otherwise the next unowned slot, unless that is the slot asked for.
    /// </summary>
    public static int RedirectFrom(int slot, IReadOnlyList<bool> owned, IReadOnlyList<bool> stored)
    {
        if (slot < 0 || slot >= owned.Count || (owned[slot] && stored[slot]))
            return -1;
        for (int i = 0; i < owned.Count; i++)
        {
            if (owned[i] && stored[i])
                return i;
        }
        int next = NextUnowned(owned);
        return next != slot ? next : -1;
    }
}
