/*
 * Decides how a monitor list's selection reacts when one entry is removed, returning an action and
 * the selection index to use afterwards.
 */
namespace LCDrone.Core.TerminalScreen
{
    public static class MonitorRemoval
    {
        public static MonitorRemovalAction Plan(int removedIndex, int selectedIndex, int countAfter, out int index)
        {
            index = selectedIndex;
            if (removedIndex < 0 || countAfter <= 0 || selectedIndex < 0)
                return MonitorRemovalAction.None;
            if (removedIndex < selectedIndex)
            {
                // An entry removed before the selection shifts it down one; removing 1 with 4
                // selected keeps the same entry at index 3.
                index = selectedIndex - 1;
                return MonitorRemovalAction.KeepSelection;
            }
            // Removing the selected entry shows whatever slid into its slot, if any; removing the
            // last entry or one after the selection changes nothing.
            if (removedIndex == selectedIndex && selectedIndex < countAfter)
                return MonitorRemovalAction.ShowNext;
            return MonitorRemovalAction.None;
        }
    }
}
