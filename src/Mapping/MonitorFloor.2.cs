using UnityEngine;

namespace LCDrone.Mapping
{
    /// Tracks which interior floor is selected for display, and how far a position
    /// has to be shifted to be shown on that floor.
    internal sealed class MonitorFloor
    {
        /// How far from a floor a position may be and still count as on it.
        private const float FloorTolerance = 2.5f;

        /// The selected floor, -1 while none is selected.
        internal int Selected { get; private set; } = -1;

        /// Moves to the next floor in the cycle. With nothing selected yet, the cycle
        /// starts from the floor the target position is on, when there is one.
        internal bool TryCycle(Vector3? targetPosition, out string? message)
        {
            if (!TryGetFloorCount(out var map, out var floors, out message))
            {
                return false;
            }

            // With a single floor the result is always index 0, whatever was selected before.
            if (floors == 1)
            {
                Selected = 0;
                message = "Showing floor 1 of 1 (only floor available).";
                return true;
            }

            var current = Selected;
            // The target's floor seeds the cycle only while nothing is selected, and the shown
            // floor is then the one after it. For example, with 3 floors and the target on index
            // 1, Selected becomes 2 ("floor 3 of 3"), and the next press wraps to 0.
            if (current < 0 && targetPosition.HasValue && map!.TryGetFloorAtPosition(targetPosition.Value, FloorTolerance, out var floor))
            {
                current = floor;
            }

            Selected = current < 0 ? 0 : (current + 1) % floors;
            message = $"Showing floor {Selected + 1} of {floors}.";
            return true;
        }

        internal bool TrySelect(int floorNumber, out string? message)
        {
            if (!TryGetFloorCount(out _, out var floors, out message))
            {
                return false;
            }

            // floorNumber is 1-based, while Selected is 0-based.
            if (floorNumber < 1 || floorNumber > floors)
            {
                message = $"Floor must be between 1 and {floors}.";
                return false;
            }

            Selected = floorNumber - 1;
            message = $"Showing floor {floorNumber} of {floors}.";
            return true;
        }

        /// <summary>
        /// Returns whether a selection was actually dropped.
        /// </summary>
        internal bool Reset()
        {
            if (Selected < 0)
            {
                return false;
            }

            Selected = -1;
            return true;
        }

        /// How far a position has to be moved vertically to be drawn on the selected
        /// floor rather than its own. False when no shift is needed or possible.
        internal bool TryGetYOffset(Vector3 targetPosition, out float offset)
        {
            offset = 0f;
            var map = MapService.Map;
            if (Selected < 0
                || map == null
                || !map.IsValid
                || !map.TryGetFloorAtPosition(targetPosition, FloorTolerance, out var own)
                || !map.TryGetFloorHeight(own, out var ownHeight)
                || !map.TryGetFloorHeight(Selected, out var selectedHeight))
            {
                return false;
            }

            // For example, a selected floor height of 12 and an own height of 4 give an offset of
            // 8.
            offset = selectedHeight - ownHeight;
            // Shifts of 0.01 or less count as none, so a position already on the selected floor
            // gives false.
            return Mathf.Abs(offset) > 0.01f;
        }

        private static bool TryGetFloorCount(out InteriorMap? map, out int count, out string? message)
        {
            map = MapService.Map;
            count = 0;
            if (map == null || !map.IsValid)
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

            // The message is empty on success; callers set their own text afterwards.
            message = "";
            return true;
        }
    }
}
