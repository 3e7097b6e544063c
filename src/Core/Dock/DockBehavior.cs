using System;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Cargo;
using LCDrone.Core.Commands;
using LCDrone.Core.Navigation;

namespace LCDrone.Core.Dock
{
    /// <summary>
    /// Dock, the whole "fly in, empty out, stow" errand as one behavior: fly to the dock, let a
    /// towed load settle and drop it, then stow in the bay.
    ///
    /// THE REST SPOT: when the dock is unavailable or can't be reached, the behavior doesn't
    /// fail: the drone flies to its rest spot instead, drops its cargo there, says so, and
    /// stays parked.
    /// </summary>
    public sealed class DockBehavior : CompositeBehavior
    {
        private readonly IDroneDock dock;
        private readonly IDroneNavigator navigator;
        private readonly IDroneCargo cargo;
        private readonly Action<string> report;
        private Stage next;
        private DroneBehavior moveStep;
        private DroneBehavior stowStep;

        public DockBehavior(IDroneDock dock, IDroneNavigator navigator, IDroneCargo cargo, Action<string> report)
            : base("dock")
        {
            this.dock = dock;
            this.navigator = navigator;
            this.cargo = cargo;
            this.report = report;
        }

        /// <summary>True once the drone has fallen back to the rest spot instead of the dock.</summary>
        public bool UsesRestSpot { get; private set; }

        protected override void OnStart()
        {
            // Decided before any step runs, so when the dock is unavailable the first Move already
            // flies to the rest spot.
            string reason = dock.GetUnavailableReason();
            if (reason != null)
                UseRestSpot(DockText.NoDock(reason));

            // Called after the rest-spot choice, so UsesRestSpot is already set for whatever the
            // base start does.
            base.OnStart();
        }

        protected override DroneBehavior NextStep()
        {
            // Skipped stages continue the loop, so one call yields the next real step or null.
            while (true)
            {
                switch (next)
                {
                    case Stage.Move:
                        // The next stage is set before returning, so each stage produces at most
                        // one step per pass.
                        next = Stage.Settle;
                        moveStep = new MoveToBehavior(
                            navigator,
                            UsesRestSpot ? MoveTarget.Ship : MoveTarget.Dock);
                        return moveStep;

                    case Stage.Settle:
                        next = Stage.Drop;
                        // A towed load swings as the drone stops; let it settle before it
                        // is dropped.
                        if (!HasCargo || !cargo.Hold.IsTowing)
                            continue;
                        // The 0.8 s settle wait happens only for a towed load.
                        return new WaitBehavior(0.8f, "let the tow settle");

                    case Stage.Drop:
                        next = Stage.Stow;
                        // With nothing held, the drop is skipped.
                        if (!HasCargo)
                            continue;
                        return new DropCargoBehavior(cargo, true, report, true);

                    case Stage.Stow:
                        next = Stage.Done;
                        // At the rest spot the errand ends with the report, without stowing.
                        if (UsesRestSpot)
                        {
                            report("Parked at the rest spot.");
                            continue;
                        }
                        // Kept so that a failure can be matched to the stow step.
                        stowStep = new StowStep(dock);
                        return stowStep;

                    default:
                        // Past Done there is no further step.
                        return null;
                }
            }
        }

        protected override bool ContinueAfterFailedStep(DroneBehavior step)
        {
            // The rest spot is tried once; a blocked drone can't fly anywhere.
            if (UsesRestSpot || navigator.GetMoveBlockReason() != null)
                return false;

            // Steps are matched by reference. A failed stow falls back only when the dock now
            // reports a reason; a failed wait or drop ends the errand.
            if (step == moveStep)
                UseRestSpot(DockText.Unreachable(step.FailReason));
            else if (step == stowStep && dock.GetUnavailableReason() is string reason)
                UseRestSpot(DockText.NoDock(reason));
            else
                return false;

            // Start over, flying to the rest spot.
            next = Stage.Move;
            return true;
        }

        /// <summary>
        /// A null cargo is treated as holding nothing.
        /// </summary>
        private bool HasCargo => cargo != null && !cargo.Hold.IsEmpty;

        private void UseRestSpot(string why)
        {
            UsesRestSpot = true;
            report(why);
        }

        /// <summary>From just outside the dock's opening, into the bay.</summary>
        private sealed class StowStep : DroneBehavior
        {
            private readonly IDroneDock dock;

            public StowStep(IDroneDock dock) : base("stow in the dock")
            {
                this.dock = dock;
            }

            protected override void OnStart()
            {
                // A null reason gets a default message.
                if (dock.TryStow(out string blocked))
                    Succeed();
                else
                    Fail(blocked ?? "the drone couldn't get into the dock");
            }
        }

        private enum Stage
        {
            Move,
            Settle,
            Drop,
            Stow,
            Done,
        }
    }

    /// <summary>
    /// The dock commands as data: "dock", "undock" — driven through the dock's interface
    /// (<see cref="IDroneDock.TryUndock"/>), so no engine types leak into the core.
    /// </summary>
    public static class DockCommands
    {
        public const string Dock = "dock";
        public const string Undock = "undock";

        internal static void Register(DroneCore core)
        {
            core.Commands.Register(new DroneCommand(
                Dock,
                "Fly into the ship's dock and stow (drops the cargo).",
                (context, args) => ExecuteDock(core, args),
                kind: DroneCommandKind.Behavior,
                helpLine: HelpLine));

            core.Commands.Register(new DroneCommand(
                Undock,
                "Come out of the dock and hover.",
                (context, args) => ExecuteUndock(core, args),
                kind: DroneCommandKind.Behavior,
                helpLine: HelpLine));
        }

        internal const string HelpLine = "go to entrance/ship/me - Fly; dock [n]/undock.";

        private static CommandResult ExecuteDock(DroneCore core, string[] args)
        {
            // The dock command takes no arguments.
            if (args.Length != 0)
                return BuiltInCommands.NoArguments(Dock);
            IDroneNavigator navigator = core.Navigator;
            IDroneDock dock = core.Dock;
            // Both a navigator and a dock are needed; missing either reads as can't move.
            if (navigator == null || dock == null)
                return BuiltInCommands.CantMove();
            // Already docked gets an instant answer, without starting a behavior.
            if (dock.IsDocked)
                return CommandResult.Instant("The drone is already in the dock.");

            return CommandResult.StartBehavior(
                new DockBehavior(dock, navigator, core.Cargo, core.Report));
        }

        private static CommandResult ExecuteUndock(DroneCore core, string[] args)
        {
            if (args.Length != 0)
                return BuiltInCommands.NoArguments(Undock);
            IDroneDock dock = core.Dock;
            // Checked before TryUndock, so a drone outside the dock never calls it.
            if (dock == null || !dock.IsDocked)
                return CommandResult.Error("The drone isn't in the dock.");
            // A null reason falls back to a default message.
            if (!dock.TryUndock(out string blocked))
                return CommandResult.Error(blocked ?? "The drone couldn't leave the dock.");

            return CommandResult.Instant("Left the dock.");
        }
    }

    /// <summary>The dock's owner-facing lines, at the one place they are written.</summary>
    public static class DockText
    {
        public const string AlreadyDocked = "The drone is already in the dock.";
        public const string NotDocked = "The drone isn't in the dock.";
        public const string ParkedAtRestSpot = "Parked at the rest spot.";
        public const string Undocked = "Left the dock.";
        public const string InTheDock = "in the dock";

        /// <summary>Why there is no dock to fly to: the reason, as a sentence, then the fallback — the player always learns both what failed and what the drone is doing instead.</summary>
        public static string NoDock(string reason) => Capitalize(reason) + GoingToRestSpot;

        /// <summary>Why the dock couldn't be reached, then the fallback, same shape as <see cref="NoDock"/>.</summary>
        public static string Unreachable(string reason) =>
            (string.IsNullOrEmpty(reason) ? "Can't reach the dock" : Capitalize(reason)) + GoingToRestSpot;

        /// <summary>The fallback clause shared by the two lines above.</summary>
        private const string GoingToRestSpot = "; going to the rest spot instead.";

        /// <summary>Null/empty pass through; otherwise the first letter upper-cased.</summary>
        private static string Capitalize(string text) =>
            string.IsNullOrEmpty(text) || !char.IsLetter(text[0]) || char.IsUpper(text[0])
                ? text
                : char.ToUpperInvariant(text[0]) + text[1..];
    }
}
