/*
 * Timer state machine for turret shots: Tick builds up a lock-on while a target is held, returns
 * true once per shot, and then blocks aiming for the cooldown.
 */
using System;

namespace LCDrone.Core.Turret;

public sealed class TurretFireControl
{
    public const float WindUp = 1.5f;
    public const float BurstDuration = 1.5f;
    public const float Rest = 0.5f;
    public const float Cooldown = 2f;
    public const float Range = 15f;
    public const float ReleaseRange = 18f;

    private float cooling;
    /// <summary>
    /// -1 means not aiming; the first tick with a target sets 0 without adding its deltaTime.
    /// </summary>
    private float aiming = -1f;

    public bool IsAiming => aiming >= 0f;

    public bool IsCooling => cooling > 0f;

    /// <summary>
    /// With Cooldown 2 and Rest 0.5, the first 1.5 s of cooldown count as firing, matching
    /// BurstDuration, and the last 0.5 s as rest.
    /// </summary>
    public bool IsFiring => cooling > Rest;

    public bool Tick(float deltaTime, bool hasTarget)
    {
        if (cooling > 0f)
        {
            cooling = Math.Max(0f, cooling - deltaTime);
            aiming = -1f;
            return false;
        }
        if (!hasTarget)
        {
            aiming = -1f;
            return false;
        }
        aiming = aiming < 0f ? 0f : aiming + deltaTime;
        if (aiming < WindUp)
            return false;
        aiming = -1f;
        cooling = Cooldown;
        return true;
    }

    public static bool InRange(float distance, bool currentTarget)
    {
        // Hysteresis: a new target must be within 15 m, but the current one is kept up to 18 m.
        return distance <= (currentTarget ? ReleaseRange : Range);
    }

    public void RestartLockOn()
    {
        aiming = -1f;
    }

    public void Reset()
    {
        aiming = -1f;
        cooling = 0f;
    }
}
