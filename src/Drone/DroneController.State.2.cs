/*
 * Declares the drone controller's shared state. Network variables carry identity, lock ownership,
 * upgrades, health, enemy-reaction flags, location, modules and turret data to every peer, and
 * several of them may be written only by the server. Plain fields hold local per-instance
 * bookkeeping: timestamp tables keyed by id, per-attack hit sets, timers, log history and lists
 * used while docked. Static members are shared by all drone instances.
 */
using System.Collections.Generic;
using HarmonyLib;
using LCDrone.Core;
using LCDrone.Core.Hull;
using LCDrone.Core.Modules;
using LCDrone.Core.Upgrades;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable
{
    /// <summary>
    /// Preallocated 32-slot hit buffer, so a query using it can hold at most 32 hits.
    /// </summary>
    private readonly RaycastHit[] fallHits = new RaycastHit[32];

    /// <summary>
    /// Fourteen outline points, mirrored across the vertical axis (each x has a negated twin),
    /// spanning roughly -0.47 to 0.47 across and -0.50 to 0.58 vertically.
    /// </summary>
    private static readonly Vector2[] mapMarkerOutline =
    [
        new( 0.00f,  0.58f), new( 0.17f,  0.38f), new( 0.34f,  0.30f), new( 0.47f,  0.06f),
        new( 0.34f, -0.06f), new( 0.23f,  0.00f), new( 0.18f, -0.34f), new( 0.00f, -0.50f),
        new(-0.18f, -0.34f), new(-0.23f,  0.00f), new(-0.34f, -0.06f), new(-0.47f,  0.06f),
        new(-0.34f,  0.30f), new(-0.17f,  0.38f),
    ];

    /// <summary>
    /// Four fully opaque colours (alpha 255).
    /// </summary>
    private static readonly Color32[] mapMarkerColors =
    [
        new(0, 220, 255, 255), new(255, 170, 0, 255), new(255, 45, 200, 255), new(150, 255, 35, 255),
    ];

    /// <summary>
    /// Resolved once per type, so later material calls can pass an int id instead of the property
    /// name string.
    /// </summary>
    private static readonly int unlitColorPropertyId = Shader.PropertyToID("_UnlitColor");

    /// <summary>
    /// Harmony field reference giving typed read and write access to CentipedeAI's
    /// clingingToCeiling field by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<CentipedeAI, bool> fleaClingingToCeilingRef =
        AccessTools.FieldRefAccess<CentipedeAI, bool>("clingingToCeiling");

    /// <summary>
    /// One static DroneUpgrades instance shared by every drone.
    /// </summary>
    private static readonly DroneUpgrades NoUpgrades = new();

    /// <summary>
    /// Static, so all drone instances share this one timestamp table rather than keeping one each.
    /// </summary>
    private static readonly Dictionary<ulong, float> lastCommandTimes = [];
    /// <summary>
    /// Static list shared by all drones; each entry pairs a network object reference with three
    /// ints.
    /// </summary>
    private static readonly List<(NetworkObjectReference, int, int, int)> bonusScrap = [];

    private readonly NetworkVariable<int> droneId = new();
    private readonly NetworkVariable<FixedString64Bytes> activeBehaviorName = new();

    /// <summary>
    /// Starts at ulong.MaxValue rather than 0, so the initial value differs from id 0; everyone
    /// reads it, only the server writes it.
    /// </summary>
    private readonly NetworkVariable<ulong> lockHolder = new(
        ulong.MaxValue,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<FixedString64Bytes> lockHolderName = new();

    /// <summary>
    /// Readable by all peers and written only by the server, starting at 0.
    /// </summary>
    private readonly NetworkVariable<uint> upgradeLevels = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Health and its maximum both start at 10, so a fresh drone begins at full health.
    /// </summary>
    private readonly NetworkVariable<int> maxHealth = new(10);
    private readonly NetworkVariable<int> health = new(10);
    private readonly NetworkVariable<int> resetCharges = new(3);
    private readonly NetworkVariable<bool> disabled = new();
    private readonly NetworkVariable<bool> forestGiantInvestigatesDrone = new();
    private readonly NetworkVariable<bool> mouthDogAttacksDrone = new();
    private readonly NetworkVariable<bool> thumperAttacksDrone = new();
    private readonly NetworkVariable<bool> coilHeadStopsForDroneVision = new();
    private readonly NetworkVariable<bool> brackenEvadesFromDroneVision = new();
    private readonly NetworkVariable<bool> sporeLizardDefendsFromDrone = new();
    private readonly NetworkVariable<bool> hygrodereFollowsDrone = new();
    private readonly NetworkVariable<bool> snareFleaAttacksDrone = new();
    private readonly NetworkVariable<bool> barberAttacksDrone = new();
    private readonly NetworkVariable<bool> nutcrackerAttacksDrone = new();
    private readonly NetworkVariable<bool> manticoilEvadesFromDrone = new();
    private readonly NetworkVariable<bool> roamingLocustsFleeFromDrone = new();
    private readonly NetworkVariable<bool> circuitBeesAttackDrone = new();
    private readonly NetworkVariable<bool> feioparReactsToDroneVision = new();
    private readonly NetworkVariable<bool> kidnapperFoxReactsToDroneVision = new();
    /// <summary>
    /// These two flags start true, unlike the other bool network variables, which default to false.
    /// </summary>
    private readonly NetworkVariable<bool> parentedToShip = new(true);
    private readonly NetworkVariable<bool> onShip = new(true);
    private readonly NetworkVariable<bool> isInside = new();
    private readonly NetworkVariable<ulong> hostInteriorFingerprint = new();
    private readonly NetworkVariable<ulong> hostOutsideFingerprint = new();
    private readonly NetworkVariable<ulong> installedModules = new();
    private readonly NetworkVariable<bool> lampOn = new();
    private readonly NetworkVariable<int> towedBy = new();
    private readonly NetworkVariable<bool> turretArmed = new();
    private readonly NetworkVariable<int> turretAmmo = new();
    private readonly NetworkVariable<ulong> turretTarget = new();

    private DroneUpgrades upgrades = new();
    private DroneModuleLayout moduleLayout = new();
    /// <summary>
    /// Stateless object, so only its reference identity can distinguish it.
    /// </summary>
    private readonly object upgradeSpeedSource = new();
    private readonly RepairTimer repairTimer = new();
    private readonly TeleportTimer teleportTimer = new();
    private float shipDropAt = -1;

    /// <summary>
    /// A set, so each distinct string is stored at most once.
    /// </summary>
    private readonly HashSet<string> loggedNavigatorErrors = [];

    private readonly Dictionary<ulong, float> lastResyncTimes = [];
    private readonly Dictionary<ulong, float> lastShotgunHitTimes = [];
    private readonly Dictionary<ulong, float> lastMeleeHitTimes = [];
    /// <summary>
    /// Sets, so hitting the same id twice leaves a single entry.
    /// </summary>
    private readonly HashSet<ulong> mouthDogsHitDuringLunge = [];
    private readonly HashSet<ulong> snareFleasHitDuringDrop = [];

    private readonly List<ulong> completedSnareFleaDrops = [];
    private readonly List<ulong> completedMouthDogLunges = [];

    private readonly Dictionary<ulong, float> lastBarberHitTimes = [];

    private readonly Dictionary<ulong, float> lastCircuitBeeHitTimes = [];
    private readonly Dictionary<ulong, float> lastCircuitBeeCollisionReportTimes = [];

    private readonly Dictionary<ulong, float> lastThumperHitTimes = [];
    private readonly Dictionary<ulong, float> lastThumperCollisionReportTimes = [];

    /// <summary>
    /// Holds BlobAI references directly rather than ids, and a duplicate add leaves one entry.
    /// </summary>
    private readonly HashSet<BlobAI> hygrodereSlowSources = [];
    private readonly object hygrodereSlowModifierSource = new();
    private readonly HashSet<ulong> historySentTo = [];
    private string persistentId = "";
    /// <summary>
    /// Starts at 3, the same value resetCharges starts with.
    /// </summary>
    private int restoredCharges = 3;
    private string syncedBehaviorName = "";
    private readonly DroneLogBuffer logHistory = new(30);

    private readonly NetworkVariable<bool> docked = new();
    private float dockPendingUntil = -1f;
    /// <summary>
    /// Renderers and colliders are kept in separate lists, since each kind is toggled through its
    /// own component.
    /// </summary>
    private readonly List<Renderer> renderersHiddenInDock = [];
    private readonly List<Collider> collidersHiddenInDock = [];
}
