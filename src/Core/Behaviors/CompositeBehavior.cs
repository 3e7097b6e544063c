namespace LCDrone.Core.Behaviors;

/// <summary>
/// A behavior that runs one child at a time and provides child supervision, status propagation,
/// and exact cleanup.
/// </summary>
public abstract class CompositeBehavior : DroneBehavior
{
    /// <summary>
    /// Makes sure ContinueAfterFailedStep runs once per failed step. The same failed child can be
    /// seen again on the next tick when starting a step was not allowed.
    /// </summary>
    private bool stepFailureHandled;

    protected CompositeBehavior(string name) : base(name)
    {
    }

    public DroneBehavior CurrentStep { get; private set; }

    protected abstract DroneBehavior NextStep();

    /// <summary>
    /// Lets a long-running composite survive a step that failed locally. Returning true moves on
    /// to the next step; the default fails the composite with the child's failure.
    /// </summary>
    protected virtual bool ContinueAfterFailedStep(DroneBehavior step)
    {
        return false;
    }

    protected override void OnStart()
    {
        if (StartNextStep())
        {
            Advance(mayStartStep: false);
        }
    }

    protected override void OnTick(float deltaTime)
    {
        // A settled child is not ticked again; Advance deals with it.
        if (CurrentStep != null && CurrentStep.IsRunning)
        {
            CurrentStep.Tick(deltaTime);
        }

        // At most one new child starts per tick. A child that settles during its own Start is
        // looked at, but the next one waits for the next tick.
        Advance(mayStartStep: true);
    }

    /// <summary>
    /// A child still running when the composite settles is cancelled with the same reason, or
    /// Stopped on success or failure.
    /// </summary>
    protected override void OnExit(BehaviorStatus status, CancelReason? cancelReason)
    {
        if (CurrentStep != null && CurrentStep.IsRunning)
        {
            CurrentStep.Cancel(cancelReason ?? CancelReason.Stopped);
        }
    }

    private void Advance(bool mayStartStep)
    {
        // At most one new step starts per call.
        while (IsRunning && CurrentStep != null)
        {
            switch (CurrentStep.Status)
            {
                case BehaviorStatus.Running:
                    // Child reports its own progress; we wait for it to settle.
                    return;
                case BehaviorStatus.Failed:
                    if (stepFailureHandled)
                    {
                        goto case BehaviorStatus.Succeeded;
                    }

                    stepFailureHandled = true;
                    if (ContinueAfterFailedStep(CurrentStep))
                    {
                        goto case BehaviorStatus.Succeeded;
                    }

                    Fail(CurrentStep.FailReason ?? "step '" + CurrentStep.Name + "' failed", CurrentStep.FailKind);
                    return;
                // Idle or Cancelled children fail the composite.
                default:
                    Fail(string.Format("step '{0}' ended unexpectedly ({1})", CurrentStep.Name, CurrentStep.Status));
                    return;
                case BehaviorStatus.Succeeded:
                    // ContinueAfterFailedStep or NextStep may already have settled the composite.
                    if (!IsRunning || !mayStartStep)
                    {
                        return;
                    }

                    mayStartStep = false;
                    if (!StartNextStep())
                    {
                        return;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Starts the next real child. A null child completes the composite.
    /// </summary>
    private bool StartNextStep()
    {
        // NextStep may itself Fail and return null; Succeed is then a no-op.
        var next = NextStep();
        if (next == null)
        {
            Succeed();
            return false;
        }

        // Start runs before CurrentStep is assigned.
        next.Start(Context);
        CurrentStep = next;
        stepFailureHandled = false;
        return true;
    }
}
