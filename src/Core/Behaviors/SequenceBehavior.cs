/*
 * Gives the base class the constructor's steps one at a time, in array order, and returns null
 * once every step has been handed out.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// Runs the given steps in order.
/// </summary>
public sealed class SequenceBehavior : CompositeBehavior
{
    public IReadOnlyList<DroneBehavior> Steps => steps;

    private readonly DroneBehavior[] steps;
    private int nextIndex;

    public SequenceBehavior(string name, params DroneBehavior[] steps) : base(name)
    {
        this.steps = steps;
    }

    protected override DroneBehavior? NextStep()
    {
        if (nextIndex >= steps.Length)
        {
            return null;
        }
        // Post-increment returns the current step and moves past it, so each step is handed out
        // once.
        return steps[nextIndex++];
    }
}
