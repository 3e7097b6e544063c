using System.Collections.Generic;

namespace LCDrone.Core.Navigation
{
    /// <summary>Decides whether another automatic opening of one door is allowed.</summary>
    public sealed class DoorAttempts<TDoor>
    {
        /// <summary>
        /// Up to three recorded openings are allowed. The TryBegin that follows the third opening
        /// gives up.
        /// </summary>
        public const int MaxClosedAgain = 3;

        private readonly Dictionary<TDoor, int> opened = new Dictionary<TDoor, int>();
        private readonly HashSet<TDoor> givenUp = new HashSet<TDoor>();

        public bool IsGivenUp(TDoor door)
        {
            return givenUp.Contains(door);
        }

        /// <summary>Call only when no working is already in progress for this door.</summary>
        public DoorAttempt TryBegin(TDoor door)
        {
            if (givenUp.Contains(door))
                return DoorAttempt.GivenUp;

            int count;
            // A door never opened reads as 0.
            opened.TryGetValue(door, out count);
            if (count < MaxClosedAgain)
                return DoorAttempt.Allowed;

            // Giving up is permanent until Clear. GaveUp is returned once, and GivenUp after that.
            givenUp.Add(door);
            return DoorAttempt.GaveUp;
        }

        /// <summary>The door actually opened after working for it.</summary>
        public void RecordOpened(TDoor door)
        {
            int count;
            opened.TryGetValue(door, out count);
            opened[door] = count + 1;
        }

        /// <summary>Forgets every door, so each may be tried again.</summary>
        public void Clear()
        {
            opened.Clear();
            givenUp.Clear();
        }
    }
}
