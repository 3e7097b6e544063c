/*
 * Keeps one operator's chosen interior floor as a 0-based index, where -1 means following the
 * target's own floor. TryCycle and TrySelect both check the current map through TryGetFloorCount
 * and fill a message for display, whether they succeed or fail. TryGetYOffset converts the stored
 * index into the height difference between the target's floor and the chosen floor. It finds the
 * target's floor within FloorTolerance and reads both floors' heights from the map.
 */
using UnityEngine;

namespace LCDrone.Mapping;

/// <summary>
/// Per-operator floor selection for the interior monitor: which floor the drone
/// feed shows when it isn't simply following the drone's own altitude.
/// </summary>
/// <remarks>
/// A fresh instance starts in auto mode (<see cref="Selected"/> of -1), following
/// the floor the target is on. <see cref="TryCycle"/> starts on the target's
/// current floor and steps from there, <see cref="TrySelect"/> jumps straight to
/// a 1-based number. Every change reports the 1-based floor it selected, ready
/// for display.
/// <para>
/// <see cref="TryGetYOffset"/> turns the selection into the vertical offset
/// between the target's floor and the selected floor.
/// </para>
/// <para>
/// <see cref="Reset"/> returns to auto mode.
/// </para>
/// </remarks>
internal sealed class MonitorFloor
{
    /// <summary>
    /// How far off a floor's own height a position can be and still count as on
    /// that floor.
    /// </summary>
    private const float FloorTolerance = 2.5f;

    /// <summary>Selected floor index (0-based), or -1 when following the drone's floor.</summary>
    internal int Selected { get; private set; } = -1;

    /// <summary>
    /// Steps to the next floor up, or the next floor down when <paramref name="upward"/>
    /// is false: from the drone's own floor when in auto mode, wrapping at either end.
    /// Returns false (and sets a message) when there are no floors to show.
    /// </summary>
    internal bool TryCycle(Vector3? targetPosition, out string message, bool upward = true)
    {
        // On success the map is non-null and holds at least one floor; on failure the message
        // already explains why.
        if (!TryGetFloorCount(out InteriorMap map, out int floorCount, out message))
        {
            return false;
        }

        // With a single floor, stepping in either direction lands on index 0, so the index is set
        // directly with a clearer message.
        if (floorCount == 1)
        {
            Selected = 0;
            message = "Showing floor 1 of 1 (only floor available).";
            return true;
        }

        // In auto mode the target's current floor becomes the starting point. If it can't be
        // found, current stays -1 and the fallback below applies.
        int current = Selected;
        if (current < 0 && targetPosition.HasValue
            && map.TryGetFloorAtPosition(targetPosition.Value, FloorTolerance, out int floor))
        {
            current = floor;
        }

        // Coming from auto mode, the drone's own floor is the first step: up to
        // the floor above it, or down to the floor below it.
        int step = upward ? 1 : -1;
        // Used when neither a selection nor the target's floor is known: cycling up starts at the
        // bottom floor, cycling down at the top floor.
        int fallback = upward ? 0 : floorCount - 1;
        // Adding floorCount keeps the left operand non-negative when stepping down from 0. With 3
        // floors, current 0 stepping down gives (0+3-1)%3 = 2, and current 2 stepping up gives
        // (2+3+1)%3 = 0.
        Selected = current < 0 ? fallback : (current + floorCount + step) % floorCount;
        message = $"Showing floor {Selected + 1} of {floorCount}.";
        return true;
    }

    /// <summary>
    /// Pins the feed to a 1-based floor number, counting from the bottom.
    /// Returns false (and sets a message) when it's out of range or there are
    /// no floors at all.
    /// </summary>
    internal bool TrySelect(int floorNumber, out string message)
    {
        if (!TryGetFloorCount(out InteriorMap _, out int floorCount, out message))
        {
            return false;
        }

        // The argument is 1-based, so with 4 floors only 1 to 4 are accepted; 0 and negatives are
        // rejected as well.
        if (floorNumber < 1 || floorNumber > floorCount)
        {
            message = $"Floor must be between 1 and {floorCount}.";
            return false;
        }

        // Stored 0-based to match the map's floor indices; the message keeps the 1-based number.
        Selected = floorNumber - 1;
        message = $"Showing floor {floorNumber} of {floorCount}.";
        return true;
    }

    /// <summary>
    /// Returns to auto mode. Reports whether anything changed, so callers can
    /// skip announcing a reset that was a no-op.
    /// </summary>
    internal bool Reset()
    {
        // Already in auto mode, so false lets the caller stay silent.
        if (Selected < 0)
        {
            return false;
        }

        Selected = -1;
        return true;
    }

    /// <summary>
    /// The vertical offset that shows the selected floor instead of the floor
    /// containing the target, or false when no floor is selected, the map isn't
    /// available, the target isn't inside a known floor, or the two floors share
    /// a height.
    /// </summary>
    internal bool TryGetYOffset(Vector3 targetPosition, out float offset)
    {
        offset = 0f;

        InteriorMap? map = MapService.Map;
        // Any missing piece leaves offset at 0 and returns false, so the caller draws the target's
        // own floor.
        if (Selected < 0 || map is null || !map.IsValid
            || !map.TryGetFloorAtPosition(targetPosition, FloorTolerance, out int targetFloor)
            || !map.TryGetFloorHeight(targetFloor, out float targetHeight)
            || !map.TryGetFloorHeight(Selected, out float selectedHeight))
        {
            return false;
        }

        offset = selectedHeight - targetHeight;
        // Floors within 0.01 units of each other count as the same height. For example, a target
        // floor at height 0 and a selected floor at 4 give an offset of 4 and return true.
        // Selecting the target's own floor gives about 0, returns false and leaves that tiny value
        // in offset.
        return Mathf.Abs(offset) > 0.01f;
    }

    private static bool TryGetFloorCount(out InteriorMap map, out int count, out string message)
    {
        map = MapService.Map;
        count = 0;
        if (map is null || !map.IsValid)
        {
            message = "The interior map isn't ready.";
            return false;
        }

        count = map.FloorCount;
        if (count == 0)
        {
            message = "No interior floors were found.";
            return false;
        }

        // Empty string on success, so the out parameter is always assigned.
        message = "";
        return true;
    }
}
