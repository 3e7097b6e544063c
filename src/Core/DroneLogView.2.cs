using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core
{
    /// <summary>
    /// One line in a <see cref="DroneLogView"/>.
    /// </summary>
    public readonly struct DroneLogViewEntry
    {
        public DroneLogViewEntry(int droneId, uint sequence, DroneLogLine line)
        {
            DroneId = droneId;
            Sequence = sequence;
            Line = line;
        }

        public int DroneId { get; }
        public uint Sequence { get; }
        public DroneLogLine Line { get; }

        /// <summary>
        /// True for a line added locally rather than sent by a drone.
        /// </summary>
        public bool IsLocal => DroneId == 0;

        public override string ToString() => IsLocal ? "(local) " + Line : "[" + DroneId + "] #" + Sequence + " " + Line;
    }

    /// <summary>
    /// A capped log of drone chat lines, each drone's lines kept in sequence order, plus local lines.
    /// </summary>
    public sealed class DroneLogView
    {
        public const int LocalLineRoom = 30;

        /// <summary>
        /// Room used when no capacity is given.
        /// </summary>
        public const int DefaultCapacity = 150;

        private readonly List<DroneLogViewEntry> entries = new List<DroneLogViewEntry>();
        /// <summary>
        /// Per drone, the highest sequence trimmed off the front of the log. Lines at or below it
        /// are refused, so a trimmed line can't come back in.
        /// </summary>
        private readonly Dictionary<int, uint> droppedUpTo = new Dictionary<int, uint>();

        public DroneLogView(int capacity = DefaultCapacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "A drone log view needs room for at least one line.");
            }

            Capacity = capacity;
        }

        /// <summary>
        /// How many lines the log keeps before the oldest falls off.
        /// </summary>
        public int Capacity { get; }

        /// <summary>
        /// How many lines are there to read.
        /// </summary>
        public int Count => entries.Count;

        /// <summary>
        /// Returns a copy, so changing the array doesn't touch the log.
        /// </summary>
        public DroneLogViewEntry[] Entries => entries.ToArray();

        /// <summary>
        /// A count larger than the log returns every line, and zero or a negative count returns
        /// none.
        /// </summary>
        public DroneLogViewEntry[] GetLast(int count) =>
            count <= 0 ? Array.Empty<DroneLogViewEntry>() : entries.Skip(Math.Max(0, entries.Count - count)).ToArray();

        /// <summary>
        /// Files a line a drone sent, in sequence order, so a late one still lands in its place.
        /// A repeated sequence from the same drone, or one already trimmed away, is not put in.
        /// </summary>
        public bool AddShared(int droneId, uint sequence, DroneLogLine line)
        {
            // Drone id 0 and sequence 0 are what local lines carry, so a drone can't send either.
            if (droneId == 0 || sequence == 0)
            {
                return false;
            }

            if (droppedUpTo.TryGetValue(droneId, out uint trimmedTo) && sequence <= trimmedTo)
            {
                return false;
            }

            // Lines from other drones and local lines don't decide the place. The line goes before
            // this drone's first higher sequence, or at the end if it has none.
            var index = entries.Count;
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.DroneId != droneId)
                {
                    continue;
                }

                if (entry.Sequence == sequence)
                {
                    return false;
                }

                if (entry.Sequence > sequence)
                {
                    index = i;
                    break;
                }
            }

            // In a full log, a line placed at the front would be the first one trimmed. It is
            // refused here and doesn't move the trim mark.
            if (index == 0 && entries.Count >= Capacity)
            {
                return false;
            }

            entries.Insert(index, new DroneLogViewEntry(droneId, sequence, line));
            TrimToCapacity();
            return true;
        }

        public void AddLocal(DroneLogLine line)
        {
            entries.Add(new DroneLogViewEntry(0, 0, line));
            TrimToCapacity();
        }

        public DroneLogViewEntry? GetLastShared(int droneId)
        {
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                // Drone id 0 never matches, so a local line is never returned.
                if (entries[i].DroneId == droneId && droneId != 0)
                {
                    return entries[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Forgets a drone's lines and how far its lines had been trimmed.
        /// </summary>
        public bool RemoveDrone(int droneId)
        {
            // The trim mark goes even when no lines are held. The result only says whether lines
            // were removed, and is always false for id 0.
            droppedUpTo.Remove(droneId);
            return droneId != 0 && entries.RemoveAll(entry => entry.DroneId == droneId) > 0;
        }

        public void Clear()
        {
            entries.Clear();
            droppedUpTo.Clear();
        }

        private void TrimToCapacity()
        {
            // Oldest lines go first, whether they are local or shared.
            while (entries.Count > Capacity)
            {
                var dropped = entries[0];
                entries.RemoveAt(0);
                if (dropped.IsLocal)
                {
                    continue;
                }

                // Keeps the highest sequence trimmed so far for each drone.
                if (!droppedUpTo.TryGetValue(dropped.DroneId, out var highest) || dropped.Sequence > highest)
                {
                    droppedUpTo[dropped.DroneId] = dropped.Sequence;
                }
            }
        }
    }
}
