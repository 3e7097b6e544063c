using System;

namespace LCDrone.Core.Hull
{
    /// <summary>
    /// One repair step's outcome and the seconds until the next step is due (zero when there
    /// is nothing left to repair).
    /// </summary>
    public readonly struct RepairStepResult
    {
        public RepairStepResult(RepairOutcome outcome, float nextStepTime)
        {
            Outcome = outcome;
            NextStepTime = nextStepTime;
        }

        public RepairOutcome Outcome { get; }
        public float NextStepTime { get; }
        public bool Changed => Outcome != RepairOutcome.Nothing;
    }

    /// <summary>
    /// The drone's hull: hit points, reset charges, and a disabled state, as pure arithmetic —
    /// injury points arrive as plain ints and the methods answer plain values, so the whole
    /// feature runs in tests without an Unity instance.
    ///
    /// Hits draw health off the top; at 0 the hull is disabled and further hits do nothing.
    /// A disabled drone comes back by spending a reset charge, or by being repaired with weed
    /// killer up to full health. Repair restores one health point per step and, with health
    /// full, adds reset charges up to the tank's size.
    /// </summary>
    public sealed class DroneHull
    {
        /// <summary>Reset charges a drone starts with as its tank size.</summary>
        public const int BaseMaxResetCharges = 3;

        /// <summary>Hard ceiling on the hull's reset tank.</summary>
        public const int MaxResetChargesCap = 5;

        /// <summary>Percent of max health a reset charge gives back.</summary>
        public const int ResetHealthPercent = 40;

        /// <summary>Seconds of weed-killer spraying per health point restored.</summary>
        public const float HealthStepTime = 1f;

        /// <summary>Seconds of spraying per reset charge added to a full-health drone.</summary>
        public const float ChargeStepTime = 1.5f;

        public DroneHull(
            int maxHealth,
            int health,
            int resetCharges,
            bool disabled,
            int maxResetCharges = BaseMaxResetCharges,
            int resetHealthBonus = 0)
        {
            // MaxHealth and MaxResetCharges are set first because Health and ResetCharges are
            // clamped against them.
            MaxHealth = Math.Max(1, maxHealth);
            // The tank size stays within 0..MaxResetChargesCap, so asking for 8 gives 5.
            MaxResetCharges = Clamp(maxResetCharges, 0, MaxResetChargesCap);
            ResetHealthBonus = Math.Max(0, resetHealthBonus);
            Health = Clamp(health, 0, MaxHealth);
            ResetCharges = Clamp(resetCharges, 0, MaxResetCharges);
            // Zero health always means disabled, whatever the flag says. A disabled hull may still
            // hold health above zero.
            Disabled = disabled || Health == 0;
        }

        /// <summary>A fresh hull: full health, full tank, ready.</summary>
        public static DroneHull CreateNew(
            int maxHealth,
            int maxResetCharges = BaseMaxResetCharges,
            int resetHealthBonus = 0) =>
            new DroneHull(maxHealth, int.MaxValue, int.MaxValue, false, maxResetCharges, resetHealthBonus);

        public int Health { get; private set; }
        public int MaxHealth { get; private set; }
        public int ResetCharges { get; private set; }

        /// <summary>The reset tank's capacity.</summary>
        public int MaxResetCharges { get; private set; }

        /// <summary>Flat hull HP added to every reset's result, on top of <see cref="ResetHealthPercent"/>.</summary>
        public int ResetHealthBonus { get; private set; }
        public bool Disabled { get; private set; }

        /// <summary>The reset health bar: what one spent charge restores, capped by max.</summary>
        public int ResetHealth => ResetHealthFor(MaxHealth, ResetHealthBonus);

        public bool CanReset => Disabled && ResetCharges > 0;

        /// <summary>
        /// Seconds until the next repair step should be requested: one step per health point
        /// while repairing the hull, one per reset charge while health is full; zero when both
        /// are full.
        /// </summary>
        public float NextRepairStepTime =>
            Health < MaxHealth || Disabled
                ? HealthStepTime
                : ResetCharges >= MaxResetCharges ? 0f : ChargeStepTime;

        /// <summary>
        /// What one reset restores from <paramref name="maxHealth"/> plus a flat
        /// <paramref name="bonus"/> — the percent rounded up — at least 1 and never above that
        /// maximum.
        /// </summary>
        public static int ResetHealthFor(int maxHealth, int bonus = 0)
        {
            int max = Math.Max(1, maxHealth);
            // Summed as long so a large bonus can't overflow: max 12 with bonus 3 gives ceil(4.8)
            // + 3 = 8.
            long result = (long)PercentRoundedUp(max, ResetHealthPercent) + Math.Max(0, bonus);
            // At least 1, so a reset always lifts the drone above zero, and never above max: max
            // 10 with bonus 20 gives 10.
            return (int)Math.Min(Math.Max(result, 1), max);
        }

        /// <summary>
        /// One reset's resulting health from <paramref name="health"/>: at least one reset health
        /// bar, kept if higher, never above <paramref name="maxHealth"/>.
        /// </summary>
        public static int HealthAfterReset(int maxHealth, int health, int bonus = 0)
        {
            int max = Math.Max(1, maxHealth);
            // Current health wins when it is higher: with max 12, health 7 stays 7, while health 0
            // becomes 5.
            return Clamp(Math.Max(health, ResetHealthFor(max, bonus)), 1, max);
        }

        /// <summary>
        /// <paramref name="percent"/> percent of <paramref name="value"/>, rounded up and
        /// saturating at <see cref="int.MaxValue"/>.
        /// </summary>
        public static int PercentRoundedUp(int value, int percent)
        {
            // A zero or negative value or percent yields 0.
            if (value <= 0 || percent <= 0)
                return 0;
            long scaled = (long)value * percent;
            // Adding 99 before integer division rounds positive values up: 12 × 40 = 480 gives 5.
            long ceiling = (scaled + 99) / 100;
            return ceiling > int.MaxValue ? int.MaxValue : (int)ceiling;
        }

        /// <summary>
        /// Takes a hit. Returns true only on the transition that just disabled the drone, so
        /// the caller can fire the disable event exactly once. Hits on an already-disabled
        /// drone pass harmlessly (no health left to take). <paramref name="taken"/> is the
        /// health points actually removed — the honest number for a log line.
        /// </summary>
        public bool ApplyDamage(int amount, out int taken)
        {
            taken = 0;
            // Non-positive damage and hits on a disabled hull change nothing and report zero
            // taken.
            if (Disabled || amount <= 0)
                return false;

            // Overkill is not counted: with 3 health, a hit of 10 takes 3.
            taken = Math.Min(amount, Health);
            Health -= taken;
            if (Health > 0)
                return false;

            Disabled = true;
            return true;
        }

        /// <summary>The player's on-site reset: needs a disabled drone and a charge to spend; on success restores health (keeping a higher current reading) and clears disabled.</summary>
        public ResetResult TryReset()
        {
            // Checked before spending, so a working drone never loses a charge.
            if (!Disabled)
                return ResetResult.NotDisabled;
            if (!TrySpendCharge())
                return ResetResult.NoCharges;

            Health = HealthAfterReset(MaxHealth, Health, ResetHealthBonus);
            Disabled = false;
            return ResetResult.Done;
        }

        /// <summary>Spends one reset charge if there is one; returns whether a charge was spent.</summary>
        public bool TrySpendCharge()
        {
            if (ResetCharges <= 0)
                return false;
            ResetCharges--;
            return true;
        }

        /// <summary>
        /// One weed-killer spray step: while the hull is not full or disabled, a health point
        /// (clearing disabled on the step that reaches max health); once health is full, a
        /// reset charge; with both full, nothing — the step changes nothing and the next
        /// reading is zero.
        /// </summary>
        public RepairStepResult RepairStep()
        {
            RepairOutcome outcome;
            // A disabled hull at full health still takes this branch, so the step clears Disabled
            // instead of adding a charge.
            if (Health < MaxHealth || Disabled)
            {
                Health = Math.Min(MaxHealth, Health + 1);
                outcome = RepairOutcome.HealthRestored;
                // Disabled clears only on reaching max health; a partial repair leaves the drone
                // off.
                if (Disabled && Health >= MaxHealth)
                {
                    Disabled = false;
                    outcome = RepairOutcome.BackOnline;
                }
            }
            else if (ResetCharges < MaxResetCharges)
            {
                ResetCharges++;
                outcome = RepairOutcome.ChargeAdded;
            }
            else
            {
                outcome = RepairOutcome.Nothing;
            }
            // Read after the change, so the timing is for the step that follows; it is zero once
            // both bars are full.
            return new RepairStepResult(outcome, NextRepairStepTime);
        }

        /// <summary>
        /// Overnight maintenance: health back to full, one reset charge added up to the tank's
        /// size, and disabled cleared. Returns whether anything changed.
        /// </summary>
        public bool OvernightRepair()
        {
            // Measured before the writes, so a full hull with a full tank returns false.
            bool changed = Health != MaxHealth || Disabled || ResetCharges < MaxResetCharges;
            Health = MaxHealth;
            // One charge per night, not a full refill.
            ResetCharges = Math.Min(MaxResetCharges, ResetCharges + 1);
            Disabled = false;
            return changed;
        }

        /// <summary>
        /// Sets the max health (at least 1), capping health to it. Returns whether anything
        /// changed.
        /// </summary>
        public bool SetMaxHealth(int maxHealth)
        {
            int clamped = Math.Max(1, maxHealth);
            // Lowering max trims health; raising it adds no health here.
            int newHealth = Math.Min(Health, clamped);
            bool changed = clamped != MaxHealth || newHealth != Health;
            MaxHealth = clamped;
            Health = newHealth;
            return changed;
        }

        /// <summary>
        /// Sets health cap, reset tank cap and the reset bonus, each clamped to its own rules;
        /// health and charges are capped to the new maxima. Returns whether anything changed.
        /// </summary>
        /// <param name="grantIncrease">When set, health grows by the max-health increase and
        /// the current charges by the tank-cap increase.</param>
        public bool SetStats(int maxHealth, int maxResetCharges, int resetHealthBonus, bool grantIncrease = false)
        {
            // The old caps are captured before anything changes, for the grant below.
            int previousMax = MaxHealth;
            int previousCap = MaxResetCharges;
            int capped = Clamp(maxResetCharges, 0, MaxResetChargesCap);
            int bonus = Math.Max(0, resetHealthBonus);
            // SetMaxHealth must stay the first operand: placed later in the || chain, it could be
            // short-circuited and never run.
            bool changed = SetMaxHealth(maxHealth) || capped != MaxResetCharges || bonus != ResetHealthBonus;
            MaxResetCharges = capped;
            ResetHealthBonus = bonus;
            int newCharges = ResetCharges;
            if (grantIncrease)
            {
                // Health grows only by the max increase: max 10 to 15 with health 6 gives 11, and
                // a decrease grants nothing.
                Health = Math.Min(MaxHealth, Health + Math.Max(0, MaxHealth - previousMax));
                newCharges += Math.Max(0, MaxResetCharges - previousCap);
            }
            // The clamp also trims charges when the tank shrank.
            ResetCharges = Clamp(newCharges, 0, MaxResetCharges);
            return changed;
        }

        private static int Clamp(int value, int min, int max) =>
            value < min ? min : value > max ? max : value;
    }
}
