/*
 * Unit tests for the LCDrone.Core library, run without the game. They cover refusal of an unknown
 * command, how the runner drops changes past its queue limit, migration of a schema 6 save, the
 * dock and batch pricing helpers, and a JSON round trip of the fleet save with pruning of lost
 * drones. Each test builds its own DroneCore or fleet state, so no state is shared between tests.
 */
using System.Collections.Generic;
using System.Linq;
using LCDrone.Core;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Save;
using UnityEngine;
using Xunit;

namespace LCDrone.Tests;

public class CoreTests
{
    [Fact]
    public void UnknownCommandIsRefused()
    {
        var core = new DroneCore(1);
        CommandOutcome unknown = core.SubmitCommand("fly to the moon");
        Assert.False(unknown.Accepted);
    }

    [Fact]
    public void AChangeAskedForByTheDropReportIsDroppedWithoutASecondReport()
    {
        var core = new DroneCore(1);
        var reports = 0;
        core.Runner.ChangesDropped += _ =>
        {
            reports++;
            // This Stop is the change asked for by the drop report. Because reports must stay at
            // 1, it has to be dropped without raising ChangesDropped a second time.
            core.Runner.Stop(CancelReason.Stopped);
        };
        // The outer call holds the runner while 17 changes are asked for: the queue keeps 16.
        core.Runner.Post(() =>
        {
            // Seventeen posts against a queue that keeps sixteen gives exactly one overflow, and
            // so one report.
            for (var change = 0; change < 17; change++) core.Runner.Post(() => { });
        });
        Assert.Equal(1, reports);
    }

    [Fact]
    public void SchemaSixSaveMigratesToNumberedDrones()
    {
        var snapshot = new DroneFleetSnapshot
        {
            SchemaVersion = 6,
            Drones = new List<DroneSaveRecord>
            {
                new DroneSaveRecord { Id = "0b5c6a0e-8a39-4e5f-9a3c-1d2e3f4a5b6c", Health = 10 },
                new DroneSaveRecord { Id = "1b5c6a0e-8a39-4e5f-9a3c-1d2e3f4a5b6c", Health = 10, Lost = true },
            },
            Modules = new List<ModuleStockRecord>(),
        };
        // The completedQuotas passed here is the quota stamped on drones that are already lost
        // when the save loads.
        Assert.True(DroneFleetState.TryLoad(snapshot, out DroneFleetState state, out string error, completedQuotas: 3), error);
        DroneFleetSnapshot saved = state.Snapshot();
        Assert.Equal(DroneFleetState.CurrentSchema, saved.SchemaVersion);
        // The only drone that is not lost gets number 1 in the migrated save.
        Assert.Equal(1, saved.Drones.Single(d => !d.Lost).Number);
        // The lost drone takes the completedQuotas value given to TryLoad, which is 3.
        Assert.Equal(3, saved.Drones.Single(d => d.Lost).LostAtQuota);
    }

    [Fact]
    public void FirstDroneCarriesTheDockAndSalesTruncate()
    {
        // With the dock, the listing rises from 500 to 900, so the dock adds 400.
        Assert.Equal(900, DockPricing.ListedPrice(500, includesDock: true));
        Assert.Equal(500, DockPricing.ListedPrice(500, includesDock: false));
        // Asking for two drones in a purchase that includes the dock is refused with
        // FirstDroneAlone. Without the dock, null means the amount is accepted.
        Assert.Equal(DockPricing.FirstDroneAlone, DockPricing.AmountError(2, includesDock: true));
        Assert.Null(DockPricing.AmountError(2, includesDock: false));
        Assert.Equal(150, PurchasePricing.BatchCost(100, 50, 3));
        // A count of zero yields -1 rather than a cost.
        Assert.Equal(-1, PurchasePricing.BatchCost(100, 50, 0));
        Assert.Equal(28, PurchasePricing.MinimumSpend(15, 50, 4));
    }

    [Fact]
    public void FleetSnapshotSurvivesJsonAndLostDronesArePrunedAfterRetention()
    {
        var fleet = DroneFleetState.CreateEmpty();
        const string kept = "0b5c6a0e8a394e5f9a3c1d2e3f4a5b6c", lost = "1b5c6a0e8a394e5f9a3c1d2e3f4a5b6c";
        Assert.True(fleet.TryAddOwned(kept, 7, 2, false,
            new List<UpgradeLevelRecord> { new UpgradeLevelRecord { Id = "speed", Level = 2 } },
            new List<InstalledModuleRecord> { new InstalledModuleRecord { Id = "lamp", Slot = 6 } }));
        Assert.True(fleet.TryAddOwned(lost, 10, 3, false));
        // The drone is marked lost at completed quota 3, which is where the retention count
        // starts.
        Assert.True(fleet.TryMarkLost(lost, 0, 3, false, completedQuotas: 3));

        var json = JsonUtility.ToJson(fleet.Snapshot());
        Assert.True(DroneFleetState.TryLoad(JsonUtility.FromJson<DroneFleetSnapshot>(json), out var loaded, out var error), error);
        // Single shows that only the kept drone is restorable and the lost one is left out.
        var restored = loaded.GetRestorable().Single();
        Assert.Equal((kept, 7, 2), (restored.Id, restored.Health, restored.ResetCharges));
        Assert.Equal(2, restored.Upgrades.Single(u => u.Id == "speed").Level);
        Assert.Equal(6, restored.Modules.Single(m => m.Id == "lamp").Slot);

        // At quota 4 only one quota has passed since the loss (4 - 3), which is under the keep of
        // 2, so nothing is pruned. At quota 5 two have passed, so the lost id is returned.
        Assert.Empty(loaded.PruneLost(completedQuotas: 4, keepQuotas: 2));
        Assert.Equal(new[] { lost }, loaded.PruneLost(completedQuotas: 5, keepQuotas: 2));
    }
}
