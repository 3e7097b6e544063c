/*
 * Resolves typed text to an index in a list of monitor target names, and resolves drone numbers
 * through the caller's findDroneIndex callback. Find tries a bare or short-prefixed drone number
 * first, then an exact name, then a full drone name, then a name prefix of at least
 * MinPrefixLength characters. It returns -1 when nothing matches.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Commands;

namespace LCDrone.Core.TerminalScreen
{
    public static class MonitorTargets
    {
        public const int MinPrefixLength = 3;

        public static string GetDroneTargetName(int droneId) => $"Drone {droneId}";

        public static int Find(IReadOnlyList<string> names, string typed, Func<int, int> findDroneIndex)
        {
            if (names == null)
                return -1;
            string normalized = NameMatch.Normalize(typed);
            if (normalized.Length == 0)
                return -1;
            // Number shortcuts are checked before names, so typing 3 goes to findDroneIndex(3)
            // before any name is compared.
            if (TryGetDroneShortcut(normalized, out int droneId))
                return findDroneIndex(droneId);
            int exact = NameMatch.FindExact(names, normalized);
            if (exact >= 0)
                return exact;
            if (TryGetFullDroneName(normalized, out droneId))
                return findDroneIndex(droneId);
            return NameMatch.FindByPrefix(names, normalized, MinPrefixLength);
        }

        private static bool TryGetFullDroneName(string text, out int droneId)
        {
            // Text without the drone prefix leaves an empty number, which fails the parse.
            string number = text.StartsWith("drone ", StringComparison.Ordinal) ? text.Substring("drone ".Length) : "";
            return int.TryParse(number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out droneId) && droneId >= 1;
        }

        private static bool TryGetDroneShortcut(string text, out int droneId)
        {
            string number = LCDrone.Core.Commands.ReservedWords.IsShortDronePrefix(text) ? text.Substring(1) : text;
            return int.TryParse(number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out droneId) && droneId >= 1;
        }
    }
}
