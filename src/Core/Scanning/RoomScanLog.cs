using System;
using System.Collections.Generic;

namespace LCDrone.Core.Scanning
{
    /// <summary>The rooms every scan found — the last result per room.</summary>
    public sealed class RoomScanLog
    {
        private readonly Func<double> clock;
        private readonly Random random;
        /// <summary>
        /// Keyed by room number, so each room keeps only its latest scan and lists in room order.
        /// </summary>
        private readonly SortedDictionary<int, RoomScan> rooms =
            new SortedDictionary<int, RoomScan>();
        /// <summary>
        /// Rooms whose bonus roll is spent this round; only Clear resets it.
        /// </summary>
        private readonly HashSet<int> bonusRolled = new HashSet<int>();

        public RoomScanLog(Func<double> clock = null, Random random = null)
        {
            if (clock == null)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Scan times only compare with times from this same clock.
                clock = () => watch.Elapsed.TotalSeconds;   // seconds since the log was made
            }
            this.clock = clock;
            this.random = random ?? new Random();
        }

        public double Now => clock();
        public IReadOnlyCollection<RoomScan> Rooms => rooms.Values;
        public int Count => rooms.Count;

        /// <summary>Outside the facility there is no room to record.</summary>
        public void Record(RoomScan scan)
        {
            // Outside scans (room 0) are never stored, so 'rooms' never lists them.
            if (scan.IsInside) rooms[scan.Room] = scan;
        }

        public bool TryGet(int room, out RoomScan scan) => rooms.TryGetValue(room, out scan);

        /// <summary>One roll a round per room — rescanning can't reroll it away.</summary>
        public bool BonusRolled(int room) => bonusRolled.Contains(room);

        public bool RollBonus(int room, double chance)
        {
            // A repeat roll returns false without drawing, so the random sequence isn't advanced
            // by rescans. Chance 0 never hits; chance 1 always does.
            if (room <= 0 || !bonusRolled.Add(room)) return false;
            return random.NextDouble() < chance;
        }

        /// <summary>A forced spawn ('debug scan') also uses the room's roll.</summary>
        public void ClaimBonus(int room)
        {
            if (room > 0) bonusRolled.Add(room);
        }

        /// <summary>Fresh round.</summary>
        public void Clear()
        {
            rooms.Clear();
            bonusRolled.Clear();
        }
    }
}
