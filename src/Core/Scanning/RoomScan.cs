/*
 * A scan's tally for one place is built by filtering scrap candidates through the selection rules
 * and the collect scope. The kept candidates are counted, their values and weights are summed, and
 * the most valuable one is remembered. The struct is immutable: RoomScanLog stores it per room and
 * ScanText formats it.
 */
using System.Collections.Generic;
using LCDrone.Core.Cargo;

namespace LCDrone.Core.Scanning
{
    /// <summary>What a scan found in one place: inside a room, or around
    /// the drone outside the facility.</summary>
    public readonly struct RoomScan
    {
        /// <summary>1-based room number, or 0 outside.</summary>
        public int Room { get; }
        public int ScrapCount { get; }
        public int TotalValue { get; }
        public int Pounds { get; }
        public string BestName { get; }
        public int BestValue { get; }
        public int DroneId { get; }
        public double Time { get; }

        public RoomScan(int room, int scrapCount, int totalValue, int pounds,
                        string bestName, int bestValue, int droneId, double time)
        {
            Room = room;
            ScrapCount = scrapCount;
            TotalValue = totalValue;
            Pounds = pounds;
            BestName = bestName;
            BestValue = bestValue;
            DroneId = droneId;
            Time = time;
        }

        public bool IsInside => Room > 0;

        public static RoomScan Of(IEnumerable<ScrapCandidate> candidates,
                                  CollectScope scope, int droneId, double time)
        {
            int count = 0, total = 0;
            float weight = 0;
            string best = null;
            int bestValue = 0;
            foreach (var candidate in candidates ?? System.Array.Empty<ScrapCandidate>())
            {
                // Only these three rejection results count, and any other result skips the
                // candidate before the scope test.
                var rejection = ScrapSelection.Check(candidate.Flags);
                // two-handed scrap and the docked apparatus still count for a scan
                bool scrap = rejection == ScrapRejection.None
                    || rejection == ScrapRejection.TwoHanded
                    || rejection == ScrapRejection.DockedApparatus;
                if (!scrap) continue;
                if (!scope.Contains(candidate.Room, candidate.Position)) continue;

                count++;
                // A negative value adds nothing to the total, but the candidate still counts and
                // still competes for best below.
                total += System.Math.Max(0, candidate.Value);
                // Weight is summed through CargoWeight.Extra and turned into pounds only once, at
                // the end.
                weight += CargoWeight.Extra(candidate.Weight);
                // The first counted candidate always becomes best, even at a negative value. A
                // later one replaces it only with a strictly higher value, so ties keep the
                // earlier item. For example, values 5, -3 and 8 give a total of 13 and a best of
                // 8.
                if (best == null || candidate.Value > bestValue)
                {
                    best = candidate.Name;
                    bestValue = candidate.Value;
                }
            }

            // With no counted candidates, BestName stays null and BestValue stays 0.
            return new RoomScan(scope.Room, count, total,
                CargoWeight.ToPounds(weight), best, bestValue, droneId, time);
        }
    }
}
