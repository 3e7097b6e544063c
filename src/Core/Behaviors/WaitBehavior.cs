/*
 * Counts time only from the ticks it receives and succeeds once their summed deltas reach Seconds.
 * A zero or negative wait succeeds as soon as it starts.
 */
using System;

namespace LCDrone.Core.Behaviors;

/// <summary>
/// Waits for a fixed amount of time, counted from the ticks it receives.
/// </summary>
public sealed class WaitBehavior : DroneBehavior
{
    public float Seconds { get; }
    public float Elapsed { get; private set; }

    public WaitBehavior(float seconds, string? name = null) : base(name ?? DefaultName(seconds))
    {
        // With NaN, every comparison in OnStart and OnTick is false, so the wait would never
        // finish.
        if (float.IsNaN(seconds))
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), "Wait time can't be NaN.");
        }
        Seconds = seconds;
    }

    protected override void OnStart()
    {
        if (Seconds <= 0f)
        {
            Succeed();
        }
    }

    protected override void OnTick(float deltaTime)
    {
        Elapsed += deltaTime;
        if (Elapsed >= Seconds)
        {
            Succeed();
        }
    }

    /// <summary>
    /// For example, 2 gives "wait 2s" and 0.333333 gives "wait 0.33s"; the invariant culture keeps
    /// the decimal point a dot.
    /// </summary>
    private static string DefaultName(float seconds) =>
        "wait " + seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "s";
}
