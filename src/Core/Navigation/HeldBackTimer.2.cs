namespace LCDrone.Core.Navigation
{
    /// <summary>Decides when a directive has held the drone back for long enough to count as it giving up.</summary>
    /// <remarks>
    /// A gap between updates longer than <see cref="MaxGap"/> ends the hold, so time spent while
    /// updates were not running does not count as being held back.
    /// </remarks>
    public sealed class HeldBackTimer
    {
        /// <summary>Squared speed under which the drone counts as held back.</summary>
        public const float HeldBackSpeedSqr = 0.05f;

        /// <summary>How long a directive may hold the drone at its current speed before it counts as
        /// giving up.</summary>
        public const float HeldBackTime = 0.5f;

        /// <summary>A longer gap than this was not consecutive: the hold is over rather than
        /// merely untested.</summary>
        public const float MaxGap = 0.5f;

        /// <summary>
        /// -1 means no hold is running, so now must never be negative. The first Update always
        /// passes the gap test.
        /// </summary>
        private float since = -1f;
        private float lastUpdate = float.NegativeInfinity;

        /// <returns>True once the hold has lasted HeldBackTime seconds.</returns>
        public bool Update(float now, float speedSqr)
        {
            // A long gap between updates is not a consecutive held-back spell.
            if (now - lastUpdate > MaxGap)
                since = -1f;
            lastUpdate = now;

            // A squared speed of 0.05 is roughly 0.22 units per second.
            if (speedSqr >= HeldBackSpeedSqr)
            {
                since = -1f;
                return false;
            }

            if (since < 0f)
                since = now;
            // Example: slow updates at 0, 0.2, 0.4 and 0.5 return true at 0.5. A 0.6 gap between
            // them would restart the hold.
            return now - since >= HeldBackTime;
        }

        /// <summary>
        /// lastUpdate is kept, so the gap rule still applies on the next update.
        /// </summary>
        public void Reset()
        {
            since = -1f;
        }
    }
}
