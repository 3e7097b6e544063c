// Stand-in for the game that BepInEx loads the plug-in into: it loads the plug-in as BepInEx does,
// registers the plug-in's content as its asset bundle would (the drone prefab and its store item,
// the dock and the Command Stations), builds a ship with a terminal, a teleporter and a player and
// a small moon with a three-room interior, then runs the frames. Each line typed on standard input
// goes into the terminal and through Terminal.OnSubmit ("/use" presses the nearest usable interact
// trigger: a Command Station, whose screen then takes the lines, or a drone's reset button); the
// screen is printed after it. At the end of input the ship leaves and the game saves, so the next
// run loads the fleet again.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DunGen;
using Dusk;
using GameNetcodeStuff;
using LCDrone;
using LCDrone.Core.Modules;
using LCDrone.Drone;
using LCDrone.TerminalScreen;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    const float FrameTime = 0.05f;
    const float SecondsPerLine = 5f;

    static Scene moon = new Scene { name = "Level1Experimentation" };

    static void Main(string[] args)
    {
        var data = Path.GetFullPath(args.Length > 0 ? args[0] : "host-data");
        var terminal = Start(data);
        Console.WriteLine(terminal.screenText.text);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Console.WriteLine(Submit(terminal, line));
        }
        LeaveAndSave(data, terminal);
    }

    /// <summary>Loads the plug-in, builds the ship and the moon, lands and opens the terminal.</summary>
    internal static Terminal Start(string data)
    {
        Application.persistentDataPath = data;
        BaseUnityPlugin.ConfigDirectory = Path.Combine(data, "config");
        Directory.CreateDirectory(BaseUnityPlugin.ConfigDirectory);

        NetworkManager.Singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        var credits = GameSave.Load(data, out var unlocked);
        var round = BuildShip(credits, unlocked, out var terminal);
        BuildMoon();
        Run(1f);

        // The ship lands and the level generates.
        round.inShipPhase = false;
        round.shipHasLanded = true;
        RoundManager.Instance.GenerateNewFloor();
        PlaceDoor();
        RoundManager.Instance.FinishGeneratingLevel();
        Run(1f);

        terminal.BeginUsingTerminal();
        return terminal;
    }

    /// <summary>
    /// Types the line into the terminal, or into the Command Station screen while the player sits
    /// at one, lets the game run and gives the screen. "/use" is the player's interact key at the
    /// nearest usable interact trigger instead of typing.
    /// </summary>
    internal static string Submit(Terminal terminal, string line, float seconds = SecondsPerLine)
    {
        var player = StartOfRound.Instance.localPlayerController;
        var station = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(field => field != terminal.screenText);
        if (line == "/use")
        {
            var trigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Where(t => t.interactable)
                .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
            trigger?.onInteract.Invoke(player);
        }
        else if (station != null) station.onSubmit.Invoke(line);
        else
        {
            terminal.screenText.text = terminal.currentText + line;
            terminal.textAdded = line.Length;
            terminal.OnSubmit();
        }
        Run(seconds);
        var log = GameObject.Find("Log")?.GetComponent<TextMeshProUGUI>();
        return log != null ? log.text : terminal.screenText.text;
    }

    /// <summary>The ship leaves and the game saves.</summary>
    internal static void LeaveAndSave(string data, Terminal terminal)
    {
        var round = StartOfRound.Instance;
        terminal.QuitTerminal();
        round.ShipHasLeft();
        round.inShipPhase = true;
        GameNetworkManager.Instance.SaveGame();
        GameSave.Write(data, terminal.groupCredits, round);
    }

    internal static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameTime) MonoBehaviour.RunFrame(FrameTime);
    }

    static T Add<T>(string name, Vector3 position, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    // What the plug-in's asset bundle holds, registered as the content library does at start: the
    // drone and its store item, the dock and the three Command Stations as ship furniture.
    static void RegisterContent(StartOfRound round, Terminal terminal)
    {
        // Prefabs sit under an inactive root, so they don't run but their copies do.
        var bundle = new GameObject("lcdrone asset bundle").transform;
        bundle.gameObject.SetActive(false);
        var drone = Add<Transform>("LCDrone", Vector3.zero, bundle).gameObject;
        drone.AddComponent<NetworkObject>();
        drone.AddComponent<DroneNetworkTransform>();
        drone.AddComponent<NavMeshAgent>();
        var controller = drone.AddComponent<DroneController>();
        // The body the creatures' and shotguns' hits find, on the enemies' layer.
        drone.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.3f, 0.6f);
        drone.layer = 19;
        Add<Light>("Flashlight", Vector3.zero, drone.transform).enabled = false;
        Add<Light>("StatusIndicator", Vector3.up * 0.3f, drone.transform);
        // The reset button, whose interact event calls the drone's reset.
        var reset = Add<InteractTrigger>("ResetButton", Vector3.up * 0.2f, drone.transform);
        reset.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        reset.onInteract.AddPersistentListener(controller, nameof(DroneController.RequestResetOnLocalClient));
        Serialized(controller, "resetTrigger", reset);
        // Blank art: the sonar materials, the module slots and one look for each module.
        Serialized(controller, "sonarMaterial", new Material(Shader.Find("Blank")));
        Serialized(controller, "sonarHighlightMaterial", new Material(Shader.Find("Blank")));
        for (var slot = 0; slot < ModuleSlots.Count; slot++)
            if (ModuleSlots.HasLook(slot)) Add<Transform>(ModuleSlots.TransformName(slot), Vector3.zero, drone.transform);
        var looks = ModuleCatalog.All
            .Select(module => new DroneModuleVisualEntry { id = module.Id, prefab = Add<Transform>(module.Id + " look", Vector3.zero, bundle).gameObject }).ToArray();
        // The tow look's anchors: the winch's edge the cable leaves from, and the magnetic plug.
        var tow = looks.Single(look => look.id == ModuleCatalog.Tow.Id).prefab.transform;
        Add<Transform>("CableExit", Vector3.zero, tow);
        Add<Transform>("MagneticPlug", Vector3.down * 0.3f, tow);
        Serialized(controller, "moduleVisuals", looks);
        NetworkManager.Singleton.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = drone });

        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = "LCDrone";
        terminal.buyableItemsList = new[] { item };
        terminal.itemSalesPercentages = new[] { 100 };
        var definition = ScriptableObject.CreateInstance<DuskItemDefinition>();
        definition.Cost = 500;
        var dronePricing = ScriptableObject.CreateInstance<LCDroneDronePricingStrategy>();
        Serialized(dronePricing, "definition", definition);
        DuskContent.RegisterItem(Dawn.NamespacedKey.From("lcdrone", "lcdrone"), definition, item, TerminalPages.Order(item.itemName, 0, -1).request,
            dronePricing, ScriptableObject.CreateInstance<LCDrone.Patches.LCDroneShopPurchasePredicate>());

        var dock = Add<Transform>("LCDock", Vector3.zero, bundle).gameObject;
        dock.transform.localPosition = new Vector3(-2f, 0f, -8f);
        dock.AddComponent<NetworkObject>();
        dock.AddComponent<DroneDock>();
        dock.AddComponent<PlaceableShipObject>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "LCDock", prefabObject = dock });

        for (var slot = 0; slot < 3; slot++)
        {
            var station = Add<Transform>("Command Station", Vector3.zero, bundle).gameObject;
            station.transform.localPosition = new Vector3(2f + slot, 0f, -4f);
            station.AddComponent<NetworkObject>();
            station.AddComponent<AutoParentToShip>();
            station.AddComponent<CommandStation>();
            station.AddComponent<PlaceableShipObject>();
            station.AddComponent<InteractTrigger>();
            var unlockable = new UnlockableItem { unlockableName = slot == 0 ? "Command Station" : "Command Station " + (slot + 1), prefabObject = station };
            round.unlockablesList.unlockables.Add(unlockable);
            var (request, confirmed) = TerminalPages.Order(unlockable.unlockableName, -1, round.unlockablesList.unlockables.Count - 1);
            var predicate = ScriptableObject.CreateInstance<LCDroneCommandStationStorePredicate>();
            Serialized(predicate, "slot", slot);
            var source = ScriptableObject.CreateInstance<DuskUnlockableDefinition>();
            source.Cost = 250;
            var pricing = ScriptableObject.CreateInstance<LCDroneCommandStationPricingStrategy>();
            Serialized(pricing, "source", source);
            DuskContent.RegisterUnlockable(Dawn.NamespacedKey.From("lcdrone", "command_station_" + slot), source, unlockable, request, confirmed, pricing, predicate);
        }
    }

    /// <summary>Sets a field that the asset bundle holds serialized.</summary>
    static void Serialized(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    static StartOfRound BuildShip(int credits, string[] unlocked, out Terminal terminal)
    {
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        var ship = new GameObject("HangarShip").transform;
        round.elevatorTransform = ship;
        round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
        round.middleOfShipNode.position = new Vector3(0f, 0f, -6f);
        round.shipLandingPosition = new GameObject("ShipLanding").transform;
        var inner = Add<BoxCollider>("ShipInnerRoom", new Vector3(0f, 1.5f, -6f), ship);
        inner.size = new Vector3(8f, 3f, 12f);
        round.shipInnerRoomBounds = inner;
        round.mapScreen = Add<ManualCameraRenderer>("MapScreen", Vector3.zero, ship);
        round.mapScreen.mapCamera = Add<Camera>("MapCamera", new Vector3(0f, 50f, 0f), ship);
        round.mapScreen.headMountedCam = Add<Camera>("HeadMountedCam", Vector3.zero, ship);
        round.mapScreen.mapCameraStationaryUI = Add<Transform>("MapCameraUI", Vector3.zero, ship);
        round.objectCodePrefab = Add<TextMeshProUGUI>("ObjectCode", Vector3.zero);
        round.objectCodePrefab.font = new TMP_FontAsset();
        Walkable(new Bounds(new Vector3(0f, 1.5f, -6f), new Vector3(8f, 3f, 12f)), ship);

        var player = Add<PlayerControllerB>("Player", new Vector3(0f, 0f, -3f));
        player.gameplayCamera = Add<Camera>("PlayerCamera", new Vector3(0f, 1.5f, -3f), player.transform);
        player.gameObject.AddComponent<NetworkObject>().Spawn();
        player.playerUsername = "Host";
        player.isInHangarShipRoom = true;
        round.allPlayerScripts = new[] { player };
        round.localPlayerController = player;
        round.ClientPlayerList[0] = 0;
        GameNetworkManager.Instance.localPlayerController = player;

        terminal = Add<Terminal>("Terminal", new Vector3(-3f, 1f, -10f), ship);
        terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
        terminal.screenText.textComponent = Add<TextMeshProUGUI>("TerminalText", Vector3.zero, terminal.transform);
        terminal.screenText.textComponent.font = round.objectCodePrefab.font;
        terminal.scrollBarVertical = terminal.gameObject.AddComponent<Scrollbar>();
        terminal.groupCredits = credits;
        terminal.terminalNodes = TerminalPages.Build();
        // The game's own ship teleporter, furniture like the plug-in's.
        var furniture = new GameObject("ship furniture").transform;
        furniture.gameObject.SetActive(false);
        var teleporter = Add<ShipTeleporter>("Teleporter", Vector3.zero, furniture);
        teleporter.transform.localPosition = new Vector3(0f, 0f, -10f);
        teleporter.teleporterPosition = teleporter.transform;
        teleporter.gameObject.AddComponent<NetworkObject>();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", prefabObject = teleporter.gameObject });
        RegisterContent(round, terminal);
        foreach (var unlockable in round.unlockablesList.unlockables.Where(u => unlocked.Contains(u.unlockableName)).ToList())
            round.UnlockShipObject(round.unlockablesList.unlockables.IndexOf(unlockable));
        return round;
    }

    // The moon: open ground in front of the ship, a main entrance and a fire exit, and below it an
    // interior of three rooms in a row with AI nodes, a coded door, two pieces of scrap and a shovel.
    static void BuildMoon()
    {
        var roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
        roundManager.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        StartOfRound.Instance.currentLevel = roundManager.currentLevel;
        Walkable(new Bounds(new Vector3(0f, 1.5f, 20f), new Vector3(30f, 3f, 40f)));
        roundManager.outsideAINodes = new[] { new Vector3(8f, 0f, 15f), new Vector3(-10f, 0f, 30f) }
            .Select(p => OnMoon(Add<Transform>("OutsideAINode", p).gameObject)).ToArray();
        roundManager.outsideAIDryNodes = roundManager.outsideAINodes;

        roundManager.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<RuntimeDungeon>();
        var dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
        dungeon.DungeonFlow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
        dungeon.DungeonFlow.name = "Level1Flow";
        roundManager.dungeonGenerator.Generator.CurrentDungeon = dungeon;
        string[] names = { "StartRoom", "Hallway", "StorageRoom" };
        Doorway previous = null;
        for (var i = 0; i < names.Length; i++)
        {
            var tile = Add<Tile>(names[i], new Vector3(0f, -100f, 100f + 10f * i), dungeon.transform);
            tile.Placement.LocalBounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(10f, 4f, 10f));
            tile.Placement.NormalizedPathDepth = i / 2f;
            dungeon.AllTiles.Add(tile);
            Walkable(new Bounds(tile.transform.position + Vector3.up * 2f, new Vector3(10f, 4f, 10f)), tile.transform);
            Add<Transform>("AINode", tile.transform.position + new Vector3(2f, 0f, 0f), tile.transform);
            if (previous != null)
            {
                var doorway = Add<Doorway>("Doorway", tile.transform.position - new Vector3(0f, 0f, 5f), tile.transform);
                (doorway.Tile, doorway.ConnectedDoorway, previous.ConnectedDoorway) = (tile, previous, doorway);
                tile.UsedDoorways.Add(doorway);
                previous.Tile.UsedDoorways.Add(previous);
            }
            previous = Add<Doorway>("Doorway", tile.transform.position + new Vector3(0f, 0f, 5f), tile.transform);
            previous.Tile = tile;
        }
        roundManager.insideAINodes = dungeon.GetComponentsInChildren<Transform>().Where(t => t.name == "AINode").Select(t => t.gameObject).ToArray();

        Entrance(0, new Vector3(0f, 0f, 38f), new Vector3(0f, -100f, 96f), dungeon.AllTiles[0].transform);
        Entrance(1, new Vector3(14f, 0f, 35f), new Vector3(4f, -100f, 124f), dungeon.AllTiles[2].transform);

        var door = Add<TerminalAccessibleObject>("BigDoor", new Vector3(0f, -100f, 115f), dungeon.AllTiles[1].transform);
        door.objectCode = "b3";
        door.isBigDoor = true;
        door.gameObject.AddComponent<AnimatedObjectTrigger>().boolValue = true;
        door.gameObject.AddComponent<NetworkObject>().Spawn();

        PlaceItem("Large axle", 40, new Vector3(-2f, -100f, 121f), dungeon.AllTiles[2].transform);
        PlaceItem("Toy robot", 56, new Vector3(2f, -100f, 119f), dungeon.AllTiles[2].transform);
        PlaceItem("Shovel", 0, new Vector3(-3f, -100f, 111f), dungeon.AllTiles[1].transform);
    }

    /// <summary>A walkable box of the navmesh, on a floor that a falling drone rests on.</summary>
    static void Walkable(Bounds area, Transform parent = null)
    {
        NavMesh.Areas.Add(area);
        Add<BoxCollider>("Floor", new Vector3(area.center.x, area.min.y - 0.05f, area.center.z), parent).size = new Vector3(area.size.x, 0.1f, area.size.z);
    }

    // An ordinary door between rooms 1 and 2, spawned closed once the floor is generated, as the
    // dungeon's doors are: its trigger plays the door's open clip, and a box obstacle stands in the doorway.
    static void PlaceDoor()
    {
        var tile = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles[0].transform;
        var door = Add<DoorLock>("Door", tile.position + new Vector3(0f, 0f, 5f), tile);
        var trigger = door.gameObject.AddComponent<AnimatedObjectTrigger>();
        (trigger.animationString, trigger.triggerAnimator) = ("open", door.gameObject.AddComponent<Animator>());
        trigger.triggerAnimator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "DoorOpen", length = 0.8f } } };
        var obstacle = door.gameObject.AddComponent<NavMeshObstacle>();
        (obstacle.center, obstacle.size) = (new Vector3(0f, 1.25f, 0f), new Vector3(2f, 2.5f, 0.2f));
        door.gameObject.AddComponent<NetworkObject>().Spawn();
    }

    static GameObject OnMoon(GameObject go)
    {
        SceneManager.MoveGameObjectToScene(go, moon);
        return go;
    }

    static void Entrance(int id, Vector3 outside, Vector3 inside, Transform insideTile)
    {
        foreach (var (position, toBuilding, parent) in new[] { (outside, true, (Transform)null), (inside, false, insideTile) })
        {
            var entrance = Add<EntranceTeleport>(toBuilding ? "EntranceTeleportA" : "EntranceTeleportB", position, parent);
            (entrance.entranceId, entrance.isEntranceToBuilding) = (id, toBuilding);
            entrance.entrancePoint = Add<Transform>("EntrancePoint", position + new Vector3(0f, 0f, toBuilding ? -1.5f : 1.5f), entrance.transform);
            OnMoon(entrance.gameObject).AddComponent<NetworkObject>().Spawn();
        }
    }

    static Transform scrapPrefabs;

    // An item of no value is equipment. Scrap is also on the moon's list of scrap, with its prefab
    // kept under an inactive root.
    static void PlaceItem(string name, int value, Vector3 position, Transform parent)
    {
        var scrap = Add<GrabbableObject>(name, position, parent);
        var item = scrap.itemProperties = ScriptableObject.CreateInstance<Item>();
        (item.itemName, item.isScrap, item.weight, item.minValue, item.maxValue) = (name, value > 0, 1.2f, value, value);
        scrap.SetScrapValue(value);
        scrap.gameObject.AddComponent<NetworkObject>().Spawn();
        if (value == 0) return;
        if (scrapPrefabs == null)
        {
            scrapPrefabs = new GameObject("scrap prefabs").transform;
            scrapPrefabs.gameObject.SetActive(false);
        }
        var prefab = Add<GrabbableObject>(name, Vector3.zero, scrapPrefabs);
        prefab.itemProperties = item;
        item.spawnPrefab = prefab.gameObject;
        prefab.gameObject.AddComponent<NetworkObject>();
        RoundManager.Instance.currentLevel.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = 1 });
    }
}
