/*
 * Debounces a drone being held back. Update is called with the current time and the squared
 * forward speed, and returns true only after the speed has stayed below 0.05 (about 0.22 in plain
 * speed) without a break for HeldBackTime. since is the start of the current slow stretch, or -1
 * when there is none.
 */
namespace LCDrone.Core.Navigation;

/// <summary>
/// How long a drone must be held back before something counts.
/// </summary>
public sealed class HeldBackTimer
{
    /// <summary>Squared forward speed below which the drone counts as held back.</summary>
    public const float HeldBackSpeedSqr = 0.05f;
    public const float HeldBackTime = 0.5f;
    public const float MaxGap = 0.5f;

    private float since = -1f;
    private float lastUpdate = float.NegativeInfinity;

    /// <returns>True once the drone has been held back for at least <see cref="HeldBackTime"/>.</returns>
    /// <remarks>
    /// A gap between updates longer than <see cref="MaxGap"/> drops the accumulated
    /// time, so two separate standstills do not read as one.
    /// </remarks>
    public bool Update(float now, float speedSqr)
    {
        // For example, updates at 0.0 and 0.7 are 0.7 apart, more than MaxGap, so the slow time
        // starts over. The first update always resets, because lastUpdate starts at negative
        // infinity.
        if (now - lastUpdate > MaxGap)
            since = -1f;
        lastUpdate = now;

        if (speedSqr >= HeldBackSpeedSqr)
        {
            since = -1f;
            return false;
        }

        if (since < 0f)
            since = now;
        // For example, if the drone has been slow since 1.0, this returns true at 1.5.
        return now - since >= HeldBackTime;
    }

    /// <summary>
    /// Leaves lastUpdate alone, so the gap check still measures from the last Update call.
    /// </summary>
    public void Reset() => since = -1f;
}
