/*
 * Keeps a bounded, ordered list of log entries. Shared lines from drones, keyed by a nonzero drone
 * id and sequence, are inserted in per-drone sequence order; local lines are appended at the end.
 * After every add, TrimToCapacity drops entries from the front. Each dropped shared line raises
 * that drone's watermark in droppedUpTo, and AddShared checks that watermark so a late or repeated
 * line at or below it is refused. RemoveDrone and Clear reset the watermarks along with the
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LCDrone.Core;

/// <summary>
/// The bounded terminal scrollback. Shared lines carry a drone id and a
/// sequence number; local lines carry neither.
/// </summary>
public sealed class DroneLogView
{
    public const int LocalLineRoom = 30;
    public const int DefaultCapacity = 150;

    public DroneLogView(int capacity = DefaultCapacity)
    {
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity),
                "A drone log view needs room for at least one line.");
        }

        Capacity = capacity;
    }

    public int Capacity { get; }
    public int Count => entries.Count;

    /// <summary>Entries oldest to newest. Locals retain the output order.</summary>
    public DroneLogViewEntry[] Entries => entries.ToArray();

    /// <summary>The last entries in display order (oldest of those shown first).</summary>
    public DroneLogViewEntry[] GetLast(int count)
    {
        if (count <= 0)
        {
            return Array.Empty<DroneLogViewEntry>();
        }

        // Keeps the newest count entries in their stored order. With 150 entries and count 10 it
        // skips 140; a count above Count skips nothing and returns every entry.
        return entries
            .Skip(Math.Max(0, entries.Count - count))
            .ToArray();
    }

    /// <summary>
    /// Adds one line to a drone's log, in sequence order among that drone's
    /// lines, then trims the view to its capacity.
    /// </summary>
    /// <returns>False when the line was not added (unidentified, a duplicate or already trimmed).</returns>
    public bool AddShared(int droneId, uint sequence, DroneLogLine line)
    {
        // AddLocal stores lines with id 0 and sequence 0, so a shared line with either value zero
        // is refused here.
        if (droneId == 0 || sequence == 0u)
        {
            return false;
        }

        // A sequence at or below the highest one already trimmed for this drone is refused, even
        // though that line is no longer in view.
        if (droppedUpTo.TryGetValue(droneId, out var lowestKept) && sequence <= lowestKept)
        {
            return false;
        }

        // Find where it belongs rather than appending: a line can arrive out
        // of order, and entries from one drone stay in sequence order.
        var insertAt = entries.Count;
        // Only this drone's lines are compared, and the new line goes just before the first of
        // them with a higher sequence. With drone 2 holding 3 and 5, an arriving 4 lands before 5.
        // If no later line exists, insertAt stays at the end; other drones' lines keep their
        // places.
        for (int i = 0; i < entries.Count; i++)
        {
            var existing = entries[i];
            if (existing.DroneId != droneId) continue;
            if (existing.Sequence == sequence) return false;    // Already have it.
            if (existing.Sequence > sequence)
            {
                insertAt = i;
                break;
            }
        }

        // A line older than everything in a full view would be trimmed at once.
        if (insertAt == 0 && entries.Count >= Capacity) return false;

        entries.Insert(insertAt, new DroneLogViewEntry(droneId, sequence, line));
        TrimToCapacity();
        return true;
    }

    /// <summary>
    /// Appends a host-local line (an error, a reader's own acknowledgement).
    /// </summary>
    public void AddLocal(DroneLogLine line)
    {
        entries.Add(new DroneLogViewEntry(0, 0, line));
        TrimToCapacity();
    }

    /// <summary>The newest received line for one drone, if any remain in view.</summary>
    public DroneLogViewEntry? GetLastShared(int droneId)
    {
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            // Local entries also carry id 0, so asking for drone 0 returns null rather than a
            // local line.
            if (entries[i].DroneId == droneId && droneId != 0) return entries[i];
        }
        return null;
    }

    /// <summary>Drops a drone's lines and its watermark.</summary>
    public bool RemoveDrone(int droneId)
    {
        // The watermark is removed even when no entries match, so earlier-trimmed lines of this
        // drone can be added again. The result is true only for a nonzero id that had at least one
        // entry.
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
        // The oldest entry goes first; a trimmed shared line raises its
        // drone's watermark.
        while (entries.Count > Capacity)
        {
            var dropped = entries[0];
            entries.RemoveAt(0);
            if (!dropped.IsLocal)
            {
                // Only a higher sequence replaces the stored one, so the watermark never moves
                // down.
                if (!droppedUpTo.TryGetValue(dropped.DroneId, out var lowestKept) ||
                    dropped.Sequence > lowestKept)
                {
                    droppedUpTo[dropped.DroneId] = dropped.Sequence;
                }
            }
        }
    }

    /// <summary>
    /// Ordered oldest first; index 0 is what TrimToCapacity removes.
    /// </summary>
    private readonly List<DroneLogViewEntry> entries = new List<DroneLogViewEntry>();

    /// <summary>
    /// The per-drone sequence watermark for lines this view trimmed: AddShared
    /// refuses anything at or below it, so trimmed lines are not added back.
    /// </summary>
    private readonly Dictionary<int, uint> droppedUpTo = new Dictionary<int, uint>();
}
