/*
 * Magazine and reserve arithmetic: ReloadAmount gives the rounds needed to fill the 5-round
 * magazine from the reserve, never negative, and ClampLoaded keeps a count within 0..5.
 */
using System;

namespace LCDrone.Core.Turret;

/// <summary>
/// The turret's tiny magazine and reserve. Pure arithmetic, split out so the
/// load cap and stock bookkeeping can be tested away from Unity and the game.
/// </summary>
public static class TurretAmmo
{
    /// <summary>Rounds the magazine holds.</summary>
    public const int Capacity = 5;

    /// <summary>One terminal order's worth of spare rounds.</summary>
    public const int PackSize = 5;

    /// <summary>The cap on bought spare rounds.</summary>
    public const int MaxBoughtStock = 500;

    /// <summary>The cap on the reserve.</summary>
    public const int MaxStock = 1000;

    /// <summary>The terminal command that orders more rounds.</summary>
    public const string BuyName = "ammo";

    /// <summary>How many rounds the loader moves to top up the magazine.</summary>
    public static int ReloadAmount(int loaded, int stock)
    {
        // Loaded 3 with stock 10 moves 2, and with stock 1 moves 1. A negative stock, or a
        // magazine already at 5 or more, moves 0.
        return Math.Max(0, Math.Min(Capacity - Math.Max(0, loaded), stock));
    }

    /// <summary>The magazine count, clamped into range.</summary>
    public static int ClampLoaded(int loaded)
    {
        return Math.Max(0, Math.Min(Capacity, loaded));
    }
}
