/*
 * Runs a collect as a chain of child steps under CompositeBehavior. Each NextStep call rescans the
 * scope through the cargo, picks the best pickable scrap with ScrapSelection, and returns a pickup
 * step: a grab, or a move followed by a grab. When no scrap qualifies, it offers ground equipment
 * through a yes/no prompt step. The previous step's outcome is folded in at the top of NextStep,
 * where a success is counted, or in ContinueAfterFailedStep, where the item is skipped. When
 * nothing pickable is left, NextStep reports a summary and returns null, which succeeds the
 * composite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Mapping;
using LCDrone.Core.Navigation;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Collects everything scrap-like in one area: goes to each item (within reach: stands where it is),
/// picks it up; repeats until it finds nothing. One summary when it's done.
/// </summary>
public sealed class CollectScrapBehavior : CompositeBehavior, IAsksQuestion
{
    private readonly IDroneCargo cargo;
    private readonly IDroneNavigator navigator;
    private readonly Action<string> report;
    private readonly bool canTow;
    /// <summary>
    /// Ids declined at the prompt or whose pickup step failed; SkippedCount is its size, and
    /// together with ignoredAfterDrop it keeps those items out of every later scan.
    /// </summary>
    private readonly HashSet<ulong> skipped = new();
    // Items that were just dropped, so the collect doesn't pick them right back up.
    private readonly HashSet<ulong> ignoredAfterDrop = new();

    // Big / two-handed items we noticed but can't carry — worth saying so once instead of leaving it mute.
    private readonly HashSet<ulong> reportedTwoHanded = new();
    /// <summary>
    /// Names in the order first seen; repeated in the end-of-collect report, and any entry makes
    /// OnlyUnreachable false.
    /// </summary>
    private readonly List<string> twoHandedNames = new();

    private CollectScope scope;
    private EquipmentPromptBehavior equipmentPrompt;
    /// <summary>
    /// Only meaningful while hasCurrent is true; it is the item the running step is for.
    /// </summary>
    private ScrapCandidate current;
    private bool hasCurrent;
    /// <summary>
    /// True once the running step is a pickup of current, so its success is counted on the next
    /// NextStep; false while the equipment prompt is the running step.
    /// </summary>
    private bool currentPickupStarted;
    private bool firstStepStarted;
    /// <summary>
    /// Stuck failures since the last successful pickup; non-stuck failures neither reset nor raise
    /// it.
    /// </summary>
    private int consecutiveStuck;

    /// <summary>
    /// With 2, two stuck pickups with no successful pickup between them end the collect, e.g.
    /// stuck, then taken by someone, then stuck again.
    /// </summary>
    public const int MaxConsecutiveStuck = 2;

    public int Collected { get; private set; }
    public int SkippedCount => skipped.Count;
    /// <summary>Items found but never reachable — a second scan can't help.</summary>
    public int UnreachableCount { get; private set; }
    /// <summary>Everything found was out of reach. Lets the caller say something better than "nothing found".</summary>
    public bool OnlyUnreachable { get; private set; }
    /// <summary>Nothing at all in the area (and nothing skipped) — distinct from “couldn’t get to what’s there”.</summary>
    public bool NothingFound { get; private set; }
    public CollectScope Scope => scope;
    /// <summary>True while the drone is waiting for the player to answer a question.</summary>
    public bool WaitingForEquipmentAnswer => equipmentPrompt != null && equipmentPrompt.IsRunning;
    /// <summary>
    /// Ids added here stay excluded for the rest of this collect.
    /// </summary>
    public void IgnoreDroppedItem(ulong itemId) => ignoredAfterDrop.Add(itemId);

    public CollectScrapBehavior(IDroneCargo cargo, IDroneNavigator navigator, Action<string> report, string name = null, bool canTow = false)
        : base(name ?? "collect scrap")
    {
        this.cargo = cargo;
        this.canTow = canTow;
        this.navigator = navigator;
        this.report = report;
    }

    bool IAsksQuestion.WaitingForAnswer => WaitingForEquipmentAnswer;
    string IAsksQuestion.AnswerHint => "Answer y/yes or n/no to the equipment prompt.";
    bool IAsksQuestion.TryAnswer(bool yes, out string message) => TryAnswerEquipment(yes, out message);

    /// <summary>
    /// Only answers while a prompt exists, is running and is unanswered; otherwise message is null.
    /// A successful answer succeeds the prompt step, and the composite reads PickupApproved on its
    /// next tick.
    /// </summary>
    public bool TryAnswerEquipment(bool pickup, out string message)
    {
        var prompt = equipmentPrompt;
        if (prompt == null || !prompt.TryAnswer(pickup))
        {
            message = null;
            return false;
        }

        message = pickup ? "Okay, picking up " + prompt.ItemName + "." : "Leaving " + prompt.ItemName + " here.";
        return true;
    }

    /// <summary>
    /// Replaces CompositeBehavior.OnStart without calling it, so only the move blocker and scope
    /// are checked here; the first child starts on the first tick.
    /// </summary>
    protected override void OnStart()
    {
        var blocked = navigator.GetMoveBlockReason();
        if (blocked != null)
        {
            Fail(blocked);
            return;
        }

        if (!cargo.TryGetCollectScope(out scope, out var scopeError))
        {
            Fail(scopeError ?? "Don't know where to collect.");
            return;
        }
        Context.Log(string.Format("'{0}': collecting {1}", Name, scope));
    }

    protected override void OnTick(float deltaTime)
    {
        // While waiting on the player, a move blocker that appears fails the collect instead of
        // leaving the question open.
        if (WaitingForEquipmentAnswer)
        {
            var blocked = navigator.GetMoveBlockReason();
            if (blocked != null)
            {
                Fail(blocked);
                return;
            }
        }

        // The first tick runs the composite's start, which calls NextStep for the first child;
        // later ticks tick the running child and advance.
        if (!firstStepStarted)
        {
            firstStepStarted = true;
            base.OnStart();
        }
        else
        {
            base.OnTick(deltaTime);
        }
    }

    protected override DroneBehavior NextStep()
    {
        var tooHeavy = 0;
        ScrapCandidate? nextTooHeavy = null;

        while (true)
        {
            if (hasCurrent)
            {
                // The prompt just finished. No answer fails the collect, a no skips the item and
                // rescans, and a yes starts the pickup with equipment allowed.
                if (equipmentPrompt != null)
                {
                    var approved = equipmentPrompt.PickupApproved;
                    if (!approved.HasValue)
                    {
                        Fail("equipment prompt ended without an answer");
                        return null;
                    }

                    equipmentPrompt = null;
                    if (!approved.Value)
                    {
                        skipped.Add(current.Id);
                        Context.Log(string.Format("'{0}': declined equipment {1}", Name, current));
                        report("Skipped " + current.Name + ": you chose not to pick it up.");
                        hasCurrent = false;
                        continue;
                    }

                    currentPickupStarted = true;
                    return CreatePickup(current, allowEquipment: true);
                }

                // The previous pickup succeeded, so it is counted and the stuck streak is reset.
                if (currentPickupStarted)
                {
                    Collected++;
                    consecutiveStuck = 0;
                    hasCurrent = false;
                    currentPickupStarted = false;
                }
            }

            // Scan again on every step; the area changes as the drone moves.
            var candidates = cargo.FindScrap(scope);
            // Two-handed non-equipment in scope is announced once per id, because HashSet.Add
            // returns false on repeats. It is never picked, since the scrap check rejects
            // two-handed items.
            foreach (var candidate in candidates)
            {
                if (!candidate.IsEquipment && candidate.Has(ScrapItemFlags.TwoHanded)
                    && !candidate.Has(ScrapItemFlags.DockedApparatus)
                    && scope.Contains(candidate.Room, candidate.Position) && reportedTwoHanded.Add(candidate.Id))
                {
                    twoHandedNames.Add(candidate.Name);
                    report(canTow
                        ? "Skipped " + candidate.Name + ": two-handed, use tow."
                        : "Skipped " + candidate.Name + ": this drone can't carry two-handed scrap.");
                }
            }
            // Rebuilt on every scan so newly skipped or dropped ids apply right away.
            var unavailable = new HashSet<ulong>(skipped);
            unavailable.UnionWith(ignoredAfterDrop);

            // Scrap always comes first; equipment is only considered when no scrap is pickable.
            var pick = ScrapSelection.Pick(candidates, scope, cargo.Hold, unavailable);
            tooHeavy = pick.TooHeavy;
            nextTooHeavy = pick.NextTooHeavy;
            if (pick.Found)
            {
                current = pick.Best;
                hasCurrent = true;
                currentPickupStarted = true;
                Context.Log(string.Format("'{0}': next scrap {1}", Name, current));
                return CreatePickup(current);
            }

            var equipmentPick = ScrapSelection.PickEquipment(candidates, scope, cargo.Hold, unavailable);
            tooHeavy += equipmentPick.TooHeavy;
            // Too-heavy counts add up across both picks; the equipment pick's best too-heavy item
            // is only used when the scrap pick had none.
            nextTooHeavy ??= equipmentPick.NextTooHeavy;
            if (equipmentPick.Found)
            {
                current = equipmentPick.Best;
                hasCurrent = true;
                // Nothing is counted for this item until the prompt is answered yes and its pickup
                // succeeds.
                currentPickupStarted = false;
                Context.Log(string.Format("'{0}': asking about equipment {1}", Name, current));
                equipmentPrompt = new EquipmentPromptBehavior(current.Name, report);
                return equipmentPrompt;
            }

            Context.Log(string.Format("'{0}': done, collected {1}, skipped {2}, {3} too heavy", Name, Collected, skipped.Count, tooHeavy));

            // NothingFound ignores two-handed items, so their names can still be reported below.
            // Example: nothing collected, two items skipped as unreachable, and nothing too heavy
            // or two-handed gives UnreachableCount 2 equal to skipped.Count 2. OnlyUnreachable is
            // then true and no summary is sent; one more declined item makes skipped 3, and the
            // summary is sent.
            NothingFound = Collected == 0 && skipped.Count == 0 && tooHeavy == 0;
            OnlyUnreachable = Collected == 0 && UnreachableCount > 0 && skipped.Count == UnreachableCount
                && tooHeavy == 0 && twoHandedNames.Count == 0;

            // Empty and only-unreachable results are reported by the caller.
            if (!NothingFound && !OnlyUnreachable)
            {
                report(CargoText.FormatCollected(Collected, skipped.Count, tooHeavy, cargo.Hold));
                if (tooHeavy > 0 && nextTooHeavy.HasValue)
                {
                    report(CargoText.FormatTooHeavy(nextTooHeavy.Value, tooHeavy, cargo.Hold));
                }
            }

            if (twoHandedNames.Count > 0)
            {
                report(canTow
                    ? "Two-handed, use tow: " + string.Join(", ", twoHandedNames) + "."
                    : "This drone can't carry two-handed scrap: " + string.Join(", ", twoHandedNames) + ".");
            }

            // Returning null makes the composite succeed.
            return null;
        }
    }

    /// <summary>
    /// Within reach, the grab alone is the step; otherwise a sequence moves to the item first, and
    /// allowEquipment is passed to the move target too.
    /// </summary>
    private DroneBehavior CreatePickup(ScrapCandidate candidate, bool allowEquipment = false)
    {
        var grab = new GrabItemBehavior(cargo, candidate.Id, candidate.Name, allowEquipment);
        if (cargo.IsWithinReach(candidate.Id))
        {
            return grab; // Already within reach — grab from here.
        }

        return new SequenceBehavior("collect " + candidate.Name,
            new MoveToBehavior(navigator, MoveTarget.Item(candidate.Id, candidate.Name, allowEquipment)),
            grab);
    }

    /// <summary>
    /// The composite calls this once per failed step. Returning false fails the collect with the
    /// step's reason; returning true moves the item into skipped and goes on to the next step.
    /// </summary>
    protected override bool ContinueAfterFailedStep(DroneBehavior step)
    {
        if (!hasCurrent)
        {
            return false;
        }

        // A move blocker is not a stuck item — stopping is the only right move.
        if (navigator.GetMoveBlockReason() != null)
        {
            return false;
        }

        hasCurrent = false;
        currentPickupStarted = false;
        skipped.Add(current.Id);

        // Stuck failures also count as unreachable; other failures count only when their reason
        // matches IsUnreachable.
        var stuck = step.FailKind == FailKind.Stuck;
        var unreachable = stuck || IsUnreachable(step.FailReason);
        if (unreachable)
        {
            UnreachableCount++;
        }

        Context.Log(string.Format("'{0}': skipped {1}: {2}", Name, current, step.FailReason));

        if (stuck)
        {
            consecutiveStuck++;
            if (consecutiveStuck >= MaxConsecutiveStuck)
            {
                Context.Log(string.Format("'{0}': {1} pickups in a row got stuck, stopping", Name, consecutiveStuck));
                // Fail runs here first, so the composite's later Fail with the step's reason is
                // ignored because the status is no longer Running; this message and FailKind.Stuck
                // are what remain.
                if (Collected > 0)
                {
                    report(CargoText.FormatCollected(Collected, skipped.Count, 0, cargo.Hold));
                }
                Fail(string.Format("{0}. {1} pickups in a row got stuck, so the collect stops here.", step.FailReason, consecutiveStuck), FailKind.Stuck);
                return false;
            }
        }

        // Out-of-reach leftovers are described once at the end; other skips
        // (taken, not scrap, unavailable) are still worth saying.
        if (!unreachable)
        {
            report(CargoText.Skipped(current.Name, step.FailReason ?? "failed"));
        }

        return true;
    }

    /// <summary>
    /// Plain text matching on the child's failure message: substring checks for three phrases and
    /// ordinal prefix checks for two; null never matches.
    /// </summary>
    private static bool IsUnreachable(string reason)
    {
        return reason != null &&
            (reason.Contains("reachable point") ||
             reason.Contains("out of reach") ||
             reason.Contains("path blocked") ||
             reason.StartsWith("Can't reach ", StringComparison.Ordinal) ||
             reason.StartsWith("couldn't plan a route", StringComparison.Ordinal));
    }
}
