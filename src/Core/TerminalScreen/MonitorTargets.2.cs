/*
 * Resolves a typed monitor target to an index into the given name list, or -1. Find normalizes the
 * text and tries, in order, a drone number shortcut, an exact name, a full Drone n name, then a
 * name prefix of at least MinPrefixLength characters. The drone forms map an id to an index
 * through the caller's findDroneIndex callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LCDrone.Core.Commands;

namespace LCDrone.Core.TerminalScreen;

public static class MonitorTargets
{
    public const int MinPrefixLength = 3;

    public static string GetDroneTargetName(int droneId)
        => $"Drone {droneId}";

    public static int Find(IReadOnlyList<string> names, string typed, Func<int, int> findDroneIndex)
    {
        if (names == null)
        {
            return -1;
        }

        string text = NameMatch.Normalize(typed);
        if (text.Length == 0)
        {
            return -1;
        }

        // The shortcut runs before exact matching, so a bare number or short drone prefix always
        // goes to findDroneIndex, even if a name equals that text.
        if (TryGetDroneShortcut(text, out int shortcutDrone))
        {
            return findDroneIndex(shortcutDrone);
        }

        int exact = NameMatch.FindExact(names, text);
        if (exact >= 0)
        {
            return exact;
        }

        if (TryGetFullDroneName(text, out int droneId))
        {
            return findDroneIndex(droneId);
        }

        return NameMatch.FindByPrefix(names, text, MinPrefixLength);
    }

    private static bool TryGetFullDroneName(string text, out int droneId)
    {
        const string Prefix = "drone ";
        // Text without the prefix yields an empty string, which fails to parse.
        string number = text.StartsWith(Prefix, StringComparison.Ordinal) ? text.Substring(Prefix.Length) : "";
        return int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out droneId) && droneId >= 1;
    }

    private static bool TryGetDroneShortcut(string text, out int droneId)
    {
        string number = ReservedWords.IsShortDronePrefix(text) ? text.Substring(1) : text;
        return int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out droneId) && droneId >= 1;
    }
}
