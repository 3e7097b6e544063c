/*
 * Tracks, per door, how many times a drone opened it and which doors it has given up on. TryBegin
 * allows attempts while fewer than MaxClosedAgain opens are recorded. The first call after that
 * moves the door into givenUp and returns GaveUp once, and later calls return GivenUp. Clear
 * resets both collections.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Navigation;

/// <summary>
/// Per run bookkeeping for interior doors a drone has opened.
///
/// Each recorded open counts against the door; once it has been opened
/// <see cref="MaxClosedAgain"/> times, the next attempt gives it up for the
/// rest of the run. Keyed by the door itself.
/// </summary>
public sealed class DoorAttempts<TDoor>
{
    /// <summary>Opens tolerated before a door is considered hopeless for the run.</summary>
    public const int MaxClosedAgain = 3;

    private readonly Dictionary<TDoor, int> opened = new Dictionary<TDoor, int>();
    private readonly HashSet<TDoor> givenUp = new HashSet<TDoor>();

    /// <summary>Whether the door has been given up on for the rest of the run.</summary>
    public bool IsGivenUp(TDoor door) => givenUp.Contains(door);

    /// <summary>Start an attempt: <see cref="DoorAttempt.GaveUp"/> means the door was given up just now.</summary>
    public DoorAttempt TryBegin(TDoor door)
    {
        if (givenUp.Contains(door))
            return DoorAttempt.GivenUp;
        // A door not yet recorded reads as 0 opens. After three RecordOpened calls, the next
        // TryBegin gives the door up.
        opened.TryGetValue(door, out int count);
        if (count < MaxClosedAgain)
            return DoorAttempt.Allowed;
        givenUp.Add(door);
        return DoorAttempt.GaveUp;
    }

    /// <summary>Count one more open of this door.</summary>
    public void RecordOpened(TDoor door)
    {
        opened.TryGetValue(door, out int count);
        opened[door] = count + 1;
    }

    /// <summary>Forget every door.</summary>
    public void Clear()
    {
        opened.Clear();
        givenUp.Clear();
    }
}
