using System;

namespace LCDrone.Core.Turret
{
    /// <summary>
    /// Ammo bought and not yet loaded, kept away from Unity so its rules can be tested.
    /// </summary>
    /// <remarks>
    /// Each order buys another <see cref="TurretAmmo.PackSize"/>, up to
    /// <see cref="TurretAmmo.MaxBoughtStock"/>.
    /// </remarks>
    public sealed class TurretAmmoStock
    {
        public TurretAmmoStock(int count = 0)
        {
            // Held to 0..MaxStock, so a starting count above MaxBoughtStock is kept.
            Count = Math.Max(0, Math.Min(TurretAmmo.MaxStock, count));
        }

        public int Count { get; private set; }

        /// <summary>
        /// Returned rounds can raise the stock past MaxBoughtStock, and then no pack can be bought.
        /// At 496, adding 5 gives 501, which is refused.
        /// </summary>
        public bool CanBuyPack => Count + TurretAmmo.PackSize <= TurretAmmo.MaxBoughtStock;

        /// <summary>
        /// Adds a pack; false for one that would be too much.
        /// </summary>
        public bool AddPack()
        {
            if (!CanBuyPack)
            {
                return false;
            }

            Count += TurretAmmo.PackSize;
            return true;
        }

        /// <summary>
        /// Puts rounds back into the stock, up to <see cref="TurretAmmo.MaxStock"/>.
        /// </summary>
        public void Return(int bursts)
        {
            // Zero or negative returns are ignored, and rounds past MaxStock are lost.
            if (bursts > 0)
            {
                Count = Math.Min(TurretAmmo.MaxStock, Count + bursts);
            }
        }

        /// <summary>
        /// Takes rounds out of the stock; false when there aren't that many.
        /// </summary>
        public bool TryTake(int bursts)
        {
            // A negative count is refused. Taking 0 always succeeds.
            if (bursts < 0 || bursts > Count)
            {
                return false;
            }

            Count -= bursts;
            return true;
        }

        public void Clear()
        {
            Count = 0;
        }
    }
}
