/*
 * Registering makes this the static Instance read by DockGrant. Provide passes the base price and
 * whether the dock is included to DockPricing.ListedPrice.
 */
using Dawn;
using Dusk;
using LCDrone.Core.Save;
using UnityEngine;

namespace LCDrone.Drone
{
    public sealed class LCDroneDronePricingStrategy : DuskPricingStrategy
    {
        private const int FallbackPrice = 500;

        [SerializeField] private DuskItemDefinition definition;

        internal static LCDroneDronePricingStrategy Instance { get; private set; }

        internal int BasePrice
        {
            get
            {
                // Falls back to 500 without a definition, and to the definition's Cost when no
                // configured cost exists.
                if (definition == null) return FallbackPrice;
                return definition.Config?.Cost?.Value ?? definition.Cost;
            }
        }

        public override void Register(NamespacedKey id) => Instance = this;

        public override int Provide() =>
            DockPricing.ListedPrice(BasePrice, DockGrant.NextDroneIncludesDock);
    }
}
