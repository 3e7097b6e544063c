/*
 * Integration tests that drive the game through the shared "world" fixture: they type
 * ship-terminal commands, let simulated time pass, and check screen text, credits, drone state and
 * game objects. Every test in the collection shares one world, and xUnit does not promise their
 * order. So each test sets its own starting point (drone screen open or closed, drone docked,
 * credits set) and restores what it moves, such as the player's position, config values, the round
 * phase or a drone lock. The world's drone and level come from the fixture, so rooms, door codes
 * and scrap names are those of its test level.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LCDrone.Configuration;
using LCDrone.Drone;
using LCDrone.TerminalScreen;
using UnityEngine;
using Xunit;

namespace LCDrone.Tests;

/// <summary>The jobs a player runs from the ship terminal, with the plug-in's patches applied.</summary>
[Collection("world")]
public class GameTests(World world)
{
    [Fact]
    public void StoreRefusesADroneWhenCreditsAreShort()
    {
        // Store purchases go through the normal terminal, not the drone screen.
        world.CloseScreen();
        var count = DroneRegistry.Count;
        world.Terminal.groupCredits = 10;
        var screen = world.Type("buy lcdrone");
        Assert.Contains("You can't afford that", screen);
        // Credits and the drone count are both unchanged, so the refusal came before any charge or
        // spawn.
        Assert.Equal(10, world.Terminal.groupCredits);
        Assert.Equal(count, DroneRegistry.Count);
    }

    [Fact]
    public void BuyingADroneTakesTheCreditsAndSpawnsItOnTheShip()
    {
        world.CloseScreen();
        var before = DroneRegistry.All.ToList();
        world.Terminal.groupCredits = 5000;
        Assert.Contains("Please CONFIRM", world.Type("buy lcdrone"));
        // The price is read from the terminal after the CONFIRM prompt, so the test does not
        // depend on the dock-inclusive figure.
        var price = world.Terminal.totalCostOfItems;
        Assert.Contains("Ordered 1 LCDrone", world.Type("confirm"));
        Assert.Equal(5000 - price, world.Terminal.groupCredits);
        Assert.True(DroneRegistry.All.Except(before).Single().OnShip);
        // A purchase also marks the LCDock unlockable as unlocked by the player.
        Assert.Contains(StartOfRound.Instance.unlockablesList.unlockables, u => u.unlockableName == "LCDock" && u.hasBeenUnlockedByPlayer);
    }

    [Fact]
    public void OtherPageListsTheDroneCommand()
    {
        world.CloseScreen();
        // The expected text includes the end of the entry before it, so this checks where the
        // DRONE entry sits on the page, not only that it is there.
        Assert.Contains("current planet.\n\n>DRONE\nOpen the drone control screen.", world.Type("other"));
    }

    [Fact]
    public void DroneScreenAnswersCommandsAndLeavesOnExit()
    {
        world.OpenScreen();
        Assert.Contains("LCDRONE  -  DRONE", world.Terminal.screenText.text);
        Assert.Contains("Status:", world.Type("status"));
        Assert.Contains("Unknown command 'fly'. Type help for the commands.", world.Type("fly"));
        // "go to" with no target answers with the usage line instead of starting a move.
        Assert.Contains("Usage: go to player", world.Type("go to"));
        world.Type("exit");
        Assert.False(DroneScreen.IsActive(world.Terminal));
        // After exit the terminal's normal page, with its STORE entry, is shown again.
        Assert.Contains(">STORE", world.Terminal.screenText.text);
    }

    [Fact]
    public void GoToRoomFliesThroughTheMainEntranceAndCollectsAndDeliversScrap()
    {
        world.OpenScreen();
        var drone = world.Drone();
        // The trailing number gives the flight time to finish before the status is read.
        world.Type("go to room 3", 40f);
        Assert.Contains("Status: idle, in room 3", world.Type("status"));
        Assert.True(drone.IsInside);
        // A z between 115 and 125 places the drone inside room 3 of the test level.
        Assert.InRange(drone.transform.position.z, 115f, 125f);

        Assert.Contains("Collected 2 items", world.Type("collect scrap", 20f));
        Assert.Contains("Toy robot (56), Large axle (40)", world.Type("cargo"));
        // The delivered value of 96 is 56 + 40, the two items listed in the cargo.
        Assert.Contains("Delivered 2 items (96 value).", world.Type("deliver", 60f));
        Assert.True(drone.OnShip);
    }

    [Fact]
    public void CodedDoorOpensAndClosesAndAnUnknownCodeIsRefused()
    {
        world.OpenScreen();
        Assert.Contains("Secure door code 'b3': closed 1", world.Type("close b3"));
        // A boolValue of false means the door's trigger is now closed.
        Assert.False(Object.FindObjectOfType<TerminalAccessibleObject>().GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.Contains("Secure door code 'b3': opened 1", world.Type("open b3"));
        Assert.Contains("No secure door found with code 'z9'.", world.Type("open z9"));
    }

    [Fact]
    public void ModuleBoughtAndInstalledLightsTheLampAndTheFleetSaveKeepsIt()
    {
        world.OpenScreen();
        // The test starts docked with ample credits, so the module and upgrade purchases go
        // through.
        world.Dock();
        world.Terminal.groupCredits = 5000;
        Assert.Contains("has no lamp", world.Type("lamp on"));
        Assert.Contains("Installed lamp on drone", world.Fit("lamp"));
        Assert.Contains("Lamp on.", world.Type("lamp on"));
        // Level 1 costs 100 credits, and the next line shows level 2 at 200.
        Assert.Contains("Upgraded speed to level 1: +15% speed (-100 credits).", world.Type("upgrade speed"));
        Assert.Contains("speed 1/5 - next +30% speed: 200", world.Type("upgrades"));

        // The game saves in orbit.
        StartOfRound.Instance.inShipPhase = true;
        GameNetworkManager.Instance.SaveGame();
        // The phase flag is put back so later tests run in a landed round.
        StartOfRound.Instance.inShipPhase = false;
        // The save must hold the drone's persistent id along with its lamp module and speed
        // upgrade.
        var save = File.ReadAllText(Path.Combine(world.Data, "LCSaveFile1.dawn.json"));
        Assert.Contains(world.Drone().PersistentId, save);
        Assert.Contains("lamp", save);
        Assert.Contains("speed", save);
    }

    [Fact]
    public void ConfiguredPriceIsOfferedAndReadBackAfterASave()
    {
        world.OpenScreen();
        var path = Path.Combine(world.Data, "config", "LCDrone.cfg");
        // Changing the bound value updates the module listing at once, with no reload.
        Plugin.BoundConfig.ScannerPrice.Value = 175;
        Assert.Contains("scanner - 175", world.Type("modules"));
        Plugin.BoundConfig.ScannerPrice.ConfigFile.Save();
        // A fresh ConfigFile on the same path reads 175, so the save wrote it to disk.
        Assert.Equal(175, new PluginConfig(new ConfigFile(path, true)).ScannerPrice.Value);
    }

    [Fact]
    public void OldConfigWithTheOldDefaultHealthIsMigratedOnce()
    {
        // A unique temporary file keeps this test away from the shared world config.
        var path = Path.Combine(Path.GetTempPath(), "lcdrone-config-" + System.Guid.NewGuid().ToString("N") + ".cfg");
        // The file holds only the old default MaxHealth of 5 and no config version.
        File.WriteAllText(path, "[Drone]\nMaxHealth = 5\n");
        var config = new PluginConfig(new ConfigFile(path, true));
        // Loading raises MaxHealth to 10, keeps the old 5 in LegacyMaxHealth and stamps
        // ConfigVersion 1.
        Assert.Equal((10, 5, 1), (config.MaxHealth.Value, config.LegacyMaxHealth.Value, config.ConfigVersion.Value));

        config.MaxHealth.Value = 5;
        config.MaxHealth.ConfigFile.Save();
        // Once the version is stamped, a player's own choice of 5 survives a reload, so the
        // migration runs only once.
        Assert.Equal(5, new PluginConfig(new ConfigFile(path, true)).MaxHealth.Value);
    }

    [Fact]
    public void ButlerPopFarFromThePlayerStillHurtsADroneBesideIt()
    {
        var drone = world.Drone();
        var health = drone.Health;
        // The player is moved 30 m away, so the pop happens far from them.
        StartOfRound.Instance.localPlayerController.transform.position = new Vector3(0f, 0f, 30f);
        var butler = new GameObject("Butler").AddComponent<ButlerEnemyAI>();
        butler.transform.position = drone.transform.position;
        World.StartGameCoroutine(butler, "ButlerBlowUpAndPop");
        Program.Run(2f);
        // The player goes back to (0, 0, -3), the same spot the other tests restore.
        StartOfRound.Instance.localPlayerController.transform.position = new Vector3(0f, 0f, -3f);
        Object.Destroy(butler.gameObject);
        Assert.True(drone.Health < health);
        // The next landing repairs it.
        StartOfRound.Instance.SetShipReadyToLand();
    }

    [Fact]
    public void EquipmentPromptPicksUpOnYesAndDropAllLeavesIt()
    {
        world.OpenScreen();
        world.Type("go to room 2", 40f);
        // Equipment, unlike scrap, waits for a yes or no before it is picked up.
        Assert.Contains("Found equipment: Shovel. Pick it up? (y/yes or n/no)", world.Type("collect", 10f));
        Assert.Contains("Okay, picking up Shovel.", world.Type("yes", 10f));
        Assert.Contains("Cargo: Shovel (0)", world.Type("cargo"));
        world.Type("drop all", 5f);
        Assert.Contains("Cargo: empty", world.Type("cargo"));
        // The prompt was already answered, so a later "no" finds nothing pending.
        Assert.Contains("Nothing is waiting for an answer.", world.Type("no"));
    }

    [Fact]
    public void ShortcutsReadAsGoToAndSteeringStopsOnStop()
    {
        world.OpenScreen();
        // "r1" is read as "go to room 1", and "goto ship" as "go to the ship".
        Assert.Contains("Accepted 'go to room 1'", world.Type("r1"));
        Assert.Contains("-> 'go to the ship'", world.Type("goto ship"));
        world.Dock();
        Assert.Contains("Accepted 'forward 20 m'", world.Type("forward 20", 0.5f));
        // After half a second the forward move is still under way, so stop interrupts it.
        Assert.Contains("Stopped 'forward 20 m'", world.Type("stop"));
        var heading = world.Drone().transform.eulerAngles.y;
        Assert.Contains("Done 'turn 90°'", world.Type("turn 90", 5f));
        // DeltaAngle handles wrap-around at 360°, and 85 to 95 allows a tolerance around the 90°
        // turn.
        Assert.InRange(Mathf.DeltaAngle(heading, world.Drone().transform.eulerAngles.y), 85f, 95f);
    }

    [Fact]
    public void ScannerTurretAndTowModulesAnswerTheirCommands()
    {
        world.OpenScreen();
        world.Dock();
        world.Terminal.groupCredits = 5000;
        Assert.Contains("has no scanner", world.Type("scan"));
        world.Fit("scanner");
        Assert.Contains("Around the drone:", world.Type("scan"));
        Assert.Contains("Loaded 5/5 bursts", world.Fit("turret"));
        Assert.Contains("Turret armed, 5/5 bursts", world.Type("turret on"));
        Assert.Contains("Turret off.", world.Type("turret off"));
        // Fitting the turret already loaded 5/5 bursts, so a reload is refused.
        Assert.Contains("The turret is already full (5/5).", world.Type("turret reload"));
        world.Fit("tow");
        Assert.Contains("There is no drone 9.", world.Type("tow d9"));
        Assert.Contains("Nothing to tow here.", world.Type("tow"));

        // No room has been visited with a scan yet this round, so the list starts empty.
        Assert.Contains("No rooms scanned yet this round.", world.Type("rooms"));
        world.Type("go to room 3", 40f);
        Assert.Contains("Room 3:", world.Type("scan"));
        var rooms = world.Type("rooms");
        // Room 3 is listed with its scrap, or counted empty once its scrap was delivered.
        Assert.Matches("r3: |1 room empty", rooms[rooms.LastIndexOf("Host> rooms")..]);
    }

    [Fact]
    public void AnotherPlayersLockRefusesOrdersButNotStatus()
    {
        world.OpenScreen();
        var core = world.Drone().Core;
        var bob = new LCDrone.Core.Commands.CommandSender(7, "Bob");
        // Another sender with id 7 selects the drone and so holds its lock.
        core.Select(bob);
        try
        {
            // An order is refused and the reply names the player who holds the lock.
            Assert.Contains("Bob", world.Type("lamp on"));
            Assert.Contains("Status:", world.Type("status"));
        }
        finally
        {
            // The lock is released in finally so a failed assert does not leave later tests locked
            // out.
            core.Release(bob);
        }
        Assert.Contains("took control of drone", world.Type("select 1"));
        world.Type("release");
    }

    [Fact]
    public void CommandStationFromTheStoreOpensTheDroneScreenAndItsMapFollowsTheDrone()
    {
        world.CloseScreen();
        var drone = world.Drone();
        world.Terminal.groupCredits = 1000;
        Assert.Contains("order 1 Command Station.", world.Type("buy command station"));
        Assert.Contains("Ordered 1 Command Station.", world.Type("confirm"));
        // The first station cost 250 (1000 - 750). The next offer is numbered "Command Station 2"
        // and is denied.
        Assert.Equal(750, world.Terminal.groupCredits);
        Assert.Contains("order 1 Command Station 2.", world.Type("buy command station"));
        world.Type("deny");

        world.Type("/use");
        try
        {
            Assert.True(DroneScreen.IsUsingStation);
            Assert.Contains("Status:", world.Type("status"));
            world.Type("go to room 1", 40f);
            var map = Object.FindObjectsOfType<Camera>(true).Single(c => c.name == "LCDrone Station Map Camera");
            // Above the drone, looking down.
            Assert.Equal(new Vector2(drone.transform.position.x, drone.transform.position.z).ToString(),
                new Vector2(map.transform.position.x, map.transform.position.z).ToString());
            Assert.True(map.transform.position.y > drone.transform.position.y);
            // The head cam shows the drone's nose only away from the ship.
            var head = Object.FindObjectsOfType<Camera>(true).Single(c => c.name == "LCDrone Station Camera");
            Assert.True(drone.IsInside && head.enabled);

            // Nobody may build or move the station while it is in use.
            Assert.False(ShipBuildModeManager.Instance.PlayerMeetsConditionsToBuild());
            var station = Object.FindObjectOfType<CommandStation>();
            var place = station.transform.position;
            // A move request for the station while it is in use leaves its position unchanged.
            ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(place + Vector3.right, Vector3.zero, station.NetworkObject, 0);
            Assert.Equal(place, station.transform.position);
        }
        finally
        {
            // Exiting in finally frees the station for the checks below and for later tests.
            world.Type("exit");
        }
        Assert.False(DroneScreen.IsUsingStation);
        Assert.True(ShipBuildModeManager.Instance.PlayerMeetsConditionsToBuild());
        var moved = Object.FindObjectOfType<CommandStation>();
        ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(new Vector3(3f, 0f, -5f), Vector3.zero, moved.NetworkObject, 0);
        // Once the screen is closed, the same kind of move request goes through.
        Assert.Equal(new Vector3(3f, 0f, -5f), moved.transform.position);
    }

    [Fact]
    public void LandingRepairsADockedDroneAndLeavingLosesOneLeftInside()
    {
        world.OpenScreen();
        world.Dock();
        var drone = world.Drone();
        // Out of the dock, where drones take no damage.
        world.Type("forward 1", 3f);
        drone.DamageFromExplosion();
        Assert.True(drone.Health < drone.MaxHealth);
        StartOfRound.Instance.SetShipReadyToLand();
        // Landing restores a damaged drone that sits on the ship to full health.
        Assert.Equal(drone.MaxHealth, drone.Health);

        world.Type("go to room 1", 40f);
        Assert.True(drone.IsInside);
        StartOfRound.Instance.ShipHasLeft();
        Program.Run(1f);
        // One second after the ship leaves, the drone left inside is gone from the registry.
        Assert.DoesNotContain(drone, DroneRegistry.All);
        // The next moon.
        RoundManager.Instance.GenerateNewFloor();
        RoundManager.Instance.FinishGeneratingLevel();
    }

    [Fact]
    public void DroneScreenShowsTheNewestLinesIgnoresOverlongOnesAndLeavesAReaderScrolledUp()
    {
        world.OpenScreen();
        // Eight cargo replies plus a status reply give more lines than the log shows.
        for (var i = 0; i < 8; i++) world.Type("cargo");
        var screen = world.Type("status");
        var log = screen[(screen.IndexOf("----") + 41)..].Trim('\n', '>', ' ').Split('\n');
        Assert.Equal(LCDrone.Core.TerminalScreen.DroneScreenText.VisibleLogLines, log.Length);
        // The log keeps exactly VisibleLogLines lines, and the newest one, the status's Health
        // line, is last.
        Assert.StartsWith("Health:", log[^1]);

        // One character over MaxCommandLength is refused with the length message.
        Assert.EndsWith("Command too long (max 128 characters).</color>\n\n> ", world.Type(new string('x', DroneController.MaxCommandLength + 1)));

        // The reader scrolls up once the reply is in; the drone's later lines leave the view there.
        world.Type("forward 30", 0.5f);
        var before = world.Terminal.screenText.text;
        world.Terminal.scrollBarVertical.value = 1f;
        Program.Run(20f);
        // A scrollbar value of 1 stays put while the drone's later lines change the text.
        Assert.Equal(1f, world.Terminal.scrollBarVertical.value);
        Assert.NotEqual(before, world.Terminal.screenText.text);
        world.Type("status");
        // Typing a command brings the view back to 0.
        Assert.Equal(0f, world.Terminal.scrollBarVertical.value);
    }

    [Fact]
    public void ShipTeleporterBeamsUpTheDroneOnTheRadarMonitor()
    {
        world.OpenScreen();
        world.Dock();
        world.Terminal.groupCredits = 5000;
        // The crew owns the ship teleporter.
        StartOfRound.Instance.UnlockShipObject(StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Teleporter"));
        Assert.Contains("Installed receiver", world.Fit("receiver"));
        var drone = world.Drone();
        world.Type("go to room 1", 40f);
        Assert.True(drone.IsInside);

        var monitor = StartOfRound.Instance.mapScreen;
        monitor.targetTransformIndex = monitor.radarTargets.FindIndex(target => target.transform == drone.transform);
        Assert.True(monitor.targetTransformIndex >= 0);
        // With no targeted player, the beam-up acts on the radar target, which is the drone.
        monitor.targetedPlayer = null;
        var teleporter = Object.FindObjectOfType<ShipTeleporter>();
        World.StartGameCoroutine(teleporter, "beamUpPlayer");
        Program.Run(10f);
        Assert.False(drone.IsInside);
        Assert.True(drone.OnShip);
    }

    [Fact]
    public void ResetButtonBringsBackADroneDisabledByAnExplosionForACharge()
    {
        var drone = world.DisabledByAnExplosion();
        // A disabled drone rests at a height of 0.35 on the floor.
        Assert.Equal(0.35f, drone.transform.position.y, 0.01f);
        // Over a drop with no ground, the fall is given up where it began.
        var floor = drone.transform.position;
        drone.transform.position = new Vector3(500f, 10f, 500f);
        Program.Run(5f);
        Assert.Equal(10f, drone.transform.position.y, 0.01f);
        drone.transform.position = floor;
        var player = StartOfRound.Instance.localPlayerController;
        var charges = drone.ResetCharges;
        // Standing one metre behind the drone puts the player close enough for /use.
        player.transform.position = drone.transform.position + Vector3.back;
        try
        {
            Assert.Contains("Reset to", world.Type("/use"));
        }
        finally
        {
            player.transform.position = new Vector3(0f, 0f, -3f);
        }
        Assert.False(drone.IsDisabled);
        // A reset restores health to ResetHealthFor(max, bonus), not to full, and uses up one
        // charge.
        Assert.Equal(LCDrone.Core.Hull.DroneHull.ResetHealthFor(drone.MaxHealth, drone.ResetHealthBonus), drone.Health);
        Assert.Equal(charges - 1, drone.ResetCharges);
    }

    [Fact]
    public void WeedKillerSprayedAtADisabledDroneRepairsIt()
    {
        var drone = world.DisabledByAnExplosion();
        var player = StartOfRound.Instance.localPlayerController;
        var bottle = new GameObject("Weed killer").AddComponent<SprayPaintItem>();
        (bottle.isWeedKillerSprayBottle, bottle.isHeld, bottle.playerHeldBy, player.currentlyHeldObjectServer) = (true, true, player, bottle);
        player.transform.position = drone.transform.position + Vector3.back * 2f;
        // The camera is aimed at the drone so the spray hits it.
        player.gameplayCamera.transform.LookAt(drone.transform);
        try
        {
            bottle.ItemActivate(true, buttonDown: true);
            Program.Run(12f);
        }
        finally
        {
            player.currentlyHeldObjectServer = null;
            Object.Destroy(bottle.gameObject);
            player.transform.position = new Vector3(0f, 0f, -3f);
        }
        Assert.False(drone.IsDisabled);
        // Unlike a reset, weed killer brings the drone back to full health.
        Assert.Equal(drone.MaxHealth, drone.Health);
    }

    [Fact]
    public void ScanStartsASonarPulseAndAFittedModuleShowsAtItsSlot()
    {
        world.OpenScreen();
        world.Dock();
        world.Terminal.groupCredits = 5000;
        world.Fit("scanner");
        var look = world.Drone().GetComponentsInChildren<Transform>().Single(t => t.name == "Module scanner");
        // The fitted module's model hangs under a ModuleSlot_ transform on the drone.
        Assert.StartsWith("ModuleSlot_", look.parent.name);

        world.Type("scan", 0.5f);
        // A scan enables the sonar's custom pass volume.
        Assert.True(GameObject.Find("LCDrone Sonar").GetComponent<UnityEngine.Rendering.HighDefinition.CustomPassVolume>().enabled);
    }

    [Fact]
    public void GoingToRoom3OpensTheClosedDoorOnTheWay()
    {
        world.OpenScreen();
        world.Dock();
        var door = Object.FindObjectOfType<DoorLock>();
        var trigger = door.GetComponent<AnimatedObjectTrigger>();
        // The door is closed first if it is open, so the route has to open it.
        if (trigger.boolValue) trigger.TriggerAnimationNonPlayer();
        Assert.Contains("Done 'go to room 3'", world.Type("go to room 3", 40f));
        Assert.True(trigger.boolValue && door.isDoorOpened);
    }

    [Fact]
    public void FirstScanOfARoomUncoversTheMoonsScrapAtTheConfiguredChance()
    {
        world.OpenScreen();
        world.Dock();
        world.Terminal.groupCredits = 5000;
        world.Fit("scanner");
        world.Type("go to room 1", 40f);
        // A chance of 100 makes the bonus certain. It is set back to 0 in finally so other scans
        // stay unaffected.
        Plugin.BoundConfig.ScanBonusChance.Value = 100f;
        try
        {
            // The hidden find is one of the two scrap items on the test level's moon.
            Assert.Matches(@"Scan found a hidden (Large axle \(40\)|Toy robot \(56\))!", world.Type("scan"));
        }
        finally
        {
            Plugin.BoundConfig.ScanBonusChance.Value = 0f;
        }
    }
}
