/*
 * Tows the best reachable two-handed item or body in the cargo's collect scope, skipping items
 * whose fetch fails and trying the next. When nothing is found and nothing was skipped, it asks
 * whether to tow the nearest disabled drone instead, and on yes hands over to a TowDroneBehavior.
 * NextStep works as a small state machine over the hasCurrent, offer and towingOffered fields,
 * while ContinueAfterFailedStep feeds failed item ids into the skipped set.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Cargo;
using LCDrone.Core.Navigation;

namespace LCDrone.Core.Tow;

public sealed class TowItemBehavior : CompositeBehavior, IAsksQuestion
{
    public const string NothingToTow = "Nothing to tow here.";

    private readonly IDroneCargo cargo;
    private readonly IDroneNavigator navigator;
    private readonly Action<string> report;
    /// <summary>
    /// Ids whose fetch failed; PickTow leaves them out, and a non-empty set turns "nothing found"
    /// into a failure.
    /// </summary>
    private readonly HashSet<ulong> skipped = new HashSet<ulong>();
    private CollectScope scope;
    private ScrapCandidate current;
    private bool hasCurrent;
    private bool firstStepStarted;
    private int offeredDrone;
    private YesNoPromptBehavior offer;
    private bool towingOffered;

    public static string NothingToTowNoDroneInRange(bool inside)
    {
        return "Nothing to tow here, and no towable drone " + TowCommands.RangeText(inside) + ".";
    }

    public static string OfferDrone(int droneId)
    {
        return string.Format("{0} Tow disabled drone {1} instead?", NothingToTow, droneId);
    }

    public string TowedName { get; private set; }

    public bool WaitingForAnswer => offer != null && offer.IsRunning;

    public string AnswerHint => string.Format("Answer y/yes or n/no: tow drone {0} instead?", offeredDrone);

    public TowItemBehavior(IDroneCargo cargo, IDroneNavigator navigator, Action<string> report)
        : base(TowCommands.Tow)
    {
        this.cargo = cargo;
        this.navigator = navigator;
        this.report = report;
    }

    /// <summary>
    /// Forwards a y/n answer to the pending prompt; false with a null message when there is no
    /// prompt or it rejects the answer.
    /// </summary>
    public bool TryAnswer(bool yes, out string message)
    {
        if (offer == null || !offer.TryAnswer(yes))
        {
            message = null;
            return false;
        }
        message = yes
            ? string.Format("Okay, towing drone {0}.", offeredDrone)
            : string.Format("Leaving drone {0}.", offeredDrone);
        return true;
    }

    protected override void OnStart()
    {
        string blockReason = navigator.GetMoveBlockReason();
        if (blockReason != null)
        {
            Fail(blockReason, FailKind.Other);
            return;
        }
        if (!cargo.TryGetCollectScope(out scope, out string scopeError))
        {
            Fail(scopeError ?? "Don't know where to look.", FailKind.Other);
            return;
        }
        Context.Log(string.Format("'{0}': looking in {1}", Name, scope));
    }

    protected override void OnTick(float deltaTime)
    {
        // A movement block that appears while the question is open fails the behavior.
        if (WaitingForAnswer)
        {
            string blockReason = navigator.GetMoveBlockReason();
            if (blockReason != null)
            {
                Fail(blockReason, FailKind.Other);
                return;
            }
        }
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
        // After the drone-tow step nothing follows.
        if (towingOffered)
            return null;
        if (offer != null)
            return AfterOffer();
        // hasCurrent still set here means the grab step succeeded, because ContinueAfterFailedStep
        // clears it on failure.
        if (hasCurrent)
        {
            hasCurrent = false;
            TowedName = current.Name;
            report("Towing " + current.Name + ".");
            return null;
        }
        if (cargo.Hold.TryGetTowed(out CargoItem towed))
        {
            Fail(TowCommands.TowFull(towed.Name), FailKind.Other);
            return null;
        }

        ScrapPick pick = ScrapSelection.PickTow(cargo.FindScrap(scope), scope, cargo.Hold, skipped);
        if (!pick.Found)
        {
            // A drone is offered only when no item was skipped; with one skipped item the behavior
            // fails with "Couldn't reach anything to tow (1 skipped)."
            if (skipped.Count == 0)
            {
                bool droneOutOfRange = false;
                // 0 means no towable drone; droneOutOfRange then chooses the message that names
                // the range.
                offeredDrone = cargo is ITowDroneCargo towCargo ? towCargo.FindNearestTowableDrone(out droneOutOfRange) : 0;
                if (offeredDrone != 0)
                {
                    offer = new YesNoPromptBehavior(string.Format("ask about drone {0}", offeredDrone), OfferDrone(offeredDrone), report);
                    return offer;
                }
                report(droneOutOfRange ? NothingToTowNoDroneInRange(scope.IsInside) : NothingToTow);
            }
            else
            {
                Fail(string.Format("Couldn't reach anything to tow ({0} skipped).", skipped.Count), FailKind.Other);
            }
            return null;
        }

        current = pick.Best;
        hasCurrent = true;
        Context.Log(string.Format("'{0}': next {1}", Name, current));
        GrabItemBehavior grab = new GrabItemBehavior(cargo, current.Id, current.Name, PickupKind.Tow);
        // An item already within reach is grabbed without a move step.
        if (cargo.IsWithinReach(current.Id))
            return grab;
        return new SequenceBehavior("tow " + current.Name, new DroneBehavior[]
        {
            new MoveToBehavior(navigator, MoveTarget.Item(current.Id, current.Name, PickupKind.Tow), null, null),
            grab
        });
    }

    private TowDroneBehavior AfterOffer()
    {
        // A no, or no recorded answer, ends the behavior without towing.
        if (offer.Answer != true)
            return null;
        // The drone is rechecked because its state may have changed while the question was open.
        DroneTowRefusal refusal = cargo is ITowDroneCargo towCargo
            ? towCargo.CheckTowDrone(offeredDrone)
            : DroneTowRefusal.NotFound;
        if (refusal != DroneTowRefusal.None)
        {
            Fail(TowCommands.DroneRefused(refusal, offeredDrone), FailKind.Other);
            return null;
        }
        towingOffered = true;
        return new TowDroneBehavior(cargo, navigator, offeredDrone, report);
    }

    protected override bool ContinueAfterFailedStep(DroneBehavior step)
    {
        // Only item fetches are skipped and retried; a stuck failure, a movement block, or a
        // failed prompt or drone tow ends the behavior.
        if (!hasCurrent || step.FailKind == FailKind.Stuck || navigator.GetMoveBlockReason() != null)
            return false;
        hasCurrent = false;
        skipped.Add(current.Id);
        Context.Log(string.Format("'{0}': skipped {1}: {2}", Name, current, step.FailReason));
        report(CargoText.Skipped(current.Name, step.FailReason ?? "failed"));
        return true;
    }
}
