using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using LCDrone.Drone;
using LCDrone.TerminalScreen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCDrone.Tests;

/// <summary>
/// One game for the whole test run, started by the host stand-in as the README's start command
/// does: the plug-in is loaded once, so its patches and statics are shared.
/// </summary>
public sealed class World
{
    public readonly string Data = Path.Combine(Path.GetTempPath(), "lcdrone-tests-" + Guid.NewGuid().ToString("N"));
    public readonly Terminal Terminal;

    public World()
    {
        Terminal = Program.Start(Data);
        // No hidden scrap turns up unless a test asks for it, so the rooms hold what the host put there.
        Plugin.BoundConfig.ScanBonusChance.Value = 0f;
    }

    /// <summary>Types a line into the terminal and gives the screen once the game has run.</summary>
    public string Type(string line, float seconds = 1f) => Program.Submit(Terminal, line, seconds);

    /// <summary>The first drone, bought in the store if the crew has none.</summary>
    public DroneController Drone()
    {
        if (DroneRegistry.Count == 0)
        {
            CloseScreen();
            Terminal.groupCredits = 5000;
            Type("buy lcdrone");
            Type("confirm");
        }
        return DroneRegistry.All.OrderBy(d => d.DroneId).First();
    }

    /// <summary>Opens the drone screen with the first drone selected.</summary>
    public void OpenScreen()
    {
        Drone();
        if (!DroneScreen.IsActive(Terminal)) Type("drone");
    }

    /// <summary>Leaves the drone screen, back to the ship terminal.</summary>
    public void CloseScreen()
    {
        if (DroneScreen.IsActive(Terminal)) Type("exit");
    }

    /// <summary>Buys a module on the drone screen and fits it, giving the fitting's reply.</summary>
    public string Fit(string module)
    {
        Type("module buy " + module);
        return Type("module install " + module);
    }

    /// <summary>Starts one of the game's private coroutines, as the game's own code would.</summary>
    public static void StartGameCoroutine(MonoBehaviour owner, string method) =>
        owner.StartCoroutine((IEnumerator)owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, null)!);

    /// <summary>Takes the first drone out of its dock, where drones take no damage, and sets off a
    /// landmine beside it, which disables it; it falls to the ship's floor.</summary>
    public DroneController DisabledByAnExplosion()
    {
        OpenScreen();
        Dock();
        Type("forward 1", 3f);
        var drone = Drone();
        Landmine.SpawnExplosion(drone.transform.position + Vector3.right, damageRange: 5f);
        Program.Run(3f);
        Assert.True(drone.IsDisabled);
        return drone;
    }

    /// <summary>Stops the selected drone and docks it on the ship.</summary>
    public void Dock()
    {
        if (Drone().IsDocked) return;
        Type("stop");
        Assert.Contains("Done 'dock'", Type("dock", 90f));
    }
}

[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<World> { }
