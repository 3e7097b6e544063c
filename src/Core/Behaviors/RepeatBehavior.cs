using System;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// Repeats steps built one at a time by <paramref name="next"/>, each one new, so step state is not reused.
///
/// <paramref name="continueAfterFailedStep"/> decides whether a failed step rolls into the next one.
/// Unset, a failed step is not continued past.
/// </summary>
public sealed class RepeatBehavior : CompositeBehavior
{
    /// <summary>Steps started so far, including the one running now.</summary>
    public int StepsStarted { get; private set; }

    private readonly Func<DroneBehavior?> next;
    private readonly Func<DroneBehavior, bool>? continueAfterFailedStep;

    public RepeatBehavior(string name, Func<DroneBehavior?> next, Func<DroneBehavior, bool>? continueAfterFailedStep = null) : base(name)
    {
        this.next = next;
        this.continueAfterFailedStep = continueAfterFailedStep;
    }

    protected override DroneBehavior? NextStep()
    {
        // next() is called once per step, and a null result is not counted, so StepsStarted
        // matches the steps actually returned.
        var step = next();
        if (step is not null)
        {
            StepsStarted++;
        }
        return step;
    }

    protected override bool ContinueAfterFailedStep(DroneBehavior step) =>
        continueAfterFailedStep is not null && continueAfterFailedStep(step);
}
