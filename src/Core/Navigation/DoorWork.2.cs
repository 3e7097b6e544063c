using System;
using System.Collections.Generic;

namespace LCDrone.Core.Navigation
{
    /// <summary>A door animation clip's name, length and looping flag.</summary>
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

    /// <summary>The drone physically operates a closed door: it works at it until the door opens.</summary>
    /// <remarks>
    /// Schedule: <c>Working</c> for <see cref="WorkTime"/> seconds, then open and wait for the door's
    /// animation to finish.  If the door closes again before that, the step reports it.
    /// <para>Working is a delay only: no effect on the door happens until it opens.</para>
    /// </remarks>
    public sealed class DoorWork
    {
        /// <summary>Time the drone spends at the closed door before it opens.</summary>
        public const float WorkTime = 0.75f;

        /// <summary>A door is worked again only after this long has passed since the previous opening.</summary>
        public const float ReopenDelay = 1f;

        /// <summary>Margin added over the opening wait.</summary>
        public const float OpenMargin = 0.1f;

        /// <summary>Opening wait used when no clip length is known.</summary>
        public const float FallbackOpenTime = 1.2f;

        /// <summary>
        /// Times are in the caller's clock, the same one passed as now.
        /// </summary>
        private float workUntil;
        private float openUntil;
        private float openWait;

        public DoorWorkPhase Phase { get; private set; }

        /// <summary>True while the drone is working at a door or waiting for it to open.</summary>
        public bool IsBusy { get { return Phase != DoorWorkPhase.Idle; } }

        /// <summary>True when <paramref name="lastOpened"/> was at least <see cref="ReopenDelay"/> before
        /// <paramref name="now"/>.</summary>
        public static bool CanOpen(float lastOpened, float now)
        {
            // Example: last opened at 10, so 10.9 gives false and 11 gives true.
            return now - lastOpened >= ReopenDelay;
        }

        /// <summary>How long to wait for the door to finish opening: the clip length, or
        /// <see cref="FallbackOpenTime"/> when there is none, plus <see cref="OpenMargin"/>.</summary>
        public static float GetOpenWait(float clipLength)
        {
            // Example: a 0.8 s clip waits 0.9 s, and no clip waits 1.3 s.
            return (clipLength > 0f ? clipLength : FallbackOpenTime) + OpenMargin;
        }

        /// <summary>The shortest non-looping opening clip length, or 0 if there is none.</summary>
        public static float PickOpenClipLength(IEnumerable<DoorClip> clips)
        {
            // Starts at 0, so the first qualifying clip is always taken.
            float best = 0f;
            foreach (var clip in clips)
            {
                if (clip.IsLooping || clip.Length <= 0f || !IsOpenClipName(clip.Name))
                    continue;
                if (best <= 0f || clip.Length < best)
                    best = clip.Length;
            }

            return best;
        }

        /// <summary>A clip whose name mentions opening, but not "Opened", "Close" or "Idle".</summary>
        private static bool IsOpenClipName(string name)
        {
            // Example: "DoorOpen" qualifies, but "DoorOpened" and "OpenIdle" do not.
            return name != null && Contains(name, "Open") && !Contains(name, "Opened")
                && !Contains(name, "Close") && !Contains(name, "Idle");
        }

        /// <summary>Case-insensitive substring test.</summary>
        private static bool Contains(string text, string part)
        {
            return text.Contains(part, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Begins a working at a closed door.</summary>
        /// <param name="doorOpenWait">Seconds to wait after opening for the door's animation to finish.</param>
        public void Begin(float now, float doorOpenWait)
        {
            // Overwrites any working already in progress.
            Phase = DoorWorkPhase.Working;
            workUntil = now + WorkTime;
            openWait = doorOpenWait;
        }

        /// <param name="doorOpen">Live state of the door being worked.</param>
        public DoorWorkStep Update(float now, bool doorOpen)
        {
            switch (Phase)
            {
                case DoorWorkPhase.Working:
                    // The door opened without the drone, so the wait begins and None is returned
                    // instead of Open, so the caller does not open it again.
                    if (doorOpen)
                    {
                        StartOpening(now);
                        return DoorWorkStep.None;
                    }
                    if (now < workUntil)
                        return DoorWorkStep.None;

                    // Open is returned only on this path, once the work time has fully passed.
                    StartOpening(now);
                    return DoorWorkStep.Open;

                case DoorWorkPhase.Opening:
                    // A door that shuts during the wait ends the working at once.
                    if (!doorOpen)
                    {
                        Phase = DoorWorkPhase.Idle;
                        return DoorWorkStep.ClosedAgain;
                    }
                    if (now < openUntil)
                        return DoorWorkStep.None;

                    Phase = DoorWorkPhase.Idle;
                    return DoorWorkStep.Done;

                default:
                    return DoorWorkStep.None;
            }
        }

        /// <summary>Abandons the current working without consulting the door.</summary>
        public void Cancel()
        {
            // The timers are left as they are. The next Begin overwrites them.
            Phase = DoorWorkPhase.Idle;
        }

        private void StartOpening(float now)
        {
            Phase = DoorWorkPhase.Opening;
            openUntil = now + openWait;
        }
    }
}
