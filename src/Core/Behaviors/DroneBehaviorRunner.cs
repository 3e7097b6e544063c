using System;
using System.Collections.Generic;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// Owns the active behavior and serializes every call into the runner.
///
/// External code asks for change through <see cref="SetBehavior"/>, <see cref="Stop"/>, or <see cref="Post"/>.
/// Every outcome is reported through an event.
/// </summary>
public sealed class DroneBehaviorRunner
{
    public DroneBehavior? Active { get; private set; }

    /// <summary>
    /// Also true while a finished behavior is still Active and has not yet been completed by a tick
    /// or by CompleteFinished.
    /// </summary>
    public bool IsIdle => Active is null || !Active.IsRunning;

    public event Action<DroneBehavior> Started;
    public event Action<DroneBehavior, DroneBehavior> Interrupted;
    public event Action<DroneBehavior, CancelReason> Stopped;
    public event Action<DroneBehavior> Succeeded;
    public event Action<DroneBehavior, string> Failed;
    public event Action<string> ChangesDropped;

    private readonly IDroneContext context;
    private readonly Action completeIfFinished;
    private readonly Queue<Action> pending = new();
    private bool busy;
    private bool reportingDropped;

    // Event handlers can ask for changes while an operation is running. Those calls are queued and run once the
    // current operation finishes. The cap keeps a handler that keeps asking for changes from looping forever;
    // changes beyond it are ignored and reported.
    private const int MaxQueuedOperations = 16;

    public DroneBehaviorRunner(IDroneContext context)
    {
        this.context = context;
        // Built once so CompleteFinished does not create a new delegate on every call.
        completeIfFinished = CompleteIfFinished;
    }

    /// <summary>
    /// Starts a behavior and stops whatever is running.
    /// </summary>
    public void SetBehavior(DroneBehavior behavior)
    {
        if (behavior is null)
        {
            throw new ArgumentNullException(nameof(behavior));
        }
        // Checked here too so the caller gets the exception at once, instead of a log entry when a
        // queued change runs later.
        if (behavior.Status != BehaviorStatus.NotStarted)
        {
            throw new ArgumentException($"Behavior '{behavior.Name}' was already started.", nameof(behavior));
        }
        Execute(() => ApplySetBehavior(behavior));
    }

    /// <summary>Cancels the active behavior.</summary>
    public void Stop(CancelReason reason)
    {
        Execute(() => ApplyStop(reason));
    }

    /// <summary>
    /// Completes a finished behavior now rather than on the next tick.
    /// </summary>
    public void CompleteFinished()
    {
        Execute(completeIfFinished);
    }

    /// <summary>
    /// Runs <paramref name="action"/> inside the runner's guard, the same place behaviors start and stop.
    /// </summary>
    public void Post(Action action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }
        Execute(action);
    }

    /// <summary>Ticks the active behavior.</summary>
    public void Tick(float deltaTime)
    {
        // A tick that arrives while an operation is running is skipped, not queued, so its
        // deltaTime is never counted.
        if (busy)
        {
            return;
        }
        busy = true;
        try
        {
            if (Active is not null)
            {
                Active.Tick(deltaTime);
                CompleteIfFinished();
            }
            RunPending();
        }
        finally
        {
            // If anything above throws, queued changes are discarded rather than left for a later
            // call, and busy is reset so the runner is not locked.
            pending.Clear();
            busy = false;
        }
    }

    private void Execute(Action operation)
    {
        if (busy)
        {
            if (pending.Count >= MaxQueuedOperations)
            {
                // The queue holds at most 16 changes, so the 17th request made during one call is
                // ignored.
                ReportDropped(1, "too many behavior changes from event handlers in one call, ignoring this one.");
                return;
            }
            pending.Enqueue(operation);
            return;
        }
        busy = true;
        try
        {
            operation();
            RunPending();
        }
        finally
        {
            pending.Clear();
            busy = false;
        }
    }

    private void RunPending()
    {
        var ran = 0;
        // Queued changes may queue more, and at most 16 run per call. For example, a handler that
        // queues one change per event runs 16 times, and its 17th change is dropped.
        while (pending.Count > 0 && ran < MaxQueuedOperations)
        {
            pending.Dequeue()();
            ran++;
        }
        if (pending.Count > 0)
        {
            var dropped = pending.Count;
            pending.Clear();
            // Changes that ChangesDropped handlers queue here are cleared by the caller's finally
            // without running.
            ReportDropped(dropped, $"event handlers keep changing the behavior, dropped {dropped} queued change(s).");
        }
    }

    private void ReportDropped(int count, string logText)
    {
        context.LogError($"Drone behavior runner: {logText}");
        // Drops caused by ChangesDropped handlers are logged but not raised again.
        if (reportingDropped)
        {
            return;
        }
        reportingDropped = true;
        try
        {
            Raise(ChangesDropped, $"Too many behavior changes at once, ignored {count}.");
        }
        finally
        {
            reportingDropped = false;
        }
    }

    // ---------------------------------------------------------------
    // Operations. These run inside the busy guard.

    private void ApplySetBehavior(DroneBehavior behavior)
    {
        if (behavior.Status != BehaviorStatus.NotStarted)
        {
            // SetBehavior checks before queueing, but an earlier queued change may have started the same behavior.
            context.LogError($"Drone behavior runner: behavior '{behavior.Name}' was already started, ignoring it.");
            return;
        }

        // A behavior that already finished is reported as finished, not as interrupted.
        CompleteIfFinished();

        // Cleared before Cancel so the cancelled behavior is never left as Active, where
        // CompleteIfFinished would report it as cancelled outside the runner.
        var interrupted = Active;
        Active = null;
        interrupted?.Cancel(CancelReason.Replaced);

        // Set before Start so a behavior that finishes inside Start is picked up by the
        // CompleteIfFinished below.
        Active = behavior;
        behavior.Start(context);
        // Interrupted takes the place of Started when something was replaced, so a listener that
        // wants every start needs both events.
        if (interrupted is not null)
        {
            Raise(Interrupted, interrupted, behavior);
        }
        else
        {
            Raise(Started, behavior);
        }

        // A behavior may immediately succeed or fail in its own Start().
        CompleteIfFinished();
    }

    private void ApplyStop(CancelReason reason)
    {
        // A behavior that already finished is reported as finished, not as stopped.
        CompleteIfFinished();

        var stopped = Active;
        if (stopped is null)
        {
            // With nothing active, no event is raised.
            return;
        }
        Active = null;
        stopped.Cancel(reason);
        Raise(Stopped, stopped, reason);
    }

    /// <summary>
    /// Clears the active behavior once it has finished and reports the outcome.
    /// </summary>
    private void CompleteIfFinished()
    {
        var behavior = Active;
        if (behavior is null || !behavior.IsFinished)
        {
            return;
        }
        // Cleared before raising, so handlers see an idle runner; any new behavior they set is
        // queued.
        Active = null;
        switch (behavior.Status)
        {
            case BehaviorStatus.Succeeded:
                Raise(Succeeded, behavior);
                break;
            case BehaviorStatus.Failed:
                Raise(Failed, behavior, behavior.FailReason ?? "unknown reason");
                break;
            default:
                // The behavior was cancelled without the runner asking for it, so its recorded exit reason is reported.
                context.LogError($"Drone behavior runner: behavior '{behavior.Name}' was cancelled outside the runner.");
                Raise(Stopped, behavior, behavior.ExitReason ?? CancelReason.Stopped);
                break;
        }
    }

    // ---------------------------------------------------------------
    // Event dispatch. A throwing handler must not skip the handlers after it; its exception is logged.

    private void Raise<T>(Action<T> handlers, T arg)
    {
        if (handlers is null)
        {
            return;
        }
        // Each handler is invoked on its own so that one throwing does not skip the rest.
        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(arg);
            }
            catch (Exception exception)
            {
                context.LogError($"Drone behavior runner: event handler threw an exception: {exception}");
            }
        }
    }

    private void Raise<T1, T2>(Action<T1, T2> handlers, T1 arg1, T2 arg2)
    {
        if (handlers is null)
        {
            return;
        }
        foreach (Action<T1, T2> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(arg1, arg2);
            }
            catch (Exception exception)
            {
                context.LogError($"Drone behavior runner: event handler threw an exception: {exception}");
            }
        }
    }
}
