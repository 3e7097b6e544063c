/*
 * The 'scan' and 'rooms' commands are registered on a drone core. 'scan' needs an enabled module
 * bay and a fitted ScannerModule, and it checks that module's cooldown. It then asks the cargo for
 * a collect scope, may roll or force bonus scrap for the room, tallies the scrap, records it in
 * the core's RoomScanLog, stamps the scanner's time and reports. 'debug scan' enters ExecuteScan
 * with forceBonus set and no scanner. Output goes out as reports, except the last line, which
 * becomes the command's result.
 */
using System;
using LCDrone.Core.Cargo;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Scanning
{
    /// <summary>The 'scan' and 'rooms' commands.</summary>
    public static class ScanCommands
    {
        public const string Scan = "scan";
        public const string Rooms = "rooms";
        /// <summary>Registered hidden by the scanner module.</summary>
        public const string DebugScan = "debug scan";
        public const double Cooldown = 2.0;

        internal static void Register(DroneCore core)
        {
            // The handler passes the arguments on, and ExecuteScan rejects any it is given.
            core.Commands.Register(new DroneCommand(Scan,
                "Count the scrap in this room (outside: around the drone).",
                (_, args) => ExecuteScanWithModule(core, args),
                null, false, null, DroneCommandKind.Instant, false,
                "modules / module <verb> <name> - Fit modules."));
            core.Commands.Register(new DroneCommand(Rooms,
                "List the scrap the scans found in each room.",
                (_, args) => args.Length == 0
                    ? ExecuteRooms(core)
                    : BuiltInCommands.NoArguments(Rooms),
                null, false, null, DroneCommandKind.Instant, true,
                "modules / module <verb> <name> - Fit modules."));
        }

        private static CommandResult ExecuteRooms(DroneCore core)
        {
            // When ModuleBay isn't an IDroneModuleBay, this check is skipped and the listing goes
            // on.
            if (core.ModuleBay is IDroneModuleBay bay && !bay.Enabled)
                return CommandResult.Error("Modules are switched off by the host.");
            return Lines(core, ScanText.FormatRooms(core.Scans));
        }

        /// <summary>The command runs on the module its drone has fitted.
        /// A drone without one doesn't know the word.</summary>
        private static CommandResult ExecuteScanWithModule(DroneCore core, string[] args)
        {
            if (core.ModuleBay is IDroneModuleBay bay && !bay.Enabled)
                return CommandResult.Error("Modules are switched off by the host.");
            if (!(core.Modules.Get(ScannerModule.ModuleId) is ScannerModule scanner))
                return CommandResult.Error(ScanText.NoScannerModule(core.DroneId));
            return ExecuteScan(core, args, false, scanner);
        }

        internal static CommandResult ExecuteScan(
            DroneCore core, string[] args, bool forceBonus = false,
            ScannerModule scanner = null)
        {
            string word = forceBonus ? DebugScan : Scan;
            if (args.Length != 0) return BuiltInCommands.NoArguments(word);

            // The cooldown belongs to each scanner instance. With no scanner, as for 'debug scan',
            // or with no earlier scan, there is nothing to wait for.
            if (scanner?.LastScan is double last)
            {
                // This holds the seconds elapsed since the last scan: with 0.5 s elapsed, 1.5 s
                // are left, which ScanText.Recharging rounds up to 2 s.
                double remaining = core.Scans.Now - last;
                if (remaining < Cooldown)
                    return CommandResult.Error(
                        ScanText.Recharging(Cooldown - remaining));
            }

            if (!(core.Cargo is IDroneCargo cargo))
                return CommandResult.Error("This drone can't scan.");
            if (!cargo.TryGetCollectScope(out var scope, out var scopeError))
                return CommandResult.Error(scopeError ?? "This drone can't scan.");

            string bonusLine = null;
            string bonusFailed = null;
            if (forceBonus)
            {
                // The forced path claims the room's roll first, even when the spawn then fails. A
                // later plain scan can't roll that room again this round. ClaimBonus ignores rooms
                // of 0 or below.
                core.Scans.ClaimBonus(scope.Room);
                if (!scope.IsInside)
                    bonusFailed = "Bonus scrap only appears in rooms inside.";
                else if (core.BonusScrap == null)
                    bonusFailed = "This drone can't spawn bonus scrap.";
                else if (core.BonusScrap.TrySpawn(
                             scope.Room, out var found, out string error))
                    bonusLine = ScanText.FoundBonus(found);
                else bonusFailed = ScanText.BonusFailed(error);
            }
            else if (scope.IsInside)
            {
                IBonusScrapSpawner spawner = core.BonusScrap;
                // RollBonus uses up the room's one roll whether it wins or not. A failed spawn
                // after a won roll is only logged, and the scan still reports.
                if (spawner != null && core.Scans.RollBonus(scope.Room, spawner.Chance))
                {
                    if (spawner.TrySpawn(scope.Room, out var found, out string error))
                        bonusLine = ScanText.FoundBonus(found);
                    else
                        core.LogError(
                            $"Bonus scrap for room {scope.Room} couldn't be spawned: {error}");
                }
            }

            // The tally's time comes from the same log clock as the cooldown check.
            // RoomScanLog.Record keeps the scan only for a room above 0.
            var scan = RoomScan.Of(cargo.FindScrap(scope), scope, core.DroneId, core.Scans.Now);
            core.Scans.Record(scan);
            // Only 'scan' stamps a scanner; 'debug scan' passes null, so it neither waits for the
            // cooldown nor resets it.
            if (scanner != null) scanner.LastScan = scan.Time;

            // nothing must stop the report: the animations are extras.
            try { core.ScanPulse?.Invoke(); }
            catch (Exception e)
            {
                // The exception is logged rather than passed on, so a failing pulse never turns
                // the scan into an error.
                core.LogError($"The scan pulse failed: {e}");
            }

            var lines = ScanText.FormatResult(scan);
            // A failed forced spawn still reports the whole tally, then ends the command with the
            // failure as its error.
            if (bonusFailed != null)
            {
                foreach (var id in lines) core.Report(id);
                return CommandResult.Error(bonusFailed);
            }
            // The bonus line is added after the tally, so it becomes the command's result line.
            if (bonusLine != null) lines.Add(bonusLine);
            return Lines(core, lines);
        }

        private static CommandResult Lines(DroneCore core,
            System.Collections.Generic.List<string> lines)
        {
            // All but the last line are reported separately, and the last becomes the instant
            // result. Every list passed here has at least one line; an empty one would make the
            // index -1.
            for (int i = 0; i < lines.Count - 1; i++) core.Report(lines[i]);
            return CommandResult.Instant(lines[lines.Count - 1]);
        }
    }
}
