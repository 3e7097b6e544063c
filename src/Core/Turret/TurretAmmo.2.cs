using System;

namespace LCDrone.Core.Turret
{
    /// <summary>
    /// The backup turret's magazine arithmetic, kept apart from Unity so it can be tested.
    /// </summary>
    public static class TurretAmmo
    {
        /// <summary>A full magazine.</summary>
        public const int Capacity = 5;

        /// <summary>What one order adds to the stock.</summary>
        public const int PackSize = 5;

        /// <summary>Most the stock can be bought up to.</summary>
        public const int MaxBoughtStock = 500;

        /// <summary>Most the stock can hold, returned rounds included.</summary>
        public const int MaxStock = 1000;

        public const string BuyName = "ammo";

        /// <summary>
        /// How many rounds should come out of the store for a loaded count: what to top the
        /// magazine up to, and only as much as is actually left in store.
        /// </summary>
        public static int ReloadAmount(int loaded, int stock)
        {
            // A negative loaded count counts as empty, and one over Capacity needs nothing.
            var top = Math.Max(0, Capacity - Math.Max(0, loaded));
            // Loaded 2 with stock 10 takes 3. With stock 1 it takes 1, and a negative stock gives
            // 0.
            return Math.Max(0, Math.Min(top, stock));
        }

        /// <summary>A loaded count pulled back into what a magazine can hold.</summary>
        public static int ClampLoaded(int loaded) => Math.Max(0, Math.Min(Capacity, loaded));
    }
}
