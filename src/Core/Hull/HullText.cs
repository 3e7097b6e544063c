namespace LCDrone.Core.Hull
{
    /// <summary>
    /// The hull's player-facing words: hover tips, status lines and chat lines.
    /// </summary>
    public static class HullText
    {
        /// <summary>Hover tip of the drone's body when its reset charges ran out.</summary>
        public const string NoChargesTip = "No reset charges left: repair it with weed killer";

        /// <summary>Hover tip of the drone's body when it is healthy.</summary>
        public const string OperationalTip = "Drone operational";

        /// <summary>Segments of the repair tip's health bar.</summary>
        public const int HealthBarWidth = 10;

        public const string TeleportStarted = "Teleporting to the ship.";

        public const string ReceiverKeptCargo = "The receiver kept the cargo. Drop it with drop all.";

        /// <summary>The drone's charges as words: "1 charge left" at one, "n charges left" from two, "no charges left" at zero.</summary>
        public static string ChargesLeft(int charges)
        {
            // Negative counts read as zero.
            if (charges <= 0)
                return "no charges left";
            return charges == 1 ? "1 charge left" : $"{charges} charges left";
        }

        /// <summary>The reset control's hover text: the health after the reset and the charge count, then the control.</summary>
        public static string ResetTip(int maxHealth, int health, int charges, int resetHealthBonus = 0)
        {
            // Shows the health the reset would give, not the current health: max 12, health 0 and
            // two charges read "Reset drone (5/12 HP, 2 charges left) : [LMB]".
            return "Reset drone (" +
                $"{DroneHull.HealthAfterReset(maxHealth, health, resetHealthBonus)}/{maxHealth} HP, {ChargesLeft(charges)})" +
                " : [LMB]";
        }

        /// <summary>The status line: health and reset charges, and for a disabled drone how to bring it back.</summary>
        public static string StatusLine(int health, int maxHealth, int charges, bool disabled, int maxCharges = 3)
        {
            // maxCharges defaults to 3, the value of DroneHull.BaseMaxResetCharges; a hull with
            // another tank size must pass its own.
            string line =
                $"Health: {health}/{maxHealth} HP, reset charges: {charges}/{maxCharges}.";
            if (!disabled)
                return line;
            // With no charges the reset button can't help, so only weed killer is offered.
            return charges <= 0
                ? line + $" Disabled: no reset charges left, repair it to {maxHealth} HP with weed killer."
                : line + $" Disabled: use the reset button on the drone, or repair it to {maxHealth} HP.";
        }

        /// <summary>The player's on-site reset, after the charge is spent.</summary>
        public static string ResetDone(int health, int maxHealth, int charges) =>
            $"Reset to {health}/{maxHealth} HP ({ChargesLeft(charges)}).";

        /// <summary>A fixed-width "[######----]" value bar.</summary>
        public static string Bar(int value, int max, int width)
        {
            // Widths below 1 become 1.
            if (width < 1) width = 1;
            // The value is clamped to 0..max so the bar never exceeds its width, and long keeps
            // value × width from overflowing. Division floors: 7 of 12 at width 10 fills 5, giving
            // "[#####-----]". A zero or negative max draws an empty bar.
            int filled = max <= 0 ? 0 : (int)((long)Clamp(value, 0, max) * width / max);
            return "[" + new string('#', filled) + new string('-', width - filled) + "]";
        }

        /// <summary>One drone's repair tip: the hull's health, then the reset tank toward full.</summary>
        public static string RepairTip(
            int droneId,
            int health,
            int maxHealth,
            int charges,
            bool disabled,
            bool bottleEmpty,
            int maxCharges = 3)
        {
            string reading;
            bool full = false;
            // Health is shown before charges, the same order in which DroneHull.RepairStep
            // restores them.
            if (health < maxHealth)
            {
                reading = $"{health}/{maxHealth} HP {Bar(health, maxHealth, HealthBarWidth)}";
                if (disabled)
                    reading += $", off until {maxHealth} HP";
            }
            else if (charges < maxCharges)
            {
                // The bar width equals the tank size, so each segment is one charge: 2 of 3 reads
                // "[##-]".
                reading = $"reset charges {charges}/{maxCharges} {Bar(charges, maxCharges, maxCharges)}";
            }
            else
            {
                reading = "fully repaired";
                full = true;
            }
            string tip = $"Drone {droneId}: {reading}";
            // A fully repaired drone with an empty bottle needs nothing said.
            return bottleEmpty && !full ? tip + " (weed killer empty)" : tip;
        }

        private static int Clamp(int value, int min, int max) =>
            value < min ? min : value > max ? max : value;

        /// <summary>Chat line when a teleport has brought the drone to the ship.</summary>
        public static string TeleportDone(int charges) =>
            "Teleported to the ship (" + ChargesLeft(charges) + ").";

        /// <summary>Chat line when the teleport receiver brought the drone to the ship as the ship left.</summary>
        public static string ReceiverSaved(string where, int charges) =>
            $"Was {where} when the ship left; the teleport receiver brought it to the ship ({ChargesLeft(charges)}).";

        /// <summary>Chat line when that catch fails, so the loss is never silent.</summary>
        public static string ReceiverFailed(bool noCharges) =>
            noCharges
                ? "the teleport receiver had no reset charge to use, and this drone was lost."
                : "the teleport receiver couldn't bring it back, and this drone was lost.";

        /// <summary>
        /// Why a teleport action was refused; null when there is no line for it.
        /// </summary>
        public static string TeleportRefused(TeleportRefusal refusal) => refusal switch
        {
            TeleportRefusal.NoCharges => "Teleport refused: no reset charges left. Repair the drone with weed killer.",
            TeleportRefusal.AlreadyOnShip => "Teleport refused: the drone is already on the ship.",
            TeleportRefusal.NoReceiver => "Teleport refused: this drone has no teleport receiver. Buy one: module buy receiver",
            _ => null,
        };

        /// <summary>Chat line for a "reset" press refused because the drone has no charges left.</summary>
        public static string ResetRefusedNoCharges(int droneId) =>
            $"Drone {droneId} has no reset charges left. Repair it with weed killer.";
    }

    /// <summary>
    /// The repair spray's reach and aim. Angles arrive as plain floats, measured off the view
    /// direction.
    /// </summary>
    public static class RepairAim
    {
        /// <summary>Repair reaches drones within this many meters.</summary>
        public const float Range = 5f;

        /// <summary>Repair reaches drones within this angle of the aim.</summary>
        public const float ConeAngle = 40f;

        /// <summary>True exactly when a point at <paramref name="distance"/> meters and <paramref name="angle"/> degrees off aim counts as hit.</summary>
        public static bool InReach(float distance, float angle) =>
            distance >= 0f && distance < Range && angle >= 0f && angle < ConeAngle;

        /// <summary>Among several drones under the same aim, the one to repair: the one closest to the aim, ties to the nearer.</summary>
        public static bool IsBetter(float angle, float distance, float bestAngle, float bestDistance) =>
            angle < bestAngle || (angle == bestAngle && distance < bestDistance);
    }

    /// <summary>
    /// The repair spray's bookkeeping: progress toward the next repair step and the spray idle
    /// grace, against the engine clock.
    /// </summary>
    public sealed class RepairTimer
    {
        /// <summary>Seconds without spraying before the banked progress is dropped.</summary>
        public const float Grace = 2f;

        private float progress;
        /// <summary>
        /// Negative infinity makes a fresh timer count as long past the grace, so a tick without
        /// spraying clears progress at once.
        /// </summary>
        private float lastSprayed = float.NegativeInfinity;

        /// <summary>Seconds of spraying banked toward the next step; zero once spraying stopped for longer than the grace window.</summary>
        public float Progress => progress;

        /// <summary>
        /// Bookkeeping for one tick; returns whether a repair step is due. Spraying banks
        /// <paramref name="deltaTime"/> toward <paramref name="stepTime"/>; without spraying,
        /// progress is dropped once the grace window has passed.
        /// </summary>
        public bool Update(bool sprayed, float now, float deltaTime, float stepTime)
        {
            // A zero step time means nothing is left to repair, so progress is dropped.
            if (stepTime <= 0)
            {
                progress = 0;
                return false;
            }
            if (!sprayed)
            {
                // Within the grace window the banked progress is kept.
                if (now - lastSprayed > Grace)
                    progress = 0;
                return false;
            }
            // Stamped before the due check, so the grace window runs from the last spraying tick.
            lastSprayed = now;
            // A zero or negative delta adds nothing.
            if (deltaTime > 0)
                progress += deltaTime;
            if (progress < stepTime)
                return false;
            // The excess carries into the next step: with a 1 s step and 1.3 s banked, 0.3 s
            // remains.
            progress -= stepTime;
            // At most one step per tick: an excess worth another step is dropped.
            if (progress >= stepTime)
                progress = 0;
            return true;
        }

        /// <summary>Zeroes the progress and forgets the last spray.</summary>
        public void Reset()
        {
            progress = 0;
            lastSprayed = float.NegativeInfinity;
        }
    }

    /// <summary>
    /// The teleport's bookkeeping: the delayed send, counted in seconds against the engine
    /// clock.
    /// </summary>
    public sealed class TeleportTimer
    {
        /// <summary>The delay between the button and the actual send.</summary>
        public const float Delay = 3f;

        /// <summary>
        /// Only meaningful while IsPending is true.
        /// </summary>
        private float dueAt;

        /// <summary>True between the button and the send; the button does nothing in that window, so the second press can't restart the count.</summary>
        public bool IsPending { get; private set; }

        /// <summary>
        /// The order decides which refusal wins: being on the ship beats a missing receiver, which
        /// beats zero charges. On the ship with no charges reads AlreadyOnShip.
        /// </summary>
        private static TeleportRefusal RefusalFor(
            bool onShip,
            int resetCharges,
            bool receiverMissing) =>
            onShip
                ? TeleportRefusal.AlreadyOnShip
                : receiverMissing
                    ? TeleportRefusal.NoReceiver
                    : resetCharges > 0
                        ? TeleportRefusal.None
                        : TeleportRefusal.NoCharges;

        /// <summary>Gate reading only: never starts the pending state.</summary>
        public static TeleportRefusal Check(
            bool onShip,
            int resetCharges,
            bool receiverMissing = false) =>
            RefusalFor(onShip, resetCharges, receiverMissing);

        /// <summary>
        /// One command's gate and pending start. The charges are checked, not spent.
        /// <paramref name="now"/> is the engine clock at command time; returns the refusal
        /// (<see cref="TeleportRefusal.None"/> when accepted).
        /// </summary>
        public TeleportRefusal TryStart(
            float now,
            bool onShip,
            int resetCharges,
            bool receiverMissing = false)
        {
            // Checked before the gate, so a second press reports AlreadyPending even if the
            // drone's state has changed since.
            if (IsPending)
                return TeleportRefusal.AlreadyPending;

            TeleportRefusal refusal = RefusalFor(onShip, resetCharges, receiverMissing);
            if (refusal != TeleportRefusal.None)
                return refusal;

            IsPending = true;
            // A start at 10 s is due at 13 s.
            dueAt = now + Delay;
            return TeleportRefusal.None;
        }

        /// <summary>
        /// The due check: true exactly once when the delay has elapsed, closing the pending
        /// window.
        /// </summary>
        public bool TakeDue(float now)
        {
            // Due at exactly dueAt. A true return clears IsPending, so the next call returns
            // false.
            if (!IsPending || now < dueAt)
                return false;
            IsPending = false;
            return true;
        }

        /// <summary>Closes the pending window. Returns whether there was one.</summary>
        public bool Cancel()
        {
            // After the first call, repeated calls return false.
            bool wasPending = IsPending;
            IsPending = false;
            return wasPending;
        }
    }
}
