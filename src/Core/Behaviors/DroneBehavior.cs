using System;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// A drone's current task, ticked by the controller. Subclasses implement OnStart (first frame)
/// and OnTick (every frame while Running); Fail/Succeed finish it. OnExit runs exactly once:
/// when the status settles from OnStart/OnTick, or when a running task is cancelled.
/// When Start/Tick throws, the task fails (with a logged error) instead of taking the caller down.
/// </summary>
public abstract class DroneBehavior
{
    /// <summary>
    /// Above zero while OnStart or OnTick runs. It holds OnExit back until the hook returns, even
    /// if it settled midway.
    /// </summary>
    private int overrideDepth;
    /// <summary>
    /// Guarantees OnExit runs once.
    /// </summary>
    private bool exited;

    public string Name { get; }
    public BehaviorStatus Status { get; private set; }
    public string FailReason { get; private set; }
    public FailKind FailKind { get; private set; }
    public CancelReason? ExitReason { get; private set; }
    public bool IsRunning => Status == BehaviorStatus.Running;
    public bool IsFinished => Status != BehaviorStatus.NotStarted && Status != BehaviorStatus.Running;
    protected IDroneContext Context { get; private set; }

    protected DroneBehavior(string name)
    {
        Name = name;
    }

    protected virtual void OnStart()
    {
    }

    protected virtual void OnTick(float deltaTime)
    {
    }

    /// <summary>Called once, right before the final status is reported.</summary>
    protected virtual void OnExit(BehaviorStatus status, CancelReason? cancelReason)
    {
    }

    protected void Succeed()
    {
        // The first settle wins; later Succeed or Fail calls change nothing.
        if (Status != BehaviorStatus.Running)
        {
            return;
        }

        Status = BehaviorStatus.Succeeded;
        ExitIfFinished();
    }

    protected void Fail(string reason, FailKind kind = FailKind.Other)
    {
        if (Status != BehaviorStatus.Running)
        {
            return;
        }

        Status = BehaviorStatus.Failed;
        FailReason = reason;
        FailKind = kind;
        ExitIfFinished();
    }

    internal void Start(IDroneContext context)
    {
        if (Status != BehaviorStatus.NotStarted)
        {
            // An instance runs only once; a new task needs a new instance.
            throw new InvalidOperationException("Behavior '" + Name + "' was already started.");
        }

        Context = context;
        Status = BehaviorStatus.Running;

        // A task may settle synchronously in OnStart; its exit hooks run once OnStart returns.
        overrideDepth++;
        try
        {
            OnStart();
        }
        catch (Exception e)
        {
            Fault(e);
        }
        finally
        {
            overrideDepth--;
        }

        ExitIfFinished();
    }

    internal void Tick(float deltaTime)
    {
        if (Status != BehaviorStatus.Running)
        {
            return;
        }

        overrideDepth++;
        try
        {
            OnTick(deltaTime);
        }
        catch (Exception e)
        {
            Fault(e);
        }
        finally
        {
            overrideDepth--;
        }

        ExitIfFinished();
    }

    /// <summary>
    /// OnExit runs straight away here, with the given reason.
    /// </summary>
    internal void Cancel(CancelReason reason)
    {
        if (Status != BehaviorStatus.Running)
        {
            return;
        }

        Status = BehaviorStatus.Cancelled;
        ExitReason = reason;
        ExitIfFinished();
    }

    private void Fault(Exception e)
    {
        // Logged even when the task had already settled. Status is only changed while Running, and
        // then ExitReason is Faulted though Status is Failed.
        Context.LogError(string.Format("Drone behavior '{0}' threw an exception: {1}", Name, e));
        if (Status != BehaviorStatus.Running)
        {
            return;
        }

        Status = BehaviorStatus.Failed;
        FailReason = e.Message;
        ExitReason = CancelReason.Faulted;
    }

    private void ExitIfFinished()
    {
        if (exited || overrideDepth > 0 || !IsFinished)
        {
            return;
        }

        exited = true;
        try
        {
            OnExit(Status, ExitReason);
        }
        catch (Exception e)
        {
            Context.LogError(string.Format("Drone behavior '{0}' threw an exception during cleanup ({1}): {2}", Name, Status, e));
        }
    }

    public override string ToString()
    {
        return string.Format("{0} ({1})", Name, Status);
    }
}
