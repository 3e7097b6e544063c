/*
 * Moves to disabled drone n and hooks it, retrying the hook once after moving closer. Steps come
 * from NextStep: a move when out of reach, then a hook step. The nested HookDroneStep sets the
 * shared hooked flag on success, which makes the next NextStep report and finish; until then every
 * tick rechecks that the tow is empty and the target still towable.
 */
using System;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Cargo;
using LCDrone.Core.Navigation;

namespace LCDrone.Core.Tow;

public sealed class TowDroneBehavior : CompositeBehavior
{
    /// <summary>
    /// Total hook tries, counting the first: a failed first hook gets one more approach and hook,
    /// and a second failure ends the behavior.
    /// </summary>
    public const int MaxHookAttempts = 2;

    private readonly IDroneCargo cargo;
    private readonly ITowDroneCargo tow;
    private readonly IDroneNavigator navigator;
    private readonly Action<string> report;
    private bool moved;
    private bool moveAgain;
    private int hookAttempts;
    private bool hooked;
    private bool firstStepStarted;

    public int TargetDroneId { get; }

    public TowDroneBehavior(IDroneCargo cargo, IDroneNavigator navigator, int targetDroneId, Action<string> report)
        : base("tow " + CargoItem.DroneName(targetDroneId))
    {
        this.cargo = cargo;
        // Throws when the cargo has no drone-tow support, so tow is never null afterwards.
        tow = cargo as ITowDroneCargo ?? throw new ArgumentException("The cargo can't tow.", nameof(cargo));
        this.navigator = navigator;
        TargetDroneId = targetDroneId;
        this.report = report;
    }

    protected override void OnStart()
    {
        string blockReason = navigator.GetMoveBlockReason();
        if (blockReason != null)
        {
            Fail(blockReason, FailKind.Other);
            return;
        }
        CheckTarget();
    }

    protected override void OnTick(float deltaTime)
    {
        // Once hooked, the check is skipped; before that, a target that becomes refused or a tow
        // slot that fills fails the whole behavior.
        if (!hooked && !CheckTarget())
            return;
        // base.OnStart, which requests the first step, waits for the first tick that passes the
        // target check.
        if (!firstStepStarted)
        {
            firstStepStarted = true;
            base.OnStart();
            return;
        }
        base.OnTick(deltaTime);
    }

    protected override DroneBehavior NextStep()
    {
        if (hooked)
        {
            report("Towing " + CargoItem.DroneName(TargetDroneId) + ".");
            return null;
        }
        // Moves at most once unless a failed hook asked for another approach; a target already
        // within reach goes straight to hooking.
        if (moveAgain || (!moved && !tow.IsDroneWithinReach(TargetDroneId)))
        {
            moved = true;
            moveAgain = false;
            return new MoveToBehavior(navigator, MoveTarget.Drone(TargetDroneId), null, null);
        }
        hookAttempts++;
        return new HookDroneStep(this);
    }

    protected override bool ContinueAfterFailedStep(DroneBehavior step)
    {
        // Only failed hooks are retried, and not while movement is blocked; a failed move ends the
        // behavior.
        if (!(step is HookDroneStep) || hookAttempts >= MaxHookAttempts || navigator.GetMoveBlockReason() != null)
            return false;
        Context.Log("'" + Name + "': hook failed (" + step.FailReason + "), moving closer once more");
        moveAgain = true;
        return true;
    }

    private bool CheckTarget()
    {
        if (cargo.Hold.TryGetTowed(out CargoItem towed))
        {
            Fail(TowCommands.TowFull(towed.Name), FailKind.Other);
            return false;
        }
        DroneTowRefusal refusal = tow.CheckTowDrone(TargetDroneId);
        if (refusal != DroneTowRefusal.None)
        {
            Fail(TowCommands.DroneRefused(refusal, TargetDroneId), FailKind.Other);
            return false;
        }
        return true;
    }

    private sealed class HookDroneStep : DroneBehavior
    {
        private readonly TowDroneBehavior owner;

        public HookDroneStep(TowDroneBehavior owner)
            : base("hook " + CargoItem.DroneName(owner.TargetDroneId))
        {
            this.owner = owner;
        }

        protected override void OnStart()
        {
            if (owner.tow.TryTowDrone(owner.TargetDroneId, out string reason))
            {
                owner.hooked = true;
                Succeed();
                return;
            }
            Fail(reason ?? "Couldn't hook " + CargoItem.DroneName(owner.TargetDroneId) + ".", FailKind.Other);
        }
    }
}
