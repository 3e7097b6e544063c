using System;
using System.Collections.Generic;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Mapping;

namespace LCDrone.Core.Navigation
{
    /// <summary>Goes to a destination and reports back.</summary>
    /// <remarks>
    /// A watchdog measures progress along the route: the drone is stuck when it stands still for
    /// <see cref="MoveSettings.StuckTime"/> without closing on the target, or when it makes no progress for
    /// <see cref="MoveSettings.StuckTime"/> times <see cref="MoveSettings.NoProgressFactor"/>. A stuck drone
    /// re-plans up to <see cref="MoveSettings.MaxRepaths"/> times before giving up, and a route that keeps
    /// going through the same entrance is given up too.
    /// </remarks>
    public sealed class MoveToBehavior : DroneBehavior, IMovementBehavior
    {
        private readonly IDroneNavigator navigator;
        private readonly MoveSettings settings;

        /// <summary>
        /// Set only once StartRoute succeeds, so OnExit does not stop a route this behavior never
        /// started.
        /// </summary>
        private bool routeStarted;
        private bool hasMoved;
        private float planningTime;

        private float bestRemaining;
        private float noProgressTime;
        private Vec3 progressPosition;

        /// <summary>True from a reset on an estimated distance until the first measured one, which then
        /// becomes the baseline as it is.</summary>
        private bool baselinePending;

        /// <summary>True from a target change until the first measured reading, where the remembered distance
        /// is rebased to that reading.</summary>
        private bool rebasePending;

        private int watchedTargetRevision;
        private int watchedTargetCrossings;
        private int watchedTransitId;
        private float traversalTime;

        /// <summary>The destination, rooms and all.</summary>
        public MoveTarget Target { get; }

        /// <summary>Re-plans so far, across the whole move.</summary>
        public int Repaths { get; private set; }

        /// <summary>How often each entrance has been crossed since the target's crossing count last
        /// changed.</summary>
        private readonly Dictionary<string, int> entranceCrossings = new Dictionary<string, int>();

        public MoveToBehavior(IDroneNavigator navigator, MoveTarget target, MoveSettings settings = null,
            string name = null)
            : base(name ?? target.MoveName)
        {
            this.navigator = navigator;
            this.settings = settings ?? MoveSettings.Default;
            Target = target;
        }

        protected override void OnStart()
        {
            // Checked before planning and again on every tick, so a block that appears mid-route
            // fails the move too.
            string blockReason = navigator.GetMoveBlockReason();
            if (blockReason != null)
            {
                Fail(blockReason);
                return;
            }

            string failReason;
            if (!navigator.StartRoute(Target, out failReason))
            {
                Fail(failReason ?? "Can't go to " + Target.DisplayName + ".");
                return;
            }
            routeStarted = true;

            // Start watching from the route as it stands.
            NavigationStatus status = navigator.Status;
            // Taken from the route already running, so the first tick does not read the current
            // transit as a new crossing or the current target as a change.
            watchedTransitId = status.TransitId;
            watchedTargetRevision = status.TargetRevision;
            watchedTargetCrossings = status.TargetCrossings;
        }

        protected override void OnTick(float deltaTime)
        {
            string blockReason = navigator.GetMoveBlockReason();
            if (blockReason != null)
            {
                Fail(blockReason);
                return;
            }

            NavigationStatus status = navigator.Status;
            switch (status.Phase)
            {
                case NavigationPhase.Arrived:
                    Succeed();
                    return;
                case NavigationPhase.Failed:
                    Fail(status.FailReason ?? "navigation failed");
                    return;
                case NavigationPhase.Idle:
                    // The drone is still in its order but the route is gone: somebody stopped it.
                    Fail("the route was stopped");
                    return;
                default:
                    // A changed crossing count starts every entrance's tally afresh.
                    if (status.TargetCrossings != watchedTargetCrossings)
                    {
                        watchedTargetCrossings = status.TargetCrossings;
                        entranceCrossings.Clear();
                    }

                    bool newTransit = status.TransitId != watchedTransitId;
                    if (newTransit)
                    {
                        watchedTransitId = status.TransitId;
                        // Each connection gets its own MaxTraversalTime allowance.
                        traversalTime = 0f;
                        // A crossing is counted only on the first tick of a new transit. A transit
                        // without a key is never counted.
                        if (status.TransitKey != null && CountEntranceCrossing(status.TransitKey))
                        {
                            return;
                        }
                    }

                    // Past MaxTraversalTime, traversing no longer excuses the drone, so one wedged
                    // in a doorway can still be found stuck.
                    bool traversing = status.IsTraversing && traversalTime < settings.MaxTraversalTime;

                    // A drone waiting at a door is holding, not stuck.
                    bool holding = traversing || status.IsHoldingAtDoor;

                    if (status.IsTraversing)
                    {
                        traversalTime += deltaTime;
                    }

                    // Until the route first reaches Moving, the watchdog does not run and only the
                    // planning timeout applies. Once moving, this branch is never taken again,
                    // even if the path is later lost.
                    if (!hasMoved)
                    {
                        if (status.Phase == NavigationPhase.Moving)
                        {
                            hasMoved = true;
                            // The baseline starts from the first moving tick, so time spent
                            // planning never counts toward stuck.
                            ResetWatchdog(status);
                        }
                        else
                        {
                            WaitForFirstRoute(status, holding, deltaTime);
                            return;
                        }
                    }

                    UpdateWatchdog(status, holding, newTransit, deltaTime);
                    return;
            }
        }

        protected override void OnExit(BehaviorStatus status, CancelReason? cancelReason)
        {
            if (routeStarted)
            {
                navigator.StopRoute();
            }
        }

        /// <summary>Counts a crossing of an entrance against the current target, giving up on entrances it
        /// has been through too often.</summary>
        private bool CountEntranceCrossing(string entrance)
        {
            int crossings;
            entranceCrossings.TryGetValue(entrance, out crossings);
            // TryGetValue leaves 0 for an unseen entrance, so the first crossing counts as 1. With
            // a limit of 3, the third crossing of the same entrance fails the move.
            entranceCrossings[entrance] = ++crossings;
            if (crossings < settings.MaxEntranceCrossings)
            {
                return false;
            }
            Context.Log("'" + Name + "': went through " + entrance + " " + crossings
                + " times, giving up");
            Fail("Can't reach " + Target.DisplayName + ": the route keeps going through " + entrance);
            return true;
        }

        /// <summary>Handles a move that has not got under way yet: a route that cannot be planned or one that
        /// takes too long to plan.</summary>
        private void WaitForFirstRoute(NavigationStatus status, bool traversing, float deltaTime)
        {
            // A missing path fails only after UnreachableResults reports of it. Fewer reports keep
            // waiting under the planning timeout.
            if (status.Phase == NavigationPhase.NoPath
                && status.NoPathResults >= settings.UnreachableResults)
            {
                Fail("Can't reach " + Target.DisplayName + ": path blocked ("
                    + (status.NoPathHint ?? "locked door?") + ")");
                return;
            }

            // Time spent holding at a door or traversing is not charged against the planning
            // timeout.
            if (!traversing)
            {
                planningTime += deltaTime;
            }
            if (planningTime >= settings.PlanningTimeout)
            {
                Fail("couldn't plan a route to " + Target.DisplayName);
            }
        }

        private void UpdateWatchdog(NavigationStatus status, bool traversing, bool newTransit, float deltaTime)
        {
            // A fresh connection or one still being made restarts the clock.
            if (newTransit || traversing)
            {
                ResetWatchdog(status);
                return;
            }

            // A new target is rebased on the next measured reading rather than reset on the spot, so the
            // stuck timer keeps running until then.
            if (status.TargetRevision != watchedTargetRevision)
            {
                watchedTargetRevision = status.TargetRevision;
                rebasePending = true;
            }

            bool standingStill = status.SpeedSqr < settings.StuckSpeedSqr;
            // An estimated distance is never compared with route distances. While the distance is
            // an estimate, the move can make no progress, and the no-progress clock keeps running.
            if (!status.IsDistanceEstimate)
            {
                if (baselinePending)
                {
                    // The first measured distance is taken as it is, even when it is longer than
                    // the estimate it replaces.
                    bestRemaining = status.RemainingDistance;
                    baselinePending = false;
                    rebasePending = false;
                }
                else if (rebasePending)
                {
                    // A longer route is not a loss of ground; a shorter one keeps the old baseline.
                    bestRemaining = Math.Max(bestRemaining, status.RemainingDistance);
                    rebasePending = false;
                }

                // Progress needs a drop of at least ProgressDistance. With 1 m and a baseline of
                // 10 m, the distance must reach 9 m or less.
                if (status.RemainingDistance <= bestRemaining - settings.ProgressDistance
                    && (!Target.IsMoving || HasDroneMoved(status, standingStill)))
                {
                    // A moving target only counts as progress when the drone itself moved.
                    bestRemaining = status.RemainingDistance;
                    noProgressTime = 0f;
                    progressPosition = status.DronePosition;
                    return;
                }
            }

            noProgressTime += deltaTime;

            // Stuck when standing still for the stuck time, or after no progress for the longer window.
            bool bogStandingStill = standingStill && noProgressTime >= settings.StuckTime;
            // For example, with StuckTime 3 s and NoProgressFactor 4, a drone standing still is
            // stuck after 3 s, and one creeping without gaining ground after 12 s.
            bool bog = bogStandingStill
                || noProgressTime >= settings.StuckTime * settings.NoProgressFactor;
            if (bog)
            {
                OnStuck();
            }
        }

        /// <summary>True when the drone has moved away from <see cref="progressPosition"/> since the watchdog
        /// was reset, which is what separates a drone that is blocked from one stood still.</summary>
        private bool HasDroneMoved(NavigationStatus status, bool standingStill)
        {
            // Both must hold: the drone is above the stuck speed and at least ProgressDistance
            // from where progress was last recorded.
            return !standingStill
                && Vec3.DistanceSquared(status.DronePosition, progressPosition)
                    >= settings.ProgressDistance * settings.ProgressDistance;
        }

        private void ResetWatchdog(NavigationStatus status)
        {
            bestRemaining = status.RemainingDistance;
            progressPosition = status.DronePosition;
            // An estimated distance only holds the place until the first measured one replaces it.
            baselinePending = status.IsDistanceEstimate;
            rebasePending = false;
            noProgressTime = 0f;
            // Kept in step, so a reset is not followed by a spurious rebase.
            watchedTargetRevision = status.TargetRevision;
        }

        private void OnStuck()
        {
            string location = navigator.LocationPhrase;

            if (Repaths < settings.MaxRepaths)
            {
                // Repaths is never reset during a move. A MaxRepaths of 0 fails on the first
                // stuck.
                Repaths++;
                Context.Log("'" + Name + "': stuck " + location + ", re-planning ("
                    + Repaths + "/" + settings.MaxRepaths + ")");
                navigator.Repath();
                // Status is read again after Repath, so the new route becomes the baseline.
                ResetWatchdog(navigator.Status);
                return;
            }

            Fail("Stuck " + location + " (re-planned " + Repaths + " times)", FailKind.Stuck);
        }
    }
}
