/*
 * Declares the drone's state for the other parts of this partial class. The first group is
 * NetworkVariables that Netcode replicates to every client; by Netcode's default, only the server
 * may write them. The second group is per-instance bookkeeping that is not synchronised: timers,
 * hit and report timestamps keyed by ulong ids, and sets of ids already handled. The static tables
 * at the end are shared by every drone in the process, including the map marker's shape and
 * colours.
 */
using System.Collections.Generic;
using LCDrone.Core;
using LCDrone.Core.Hull;
using LCDrone.Core.StatusLight;
using LCDrone.Core.Upgrades;
using LCDrone.Core.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
{
    //Network
    readonly NetworkVariable<int> droneId = new();
    /// <summary>
    /// NetworkVariable needs an unmanaged value type, so names are held in fixed 64-byte strings
    /// rather than in string.
    /// </summary>
    readonly NetworkVariable<FixedString64Bytes> activeBehaviorName = new();
    /// <summary>
    /// Starts at ulong.MaxValue rather than 0, because 0 is the client id Netcode gives the host's
    /// own client.
    /// </summary>
    readonly NetworkVariable<ulong> lockHolder = new(ulong.MaxValue);
    readonly NetworkVariable<FixedString64Bytes> lockHolderName = new();
    readonly NetworkVariable<uint> upgradeLevels = new();
    /// <summary>
    /// Health starts equal to its maximum of 10. The starting 3 reset charges match the starting
    /// value of restoredCharges.
    /// </summary>
    readonly NetworkVariable<int> maxHealth = new(10);
    readonly NetworkVariable<int> health = new(10);
    readonly NetworkVariable<int> resetCharges = new(3);
    readonly NetworkVariable<bool> disabled = new();
    /// <summary>
    /// One server-written flag per monster type, so every client sees the same reaction setting for
    /// each monster.
    /// </summary>
    readonly NetworkVariable<bool> forestGiantInvestigatesDrone = new();
    readonly NetworkVariable<bool> mouthDogAttacksDrone = new();
    readonly NetworkVariable<bool> thumperAttacksDrone = new();
    readonly NetworkVariable<bool> coilHeadStopsForDroneVision = new();
    readonly NetworkVariable<bool> brackenEvadesFromDroneVision = new();
    readonly NetworkVariable<bool> sporeLizardDefendsFromDrone = new();
    readonly NetworkVariable<bool> hygrodereFollowsDrone = new();
    readonly NetworkVariable<bool> snareFleaAttacksDrone = new();
    readonly NetworkVariable<bool> barberAttacksDrone = new();
    readonly NetworkVariable<bool> nutcrackerAttacksDrone = new();
    readonly NetworkVariable<bool> manticoilEvadesFromDrone = new();
    readonly NetworkVariable<bool> roamingLocustsFleeFromDrone = new();
    readonly NetworkVariable<bool> circuitBeesAttackDrone = new();
    readonly NetworkVariable<bool> feioparReactsToDroneVision = new();
    readonly NetworkVariable<bool> kidnapperFoxReactsToDroneVision = new();
    readonly NetworkVariable<bool> jesterWindsUpForDrone = new();
    readonly NetworkVariable<bool> baboonHawkAttacksDrone = new();
    readonly NetworkVariable<bool> sapsuckerAttacksDrone = new();
    readonly NetworkVariable<bool> oldBirdAttacksDrone = new();
    readonly NetworkVariable<bool> bunkerSpiderAttacksDrone = new();
    readonly NetworkVariable<bool> butlerStabsDrone = new();

    readonly NetworkVariable<bool> parentedToShip = new(true);
    readonly NetworkVariable<bool> onShip = new(true);
    readonly NetworkVariable<bool> isInside = new();
    readonly NetworkVariable<ulong> hostInteriorFingerprint = new();
    readonly NetworkVariable<ulong> hostOutsideFingerprint = new();
    readonly NetworkVariable<ulong> installedModules = new();
    readonly NetworkVariable<bool> lampOn = new();
    readonly NetworkVariable<byte> statusLight = new();
    readonly NetworkVariable<int> towedBy = new();
    readonly NetworkVariable<bool> turretArmed = new();
    readonly NetworkVariable<int> turretAmmo = new();
    readonly NetworkVariable<ulong> turretTarget = new();

    //Upgrades and effects
    DroneUpgrades upgrades = new();
    DroneModuleLayout moduleLayout = new();
    /// <summary>
    /// A bare object whose reference identity sets it apart from the equivalent object of any other
    /// drone.
    /// </summary>
    readonly object upgradeSpeedSource = new();

    readonly RepairTimer repairTimer = new();
    readonly TeleportTimer teleportTimer = new();
    float shipDropAt = -1f;
    /// <summary>
    /// Allocated once per drone with room for 32 hits, so repeated queries can reuse it instead of
    /// allocating.
    /// </summary>
    readonly RaycastHit[] fallHits = new RaycastHit[32];
    readonly HashSet<string> loggedNavigatorErrors = new();
    readonly Dictionary<ulong, float> lastResyncTimes = new();
    readonly Dictionary<ulong, float> lastShotgunHitTimes = new();
    readonly Dictionary<ulong, float> lastMeleeHitTimes = new();
    /// <summary>
    /// Sets store each id at most once, so a repeated hit within one lunge or drop adds nothing.
    /// </summary>
    readonly HashSet<ulong> mouthDogsHitDuringLunge = new();
    readonly HashSet<ulong> snareFleasHitDuringDrop = new();
    readonly List<ulong> completedSnareFleaDrops = new();
    readonly List<ulong> completedMouthDogLunges = new();
    readonly Dictionary<ulong, float> lastBarberHitTimes = new();
    readonly Dictionary<ulong, float> lastCircuitBeeHitTimes = new();
    readonly Dictionary<ulong, float> lastCircuitBeeCollisionReportTimes = new();
    readonly Dictionary<ulong, float> lastThumperHitTimes = new();
    readonly Dictionary<ulong, float> lastThumperCollisionReportTimes = new();
    /// <summary>
    /// A set, so the same blob cannot be recorded twice as a slow source.
    /// </summary>
    readonly HashSet<BlobAI> hygrodereSlowSources = new();
    readonly object hygrodereSlowModifierSource = new();
    readonly HashSet<ulong> historySentTo = new();

    string persistentId = "";
    int restoredCharges = 3;

    // Behavior state
    string syncedBehaviorName = "";

    readonly DroneLightTracker lightTracker = new();

    readonly DroneLogBuffer logHistory = new(30);

    readonly NetworkVariable<bool> docked = new();
    float dockPendingUntil = -1;
    readonly List<Renderer> renderersHiddenInDock = new();
    readonly List<Collider> collidersHiddenInDock = new();
    /// <summary>
    /// Keyed by both id and contact kind, so each kind of contact from the same object gets its own
    /// timestamp.
    /// </summary>
    readonly Dictionary<(ulong, DroneContact), float> lastContactReports = new();

    readonly Dictionary<(ulong, DroneContact), float> lastContactHits = new();
    /// <summary>
    /// Fourteen points forming a shape mirrored about x = 0, where each point (x, y) has a partner
    /// (-x, y). It spans x from -0.47 to 0.47 and y from -0.50 at the bottom to 0.58 at the top
    /// tip.
    /// </summary>
    static readonly Vector2[] mapMarkerOutline =
    {
        new(0, 0.58f),
        new(0.17f, 0.38f),
        new(0.34f, 0.30f),
        new(0.47f, 0.06f),
        new(0.34f, -0.06f),
        new(0.23f, 0),
        new(0.18f, -0.34f),
        new(0, -0.50f),
        new(-0.18f, -0.34f),
        new(-0.23f, 0),
        new(-0.34f, -0.06f),
        new(-0.47f, 0.06f),
        new(-0.34f, 0.30f),
        new(-0.17f, 0.38f),
    };
    /// <summary>
    /// Four fully opaque colours, each with alpha 255.
    /// </summary>
    static readonly Color32[] mapMarkerColors =
    {
        new(0, 220, 255, 255),
        new(255, 170, 0, 255),
        new(255, 45, 200, 255),
        new(150, 255, 35, 255),
    };
    /// <summary>
    /// The shader property id is looked up once, so later colour writes don't need to hash the name
    /// again.
    /// </summary>
    static readonly int unlitColorPropertyId = Shader.PropertyToID("_UnlitColor");
    /// <summary>
    /// One shared, unmodified upgrade set that all drones can refer to.
    /// </summary>
    static readonly DroneUpgrades NoUpgrades = new();
    /// <summary>
    /// Static, so these command times and bonus scrap entries are shared by all drones and outlive
    /// any single drone instance.
    /// </summary>
    static readonly Dictionary<ulong, float> lastCommandTimes = new();
    static readonly List<(NetworkObjectReference netObject, int scrapValue, int minValue, int maxValue)> bonusScrap = new();
}
