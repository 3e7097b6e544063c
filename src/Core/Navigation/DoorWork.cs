/*
 * Times one drone's door interaction as a state machine running from Idle to Working to Opening
 * and back to Idle. Begin starts WorkTime of handle work. Update, given the current time and
 * whether the door is open, returns Open when that time runs out, then waits in Opening until the
 * open wait has passed. It returns ClosedAgain if the door shuts during that wait, and Done once
 * the wait passes. The open wait comes from the door animator's clips through PickOpenClipLength
 * and GetOpenWait, which add OpenMargin.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Navigation;

/// <summary>Clip info the drone copies from the door animator, without the Unity types.</summary>
public readonly struct DoorClip
{
    public readonly string Name;
    public readonly float Length;

    public readonly bool IsLooping;

    public DoorClip(string name, float length, bool isLooping)
    {
        Name = name;
        Length = length;
        IsLooping = isLooping;
    }
}

/// <summary>
/// One in flight door interaction: work on the handle, then hold while the door opens.
///
/// The drone holds until the door has been open for the open wait, and gives the
/// attempt up if the door shuts again before then.
/// </summary>
public sealed class DoorWork
{
    /// <summary>Handle pulling time.</summary>
    public const float WorkTime = 0.75f;

    /// <summary>Minimum time between interactions with one door.</summary>
    public const float ReopenDelay = 1f;

    /// <summary>
    /// Added to the clip length. For example, a clip of 0.8 gives a hold of 0.9, and a clip length
    /// of 0 gives the fallback of 1.2 + 0.1 = 1.3.
    /// </summary>
    public const float OpenMargin = 0.1f;

    /// <summary>Hold time when the door's own open clip cannot be read.</summary>
    public const float FallbackOpenTime = 1.2f;

    /// <summary>
    /// Absolute times in the same clock as the now values passed to Begin and Update.
    /// </summary>
    private float workUntil;
    private float openUntil;
    private float openWait;

    public DoorWorkPhase Phase { get; private set; }

    public bool IsBusy => Phase != DoorWorkPhase.Idle;

    /// <summary>Whether a door may be worked on now that enough time passed since the last attempt.</summary>
    public static bool CanOpen(float lastOpened, float now) => now - lastOpened >= ReopenDelay;

    /// <summary>How long to hold after the door opens before the attempt is done.</summary>
    public static float GetOpenWait(float clipLength) =>
        (clipLength > 0f ? clipLength : FallbackOpenTime) + OpenMargin;

    /// <summary>
    /// Length of the door's own open clip. Only non looping clips whose names read
    /// as 'Open' qualify, and the shortest wins.
    /// </summary>
    public static float PickOpenClipLength(IEnumerable<DoorClip> clips)
    {
        // 0 means no clip qualified, and GetOpenWait turns that into the fallback. For example,
        // among "DoorOpen" at 1.0, a looping "OpenLoop" and "Opened" at 0.5, only "DoorOpen"
        // counts, giving 1.0.
        float shortest = 0f;
        foreach (DoorClip clip in clips)
            if (!clip.IsLooping && clip.Length > 0f && IsOpenClipName(clip.Name)
                && (shortest <= 0f || clip.Length < shortest))
                shortest = clip.Length;
        return shortest;
    }

    /// <summary>Whether a clip name reads as an open, not a close or an idle.</summary>
    private static bool IsOpenClipName(string name) =>
        name != null
        && Contains(name, "Open")
        && !Contains(name, "Opened")
        && !Contains(name, "Close")
        && !Contains(name, "Idle");

    /// <summary>
    /// Ignores case, so "OPEN" and "open" both match.
    /// </summary>
    private static bool Contains(string text, string part) =>
        text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Restarts from Working even if an interaction is already in progress, replacing the stored
    /// open wait.
    /// </summary>
    public void Begin(float now, float doorOpenWait)
    {
        Phase = DoorWorkPhase.Working;
        workUntil = now + WorkTime;
        openWait = doorOpenWait;
    }

    public DoorWorkStep Update(float now, bool doorOpen)
    {
        switch (Phase)
        {
            case DoorWorkPhase.Working:
                // A door found open skips the rest of the handle work and never returns Open, so
                // Open is reported only when the handle time actually ran out.
                if (doorOpen)
                {
                    // Already open.
                    StartOpening(now);
                    return DoorWorkStep.None;
                }

                if (now < workUntil)
                    return DoorWorkStep.None;
                StartOpening(now);
                return DoorWorkStep.Open;

            case DoorWorkPhase.Opening:
                if (!doorOpen)
                {
                    // It shut again before the hold was over.
                    Phase = DoorWorkPhase.Idle;
                    return DoorWorkStep.ClosedAgain;
                }

                // openUntil was set when Opening began, so the hold is counted from the moment the
                // door was seen open.
                if (now < openUntil)
                    return DoorWorkStep.None;
                Phase = DoorWorkPhase.Idle;
                return DoorWorkStep.Done;

            // When Idle, Update has no effect.
            default:
                return DoorWorkStep.None;
        }
    }
    /// <summary>
    /// Drops the interaction without touching the stored times, which the next Begin overwrites.
    /// </summary>
    public void Cancel() => Phase = DoorWorkPhase.Idle;

    private void StartOpening(float now)
    {
        Phase = DoorWorkPhase.Opening;
        openUntil = now + openWait;
    }
}
