/*
 * Serializable records hold a saved drone fleet: the snapshot carries the schema number, the
 * drones, the module stock and the stash's turret rounds, and each drone record keeps its own
 * state.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Save
{
    [Serializable] public sealed class DroneFleetSnapshot
    {
        /// <summary>
        /// DroneFleetMigrations accepts 1 to 8 and brings lower numbers up to 8 one step at a time.
        /// </summary>
        public int SchemaVersion;
        public List<DroneSaveRecord> Drones;
        public List<ModuleStockRecord> Modules;
        /// <summary>Turret rounds in the fleet's stash.</summary>
        public int TurretAmmo;
    }

    [Serializable] public sealed class DroneSaveRecord
    {
        public string Id = "";
        public int Health;
        public bool Lost;
        /// <summary>Reset uses left (schema 2).</summary>
        public int ResetCharges;
        public bool Disabled;
        public List<UpgradeLevelRecord> Upgrades;
        public List<InstalledModuleRecord> Modules;
        public int TurretAmmo;
        /// <summary>Whether the drone sits in the dock (schema 6).</summary>
        public bool Docked;
        public int Number;
        /// <summary>
        /// A migration from schema 7 sets this to the completed quota count for a lost drone and to
        /// 0 otherwise.
        /// </summary>
        public int LostAtQuota;
    }

    [Serializable] public sealed class UpgradeLevelRecord
    {
        public string Id = "";
        public int Level;
    }

    [Serializable] public sealed class InstalledModuleRecord
    {
        public string Id = "";
        public int Slot;
    }

    [Serializable] public sealed class ModuleStockRecord
    {
        public string Id = "";
        public int Count;
    }
}
