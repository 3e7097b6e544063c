using System;
using System.Collections.Generic;

namespace LCDrone.Core;

/// <summary>
///     One drone log line as displayed, numbered so a reader can ask for "the lines after the last one I have".
/// </summary>
public readonly struct DroneLogEntry
{
    /// <summary>Position in the display, starting at 1.</summary>
    public uint Sequence { get; }

    /// <summary>The line itself.</summary>
    public DroneLogLine Line { get; }

    public DroneLogEntry(uint sequence, DroneLogLine line)
    {
        Sequence = sequence;
        Line = line;
    }

    public override string ToString()
    {
        // For example: "#12 [Info] Left the dock."
        return $"#{Sequence} {Line}";
    }
}

/// <summary>
///     The last lines the drone appended to its display, in order, so clients can rebuild it and the host can confirm
///     they did.
/// </summary>
/// <remarks>
///     <para>Unity free, like DroneLogLine: tested as plain C#.</para>
/// </remarks>
public sealed class DroneLogBuffer
{
    /// <summary>
    ///     How many lines are kept by default.
    /// </summary>
    public const int DefaultCapacity = 30;

    private readonly List<DroneLogEntry> entries = new List<DroneLogEntry>();

    public int Capacity { get; }

    public int Count => entries.Count;

    /// <summary>Sequence of the newest kept line, 0 while there are none (the first line is number 1).</summary>
    public uint LastSequence { get; private set; }

    public DroneLogBuffer(int capacity = DefaultCapacity)
    {
        // A capacity of zero or less throws, rather than building a buffer that keeps nothing.
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "A drone log buffer needs room for at least one line.");
        }

        Capacity = capacity;
    }

    /// <summary>
    ///     Every kept line, oldest first. The instance returned is a copy ready to send, so a reader never holds a list
    ///     the next append changes.
    /// </summary>
    public DroneLogEntry[] Entries => entries.ToArray();

    /// <summary>Records one line and gives it its number. Appending past <see cref="Capacity" /> forgets the oldest.</summary>
    public uint Append(DroneLogLine line)
    {
        // Numbered before trimming, and numbers restart only after Clear, so a reader's last seen
        // sequence stays meaningful after old lines are dropped.
        LastSequence++;
        entries.Add(new DroneLogEntry(LastSequence, line));

        int excess = entries.Count - Capacity;
        if (excess > 0)
        {
            entries.RemoveRange(0, excess);
        }

        return LastSequence;
    }

    /// <summary>Forgets every line and starts numbering over.</summary>
    public void Clear()
    {
        entries.Clear();
        // The next append is numbered 1 again, so a reader holding a higher sequence sees the
        // numbers go backwards.
        LastSequence = 0;
    }

    /// <summary>
    ///     Splits source lines into consecutive batches of at most <paramref name="maxCharacters" /> of text each, in
    ///     order. A batch never holds more than one line when that line alone is longer than the limit, so a single
    ///     oversized line is still delivered rather than dropped.
    /// </summary>
    /// <remarks>
    ///     Splitting on whole lines (never inside one) keeps each batch self describing; the receiver learns which
    ///     window it was shown from the sequence of the first line, not from the count.
    /// </remarks>
    public static List<DroneLogEntry[]> SplitIntoBatches(IEnumerable<DroneLogEntry> source, int maxCharacters)
    {
        List<DroneLogEntry[]> batches = new List<DroneLogEntry[]>();
        List<DroneLogEntry> current = new List<DroneLogEntry>();
        int currentCharacters = 0;

        foreach (DroneLogEntry entry in source ?? Array.Empty<DroneLogEntry>())
        {
            // A null text counts as zero characters.
            int length = entry.Line.Text?.Length ?? 0;
            // With a limit of 10 and lengths 6, 6 and 12, the batches are [6], [6] and [12]. An
            // empty batch always takes the next line, however long.
            if (current.Count > 0 && currentCharacters + length > maxCharacters)
            {
                batches.Add(current.ToArray());
                current.Clear();
                currentCharacters = 0;
            }

            current.Add(entry);
            currentCharacters += length;
        }

        // A null or empty source gives an empty list, not one empty batch.
        if (current.Count > 0)
        {
            batches.Add(current.ToArray());
        }

        return batches;
    }
}
