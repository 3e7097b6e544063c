using System;
using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Navigation
{
    /// <summary>Flies one short manual move and reports where it got to: the behavior behind <c>forward</c>,
    /// <c>backward</c> and <c>turn</c>.</summary>
    /// <remarks>
    /// The flying itself is the game's to do: <see cref="SteerBehavior"/> hands the move to
    /// <see cref="IDroneSteering"/> and watches how it went. Cancelling the order stops the move at once and
    /// leaves the drone wherever it is.
    /// </remarks>
    public sealed class SteerBehavior : DroneBehavior, IMovementBehavior
    {
        /// <summary>A move stopped short with less progress than this counts as never having started, and
        /// fails as stuck.</summary>
        internal const float MinProgress = 0.05f;

        private readonly IDroneNavigator navigator;
        private readonly IDroneSteering steering;
        /// <summary>
        /// Set only once StartSteer succeeds, so OnExit stops only a move this behavior began.
        /// </summary>
        private bool started;

        /// <summary>What the drone was sent to do.</summary>
        public SteerMove Move { get; }

        /// <summary>What stopped it short, as "Stopped after N m: ...", when the move nonetheless counts as
        /// done.</summary>
        public string StoppedShort { get; private set; }

        public SteerBehavior(IDroneNavigator navigator, IDroneSteering steering, SteerMove move)
            : base(move.Name)
        {
            this.navigator = navigator;
            this.steering = steering;
            Move = move;
        }

        protected override void OnStart()
        {
            string blockReason = navigator.GetMoveBlockReason();
            if (blockReason != null)
            {
                Fail(blockReason);
                return;
            }

            string failReason;
            if (!steering.StartSteer(Move, out failReason))
            {
                Fail(failReason ?? "The drone can't be steered now.");
                return;
            }
            started = true;
        }

        protected override void OnTick(float deltaTime)
        {
            string blockReason = navigator.GetMoveBlockReason();
            if (blockReason != null)
            {
                Fail(blockReason);
                return;
            }

            SteerStatus status = steering.SteerStatus;
            switch (status.Phase)
            {
                case SteerPhase.Running:
                    return;
                case SteerPhase.Failed:
                    Fail(status.FailReason ?? "steering failed");
                    return;
                case SteerPhase.Idle:
                    // Still an order, but nobody's flying: the move was stopped elsewhere.
                    Fail("the move was stopped");
                    return;
                // Any phase other than Running, Failed or Idle is read as finished.
                default:
                    if (status.StoppedShort == null)
                    {
                        Succeed();
                        return;
                    }

                    // Only a straight move can fail for lack of progress. A turn stopped short
                    // still succeeds with the stopped-short words.
                    if (Move.Kind == SteerKind.Move && status.Progress < MinProgress)
                    {
                        // The direction word comes from the sign of Amount. For example, progress
                        // of 0.03 fails as stuck.
                        Fail(SteerText.CantMoveAtAll(Move.Amount > 0f ? "forward" : "backward",
                            status.StoppedShort), FailKind.Stuck);
                        return;
                    }

                    StoppedShort = SteerText.StoppedShort(status.Progress, status.StoppedShort);
                    Succeed();
                    return;
            }
        }

        protected override void OnExit(BehaviorStatus status, CancelReason? cancelReason)
        {
            if (started)
            {
                steering.StopSteer();
            }
        }
    }
}
