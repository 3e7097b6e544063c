/*
 * Builds the player-facing text for scans: one scan's result lines, the per-room listing from a
 * RoomScanLog, the bonus-scrap lines, the cooldown message and an age label. ScanCommands reports
 * all lines but the last, so each list returned here holds at least one line.
 */
using System.Collections.Generic;
using System;

namespace LCDrone.Core.Scanning
{
    /// <summary>Turns scans into drone messages.</summary>
    public static class ScanText
    {
        public const string NothingScanned = "No rooms scanned yet this round.";
        public const string NoScanner = "This drone can't scan.";
        public static string NoScannerModule(int droneId) =>
            $"Drone {droneId} has no scanner.";
        /// <summary>
        /// The time is rounded up and never shown below 1: 1.5 s left shows as 2 s, and 0.2 s shows
        /// as 1 s.
        /// </summary>
        public static string Recharging(double secondsLeft) =>
            $"Scanner recharging ({Math.Max(1, (int)Math.Ceiling(secondsLeft))} s).";
        public const string BonusOnlyInRooms = "Bonus scrap only appears in rooms inside.";
        public const string NoBonusSpawner = "This drone can't spawn bonus scrap.";

        public static List<string> FormatResult(RoomScan scan)
        {
            string where = scan.IsInside ? $"Room {scan.Room}" : "Around the drone";
            // An empty scan gets one line. Otherwise there are two, and the second names the most
            // valuable item.
            if (scan.ScrapCount == 0)
                return new List<string> { $"{where}: no scrap." };
            return new List<string>
            {
                $"{where}: {Summary(scan)}.",
                $"Best: {scan.BestName} ({scan.BestValue}).",
            };
        }

        public static List<string> FormatRooms(RoomScanLog log)
        {
            if (log.Count == 0) return new List<string> { NothingScanned };
            // Every age is measured against this one clock reading, taken before the loop.
            double now = log.Now;
            var lines = new List<string> { "Scanned rooms (last scan):" };
            int scrap = 0, value = 0, empty = 0;
            // Rooms come out in ascending room number, since the log keeps them in a
            // SortedDictionary.
            foreach (var scan in log.Rooms)
            {
                // Empty rooms are only counted, not listed, and they add nothing to the totals.
                if (scan.ScrapCount == 0) { empty++; continue; }
                lines.Add($"r{scan.Room}: {Summary(scan)}, {Age(now - scan.Time)}");
                scrap += scan.ScrapCount;
                value += scan.TotalValue;
            }
            if (empty > 0)
                lines.Add(empty == 1 ? "1 room empty." : $"{empty} rooms empty.");
            // The totals cover only the rooms listed above, each at its last scan.
            lines.Add($"Total: {scrap} scrap, {value} value.");
            return lines;
        }

        public static string FoundBonus(BonusScrapFound found) =>
            $"Scan found a hidden {found.Name} ({found.Value})!";

        public static string BonusFailed(string error) =>
            "No bonus scrap: " + (error ?? "it couldn't be spawned.");

        public static string Age(double seconds)
        {
            // Anything under a minute, and NaN, reads as now. Longer ages are floored to whole
            // minutes, so 150 s reads 2m ago.
            if (double.IsNaN(seconds) || seconds < 60) return "now";
            return $"{(int)Math.Floor(seconds / 60)}m ago";
        }

        private static string Summary(RoomScan scan) =>
            $"{scan.ScrapCount} scrap, {scan.TotalValue} value, {scan.Pounds} lb";
    }
}
