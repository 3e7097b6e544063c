/*
 * Sells drone upgrades for the crew's shared terminal credits. Prices come from a credits cost
 * rule fed by GetBasePrice, which reads each catalog definition's configured price. TryBuy checks
 * the terminal, item requirements, balance and fleet save, then asks the drone to apply the
 * upgrade, and deducts credits only if that succeeds. The terminal is looked up lazily and cached.
 */
using LCDrone.Core.Upgrades;

namespace LCDrone.Drone;

    internal sealed class DroneUpgradeShop : IDroneUpgradeShop
    {
        private readonly DroneController drone;
        private Terminal terminal;
        private readonly IUpgradeCostRule costRule = new CreditsCostRule(GetBasePrice);

        internal DroneUpgradeShop(DroneController drone) => this.drone = drone;

        public bool Enabled => Plugin.BoundConfig.UpgradesEnabled.Value;
        public DroneUpgrades Levels => drone.Upgrades;
        public int BaseMaxHealth => Plugin.BoundConfig.MaxHealth.Value;

        public bool OnShip => drone.IsOnShipNow;

        /// <summary>
        /// Reports 0 credits while no Terminal exists in the scene.
        /// </summary>
        public int Credits => FindTerminal()?.groupCredits ?? 0;

        public UpgradeCost GetCost(UpgradeDefinition definition, int level)
            => costRule.GetCost(definition, level);

        public bool TryBuy(UpgradeDefinition definition, int level, UpgradeCost cost)
        {
            var t = FindTerminal();
            // Refuses any cost that needs items, because this method only deducts credits.
            if (t == null || cost.Items.Count > 0 || t.groupCredits < cost.Credits) return false;

            if (drone.IsOwned && !DroneFleetSave.Ready)
            {
                Plugin.Logger.LogWarning(
                    $"[Drone {drone.DroneId}] Upgrade refused: the drone fleet save isn't available.");
                return false;
            }

            // Credits are taken only after the drone accepts the upgrade, so a refused apply costs
            // nothing.
            if (!drone.ApplyBoughtUpgradeFromServer(definition, level)) return false;

            t.groupCredits -= cost.Credits;
            // Sends the new balance to clients along with the unchanged dropship item count.
            t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            return true;
        }

        private Terminal FindTerminal()
        {
            // The search repeats on each call while no terminal has been found.
            if (terminal == null) terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            return terminal;
        }

        private static int GetBasePrice(UpgradeDefinition definition)
        {
            var config = Plugin.BoundConfig;
            if (ReferenceEquals(definition, UpgradeCatalog.Health)) return config.HealthUpgradePrice.Value;
            if (ReferenceEquals(definition, UpgradeCatalog.Speed)) return config.SpeedUpgradePrice.Value;
            if (ReferenceEquals(definition, UpgradeCatalog.Weight)) return config.WeightUpgradePrice.Value;
            if (ReferenceEquals(definition, UpgradeCatalog.Reset)) return config.ResetUpgradePrice.Value;
            // Definitions that match none of the catalog instances by reference, equal copies
            // included, get a base price of 0.
            return 0;
        }
    }
