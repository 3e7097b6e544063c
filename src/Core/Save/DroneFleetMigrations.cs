using System;
using System.Collections.Generic;

namespace LCDrone.Core.Save
{
    internal static class DroneFleetMigrations
    {
        internal const int OldestSupportedSchema = 1;

        internal static bool TryMigrate(
            DroneFleetSnapshot snapshot,
            int legacyMaxHealth,
            out DroneFleetSnapshot migrated,
            out string error,
            int completedQuotas = 0)
        {
            migrated = null;
            // 8 is the newest schema; raising it needs a new step below.
            if (snapshot == null || snapshot.Drones == null ||
                snapshot.SchemaVersion < OldestSupportedSchema ||
                snapshot.SchemaVersion > 8)
            {
                error = "Unsupported or missing drone fleet schema.";
                return false;
            }
            if (snapshot.SchemaVersion == 8)
            {
                // A current save is returned as the same instance, with no copy made.
                migrated = snapshot; error = ""; return true;
            }

            // The steps write into this new list built from DroneFleetState.Copy. A null entry
            // stays null at its position.
            var drones = new List<DroneSaveRecord>(snapshot.Drones.Count);
            foreach (var drone in snapshot.Drones)
                drones.Add(drone == null ? null : DroneFleetState.Copy(drone));
            List<ModuleStockRecord> modules = snapshot.Modules == null ? null : DroneFleetState.CopyStock(snapshot.Modules);
            int version = snapshot.SchemaVersion;
            // each step raises the schema by one, so an old save runs the
            // whole chain
            if (version == 1) { V1ToV2(drones, legacyMaxHealth); version = 2; }
            if (version == 2) { V2ToV3(drones); version = 3; }
            // The stash ammo carries over unless the chain passes the schema 4 → 5 step, which
            // sets it to 0.
            int turretAmmo = snapshot.TurretAmmo;
            if (version == 3) { modules = V3ToV4(drones); version = 4; }
            if (version == 4) { turretAmmo = V4ToV5(drones); version = 5; }
            if (version == 5) { V5ToV6(drones); version = 6; }
            if (version == 6) { V6ToV7(drones); version = 7; }
            if (version == 7) { V7ToV8(drones, completedQuotas); version = 8; }
            migrated = new DroneFleetSnapshot
            {
                SchemaVersion = version, Drones = drones, Modules = modules, TurretAmmo = turretAmmo,
            };
            error = "";
            return true;
        }

        private static void V1ToV2(List<DroneSaveRecord> drones, int legacyMaxHealth)
        {
            // Health is doubled only when the old maximum was 5. Example: 40 becomes 80; 60000 is
            // capped at 100000. Health above 100000 is left as it is.
            bool twice = legacyMaxHealth == 5;
            foreach (var drone in drones)
            {
                if (drone == null) continue;
                // Every schema 1 drone gets 3 reset uses, whatever it had used before.
                drone.ResetCharges = 3;
                if (twice && drone.Health > 0 && drone.Health <= 100000)
                    drone.Health = (int)Math.Min((long)drone.Health * 2, 100000);
                // Set after the doubling: any drone with health 0 or below is marked disabled.
                drone.Disabled = drone.Health <= 0;
            }
        }

        private static void V2ToV3(List<DroneSaveRecord> drones)
        {
            // schema 2 saved no upgrades
            foreach (var drone in drones)
                if (drone != null) drone.Upgrades = new List<UpgradeLevelRecord>();
        }

        private static List<ModuleStockRecord> V3ToV4(List<DroneSaveRecord> drones)
        {
            // schema 3 saved no modules — the conversion starts from empty
            foreach (var drone in drones)
                if (drone != null) drone.Modules = new List<InstalledModuleRecord>();
            return new List<ModuleStockRecord>();
        }

        private static int V4ToV5(List<DroneSaveRecord> drones)
        {
            // schema 4 saved no turret ammo — every drone and the stash start empty
            foreach (var drone in drones)
                if (drone != null) drone.TurretAmmo = 0;
            return 0;
        }

        private static void V5ToV6(List<DroneSaveRecord> drones)
        {
            // schema 5 had no dock flag: every drone starts undocked
            foreach (var drone in drones)
                if (drone != null) drone.Docked = false;
        }

        private static void V6ToV7(List<DroneSaveRecord> drones)
        {
            // schema 6 had no drone numbers: every drone starts unnumbered and the load numbers it
            foreach (var drone in drones)
                if (drone != null) drone.Number = 0;
        }

        private static void V7ToV8(List<DroneSaveRecord> drones, int completedQuotas)
        {
            // schema 7 had no loss quota: a lost drone counts as lost at the current quota
            foreach (var drone in drones)
                if (drone != null) drone.LostAtQuota = drone.Lost ? completedQuotas : 0;
        }
    }
}
