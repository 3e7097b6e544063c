using System.Collections.Generic;
using System.Linq;
using LCDrone.Core;
using LCDrone.Core.Save;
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
        Assert.True(DroneFleetState.TryLoad(snapshot, out DroneFleetState state, out string error, completedQuotas: 3), error);
        DroneFleetSnapshot saved = state.Snapshot();
        Assert.Equal(DroneFleetState.CurrentSchema, saved.SchemaVersion);
        Assert.Equal(1, saved.Drones.Single(d => !d.Lost).Number);
        Assert.Equal(3, saved.Drones.Single(d => d.Lost).LostAtQuota);
    }
}
