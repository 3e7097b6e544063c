using System;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// Asks a question and waits for an answer. It succeeds on <see cref="TryAnswer"/>.
/// </summary>
public sealed class YesNoPromptBehavior : DroneBehavior
{
    public string Question { get; }
    public bool? Answer { get; private set; }

    private readonly Action<string> report;

    public YesNoPromptBehavior(string name, string question, Action<string> report) : base(name)
    {
        Question = question;
        this.report = report;
    }

    protected override void OnStart()
    {
        report(Question + " (y/yes or n/no)");
    }

    /// <summary>Records the answer and finishes the behavior. Returns false if it is not running or one was already recorded.</summary>
    public bool TryAnswer(bool yes)
    {
        // Only the first answer counts; answers given while not running return false.
        if (!IsRunning || Answer is not null)
        {
            return false;
        }
        // A "no" answer still succeeds, so callers read Answer for the choice.
        Answer = yes;
        Succeed();
        return true;
    }
}
