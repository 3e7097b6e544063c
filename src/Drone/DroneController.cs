/*
 * Networked drone component: it builds the drone when it spawns, runs it each frame, and accepts
 * requests from players and creatures. On spawn, the server turns the restored records into an id,
 * upgrades, a module layout, turret ammo and a hull. It writes the result to network variables and
 * wires a DroneCore to the services it controls. Every peer then subscribes to those variables and
 * builds its own visuals, audio and radar entry. Each frame the server runs its subsystems, which
 * can each fail on their own. Player and creature requests are applied directly on the server or
 * forwarded by RPC. ConfigurePersistentIdentity and RequestDroneId only have an effect if they are
 * called before the server's OnNetworkSpawn, which is where their fields are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LCDrone.Cargo;
using LCDrone.Core;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Hull;
using LCDrone.Core.Modules;
using LCDrone.Core.Save;
using LCDrone.Core.StatusLight;
using LCDrone.Core.Turret;
using LCDrone.Core.Upgrades;
using LCDrone.Doors;
using LCDrone.Mapping;
using LCDrone.Navigation;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
{
    /// <summary>
    /// Limit on the trimmed command length. SubmitCommand rejects anything longer on the sending
    /// client before any RPC, so a 129-character line only logs a local error and plays the
    /// terminal error sound.
    /// </summary>
    public const int MaxCommandLength = 128;

	private const float ResyncInterval = 1f;

    private const int HistoryBatchCharacters = 1500;

	[Header("Audio")]
	[SerializeField]
	private AudioClip commandConfirmSound;

	[SerializeField]
	private AudioClip commandCancelSound;

	[SerializeField]
	private AudioClip commandErrorSound;

	[SerializeField]
	private AudioClip healthLossSound;

	[SerializeField]
	private AudioClip destroyedSound;

	[SerializeField]
	private AudioClip hoverSound;

	[SerializeField]
	private AudioClip hitSound;

	[SerializeField]
	private InteractTrigger resetTrigger;

	[SerializeField]
	private Transform[] moduleSlots;

	[SerializeField]
	private DroneModuleVisualEntry[] moduleVisuals;

	[SerializeField]
	private Material sonarMaterial;

	[SerializeField]
	private Material sonarHighlightMaterial;

	[SerializeField]
	private Material towCableMaterial;

	private const float CommandInterval = 0.2f;

	private const float ResetDistance = 4f;

	private static Mesh sharedMapMarkerMesh;

	private const float CommandCueMergeWindow = 0.15f;

	/// <summary>
	/// Value of lockHolder that means nobody holds the lock. A client id can't serve as this
	/// marker, because client id 0 (the host) must be able to hold the lock.
	/// </summary>
	private const ulong NoLockHolder = ulong.MaxValue;

	internal const float GroundClearance = 0.35f;

	private const float FallAcceleration = 12f;

	private const float MaxFallSpeed = 20f;

	private const float MaxFallDistance = 40f;

	private const float TowTeleportDistance = 4f;

	private const float TowGroundSearch = 1f;

	private const float GroundRecheckInterval = 0.5f;

	private const float GroundTolerance = 0.15f;

	private const float SinkTolerance = 0.3f;

	private float fallSpeed;

	private bool falling;

	private float fallenDistance;

	private float nextGroundCheck;

	private bool fallGaveUp;

	private float preFallHeight;

	private bool preFallParentedToShip;

	private bool hasPreFallReference;

	private float nextHoverNoise;

	private DroneAudio.Cue? pendingCommandCue;

	private float pendingCommandCueDue;

	private bool pendingCueAudibleToEnemies;

	private bool pendingCueWorldSound;

	private float nextHitNoise;

	private static (ulong age, ulong navigation) lastInteriorCheck;

	private static (ulong age, ulong navigation) lastOutsideCheck;

	/// <summary>
	/// Created only on the server. On clients it stays null, so Update returns before any
	/// server-only step.
	/// </summary>
	private DroneCore core;

	private DroneHull hull;

	private DroneModuleVisuals moduleVisualsShown;

	private DroneLamp lamp;

	private DroneTurret turret;

	private const float ShipDropDelay = 0.5f;

	private DroneAudio audio;

	private DroneTeleportEffect teleportEffect;

	private Animator modelAnimator;

	private GameObject thrusterPulses;

	private int playersIgnoringCollision;

	private DroneNavigator navigator;

	/// <summary>
	/// Created lazily in LateUpdate, and only on non-server peers once the drone is spawned.
	/// </summary>
	private ElevatorClientClamp clientElevatorClamp;

	private DroneCargo cargo;

	private CargoAnchors cargoAnchors;

	private DroneTowCable towCable;

	private NetworkTransform networkTransform;

	private MaterialPropertyBlock mapMarkerPropertyBlock;

	/// <summary>
	/// The NetworkManager whose OnClientDisconnectCallback was subscribed in OnNetworkSpawn. It is
	/// set only on the server.
	/// </summary>
	private NetworkManager disconnectSource;

	private int registeredId;

	private bool isOwned;

	/// <summary>
	/// When null, the server builds a fresh hull with DroneHull.CreateNew, and the restored charges
	/// and disabled flag are not used.
	/// </summary>
	private int? restoredHealth;

	private bool restoredDisabled;

	private List<UpgradeLevelRecord> restoredUpgrades;

	private List<InstalledModuleRecord> restoredModules;

	private int restoredTurretAmmo;

	/// <summary>
	/// Used only when it is above 0 and still free in DroneRegistry; otherwise the next free id is
	/// taken.
	/// </summary>
	private int requestedDroneId;

	private bool onRadar;

	private DroneStatusLed statusLed;

	/// <summary>
	/// Update consumes and clears this flag before it calls RaiseStateChanged, so any number of
	/// sets within one frame lead to a single call.
	/// </summary>
	private bool stateChanged;

	private bool localPlayerHadLock;

	private static Terminal shipTerminal;

	private const float RestoreDockWait = 20f;

	private const float ContactMaxDistance = 4f;

	public static event Action<DroneController> StateChanged;

	public int DroneId => droneId.Value;

	internal string PersistentId => persistentId;

	internal bool IsOwned => isOwned;

	/// <summary>
	/// Only stores the values; the server's OnNetworkSpawn consumes them. Example: healthToRestore
	/// null with chargesToRestore 1 gives a new hull, and the 1 is ignored. Also marks the drone as
	/// owned.
	/// </summary>
	internal void ConfigurePersistentIdentity(string id, int? healthToRestore, int chargesToRestore = 3, bool disabledToRestore = false, List<UpgradeLevelRecord> upgradesToRestore = null, List<InstalledModuleRecord> modulesToRestore = null, int turretAmmoToRestore = 0)
	{
		persistentId = id;
        restoredTurretAmmo = turretAmmoToRestore;
		restoredHealth = healthToRestore;
		restoredCharges = chargesToRestore;
		restoredDisabled = disabledToRestore;
		restoredUpgrades = upgradesToRestore;
		restoredModules = modulesToRestore;
		isOwned = true;
	}

	internal void RequestDroneId(int id)
	{
		requestedDroneId = id;
	}

	public string ActiveBehaviorName => activeBehaviorName.Value.ToString();

	/// <summary>
	/// An empty synced behaviour name means no behaviour is running.
	/// </summary>
	public bool IsIdle => activeBehaviorName.Value.IsEmpty;

	public bool OnShip => onShip.Value;

    public bool IsParentedToShip => parentedToShip.Value;

	public bool IsInside => isInside.Value;

	public bool IsDisabled => disabled.Value;

	public int TowedByDroneId => towedBy.Value;

	/// <summary>
	/// A towedBy value of 0 means no tower. Assigned drone ids are positive, as the
	/// requestedDroneId &gt; 0 check in OnNetworkSpawn requires.
	/// </summary>
	public bool IsTowed => towedBy.Value != 0;

	public int Health => health.Value;

	public int MaxHealth => maxHealth.Value;

	public int ResetCharges => resetCharges.Value;

	/// <summary>
	/// Recomputed on every read by unpacking the Reset upgrade level from the packed upgradeLevels
	/// value.
	/// </summary>
	public int MaxResetCharges => DroneStats.MaxResetChargesAt(DroneUpgrades.UnpackLevel(upgradeLevels.Value, UpgradeCatalog.Reset));

	public int ResetHealthBonus => DroneStats.ResetHealthBonusAt(DroneUpgrades.UnpackLevel(upgradeLevels.Value, UpgradeCatalog.Reset));

	internal DroneUpgrades Upgrades => upgrades;

	internal DroneModuleLayout ModuleLayout => moduleLayout;

	/// <summary>
	/// True if any single condition holds. Example: health 5/5 with charges 2/3 still needs repair.
	/// </summary>
	internal bool NeedsRepair => IsDisabled || Health < MaxHealth || ResetCharges < MaxResetCharges;

	/// <summary>
	/// With no reset trigger assigned, nothing matches, including a null argument.
	/// </summary>
	internal bool IsResetTrigger(InteractTrigger trigger)
	{
		if (resetTrigger != null)
		{
			return trigger == resetTrigger;
		}
		return false;
	}

	/// <summary>
	/// Read-only views of the synced per-creature switches. ReportMouthDogCollision and
	/// ReportSnareFleaCollision check the matching variable before they report anything.
	/// </summary>
	internal bool ForestGiantInvestigatesDrone => forestGiantInvestigatesDrone.Value;

	internal bool MouthDogAttacksDrone => mouthDogAttacksDrone.Value;

	internal bool ThumperAttacksDrone => thumperAttacksDrone.Value;

	internal bool CoilHeadStopsForDroneVision => coilHeadStopsForDroneVision.Value;

	internal bool BrackenEvadesFromDroneVision => brackenEvadesFromDroneVision.Value;

	internal bool SporeLizardDefendsFromDrone => sporeLizardDefendsFromDrone.Value;

	internal bool HygrodereFollowsDrone => hygrodereFollowsDrone.Value;

	internal bool SnareFleaAttacksDrone => snareFleaAttacksDrone.Value;

	internal bool BarberAttacksDrone => barberAttacksDrone.Value;

	internal bool NutcrackerAttacksDrone => nutcrackerAttacksDrone.Value;

	internal bool ManticoilEvadesFromDrone => manticoilEvadesFromDrone.Value;

	internal bool RoamingLocustsFleeFromDrone => roamingLocustsFleeFromDrone.Value;

	internal bool CircuitBeesAttackDrone => circuitBeesAttackDrone.Value;

	internal bool FeioparReactsToDroneVision => feioparReactsToDroneVision.Value;

	internal bool KidnapperFoxReactsToDroneVision => kidnapperFoxReactsToDroneVision.Value;

	internal bool JesterWindsUpForDrone => jesterWindsUpForDrone.Value;

	internal bool BaboonHawkAttacksDrone => baboonHawkAttacksDrone.Value;

	internal bool SapsuckerAttacksDrone => sapsuckerAttacksDrone.Value;

	internal bool OldBirdAttacksDrone => oldBirdAttacksDrone.Value;

	internal bool BunkerSpiderAttacksDrone => bunkerSpiderAttacksDrone.Value;

	internal bool ButlerStabsDrone => butlerStabsDrone.Value;

	public bool IsLocked => lockHolder.Value != NoLockHolder;

	/// <summary>
	/// Null while unlocked, so a holder id of 0 (the host) is not confused with no holder.
	/// </summary>
	public ulong? LockHolderId => IsLocked ? lockHolder.Value : null;

	public string LockHolderName => IsLocked ? lockHolderName.Value.ToString() : "";

	public bool IsLockedByLocalPlayer
    {
		get
        {
			// False when there is no NetworkManager, even if lockHolder still holds an id.
			if (IsLocked && NetworkManager != null)
            {
				return lockHolder.Value == NetworkManager.LocalClientId;
            }
			return false;
		}
	}

	public DroneCore Core => core;

    internal ulong HostInteriorFingerprint => hostInteriorFingerprint.Value;

    internal ulong HostOutsideFingerprint => hostOutsideFingerprint.Value;

	public override void OnNetworkSpawn()
	{
		base.OnNetworkSpawn();
		networkTransform = GetComponent<NetworkTransform>();
		if (networkTransform == null)
		{
			Plugin.Logger.LogError("The drone prefab has no NetworkTransform, its position won't be synced.");
		}
		else if (!(networkTransform is DroneNetworkTransform))
		{
			Plugin.Logger.LogWarning("The drone prefab has a plain NetworkTransform instead of a DroneNetworkTransform; clients won't see the drone enter or leave the ship correctly.");
		}
		// The agent is switched off on every peer. On the server it is handed to CreateNavigator
		// further down, so it may be null there.
		NavMeshAgent component = GetComponent<NavMeshAgent>();
		if (component != null)
		{
			component.enabled = false;
		}
		if (IsServer)
		{
			// An empty id means a fresh drone, not a restored one. It gets a new 32-hex-digit
			// GUID.
			if (persistentId.Length == 0)
			{
				persistentId = Guid.NewGuid().ToString("N");
			}
			droneId.Value = ((requestedDroneId > 0 && DroneRegistry.IsFree(requestedDroneId)) ? requestedDroneId : DroneRegistry.NextFreeId());
			upgrades = DroneUpgrades.FromRecords(restoredUpgrades);
			// Modules that don't fit the restored layout are collected in leftover and then passed
			// to ReturnDisplacedModules.
			List<ModuleDefinition> leftover = new List<ModuleDefinition>();
			moduleLayout = DroneModuleLayout.FromRecords(restoredModules, leftover);
			ReturnDisplacedModules(leftover);
            turretAmmo.Value = LCDrone.Core.Turret.TurretAmmo.ClampLoaded(restoredTurretAmmo);
			// Stats are computed after upgrades and modules are set up, because the hull takes its
			// max health, charge cap and reset bonus from them.
			DroneStats stats = ComputeStats();
			hull = (restoredHealth.HasValue ? new DroneHull(stats.MaxHealth, restoredHealth.Value, restoredCharges, restoredDisabled, stats.MaxResetCharges, stats.ResetHealthBonus) : DroneHull.CreateNew(stats.MaxHealth, stats.MaxResetCharges, stats.ResetHealthBonus));
			upgradeLevels.Value = EffectiveUpgrades().Pack();
			SyncHull();
			ApplyHostConfig();
			SubscribeToHostConfig();
		}
		UpdateRegistration();
		// Handlers are attached after the server's initial writes above, so those first values
		// don't trigger them on the server.
		droneId.OnValueChanged += OnDroneIdChanged;
		health.OnValueChanged += OnHealthChanged;
		maxHealth.OnValueChanged += OnMaxHealthChanged;
		resetCharges.OnValueChanged += OnResetChargesChanged;
		upgradeLevels.OnValueChanged += OnUpgradeLevelsChanged;
		disabled.OnValueChanged += OnDisabledChanged;
		installedModules.OnValueChanged += OnInstalledModulesChanged;
		lampOn.OnValueChanged += OnLampChanged;
		moduleVisualsShown = new DroneModuleVisuals(transform, moduleSlots, moduleVisuals);
		lamp = new DroneLamp(transform);
		statusLed = new DroneStatusLed(transform);
		statusLed.Show(StatusLightState, Time.time);
		turret = new DroneTurret(this);
		ShowLamp();
		UpdateResetTrigger();
		modelAnimator = GetComponentInChildren<Animator>();
		MeshRenderer[] componentsInChildren = GetComponentsInChildren<MeshRenderer>(includeInactive: true);
		thrusterPulses = componentsInChildren.FirstOrDefault((MeshRenderer renderer) => renderer.name == "ThrusterPulses")?.gameObject;
		DroneThrusterColors.RegisterPanels(componentsInChildren);
		UpdateModelAnimation();
		IgnorePlayerCollisions();
		audio = new DroneAudio(transform, commandConfirmSound, commandCancelSound, commandErrorSound, healthLossSound, destroyedSound, hoverSound, hitSound);
		activeBehaviorName.OnValueChanged += OnSyncedNameChanged;
		lockHolder.OnValueChanged += OnLockHolderChanged;
		lockHolderName.OnValueChanged += OnSyncedNameChanged;
		ApplyMapMarkerAppearance();
		AddToRadar();
		cargoAnchors = new CargoAnchors(transform, droneId.Value, moduleVisualsShown.SlotTransform(5));
		towCable = new DroneTowCable(towCableMaterial);
		// Only the server owns a DroneCore. Its first callback does nothing, and errors go to the
		// plugin log.
		if (IsServer)
		{
			core = new DroneCore(droneId.Value, delegate
			{
            }, delegate(string message)
			{
				Plugin.Logger.LogError(message);
			});
			core.LineLogged += SendLogLine;
			core.Lock.Changed += SyncLock;
			core.Players = DronePlayers.Instance;
			core.SecureDoors = new SecureDoorController();
			core.Lamp = new DroneLamp.Control(this);
			core.Turret = new DroneTurret.Control(this);
			core.Dock = new DockControl(this);
			CreateNavigator(component);
			// A drone restored as disabled starts with its navigator disabled for damage as well.
			if (IsDisabled)
			{
				navigator?.DisableForDamage();
			}
			cargo = new DroneCargo(this, () => navigator);
			core.Cargo = cargo;
			core.Upgrades = new DroneUpgradeShop(this);
			ApplyUpgradeStats(grantIncrease: false);
			core.ModuleBay = new DroneModuleBay(this);
			core.ShipTerminalInUse = IsShipTerminalInUse;
			core.Scans = DroneScans.Shared;
			core.BonusScrap = new BonusScrapSpawner(this);
			core.ScanPulse = SendScanPulse;
			SyncModulesFromServer();
			disconnectSource = NetworkManager;
			disconnectSource.OnClientDisconnectCallback += OnClientDisconnected;
		}
		hostInteriorFingerprint.OnValueChanged += OnHostFingerprintChanged;
		hostOutsideFingerprint.OnValueChanged += OnHostFingerprintChanged;
		MapService.MapBuilt += OnLocalMapChanged;
		MapService.OutsideTargetsBuilt += OnLocalMapChanged;
		MapService.MapCleared += OnLocalMapChanged;
		ApplyInitialShipParenting();
		moduleVisualsShown.Apply(installedModules.Value);
		SubscribeToDock();
		// Only clients pull these from the server, and the transform resync is requested only when
		// a NetworkTransform exists.
		if (!IsServer && networkTransform != null)
		{
			RequestTransformResyncServerRpc();
		}
		if (!IsServer)
		{
			RequestLogHistoryServerRpc();
			RequestBonusScrapServerRpc();
			RequestMonitorTargetServerRpc();
		}
		// Called once directly, so map state that was built before these subscriptions is still
		// applied.
		OnLocalMapChanged();
	}

	/// <summary>
	/// Same teardown as OnDestroy. Each disposable is nulled after its Dispose, so if both run, the
	/// second pass skips those disposals.
	/// </summary>
	public override void OnNetworkDespawn()
	{
		if (thrusterPulses != null)
		{
			thrusterPulses.SetActive(value: false);
			thrusterPulses = null;
		}
		audio?.Dispose();
		audio = null;
		statusLed?.Dispose();
		statusLed = null;
		teleportEffect?.Dispose();
		teleportEffect = null;
		towCable?.Dispose();
		towCable = null;
		moduleVisualsShown?.Dispose();
		moduleVisualsShown = null;
		turret?.Dispose();
		turret = null;
		ClearHygrodereSlowSources();
		DroneThreat.Forget(this);
		Unsubscribe();
		ShutdownCore();
		DisposeNavigator();
		ReleaseCargo();
		RemoveFromRadar();
		Unregister();
		base.OnNetworkDespawn();
	}

	public override void OnDestroy()
	{
		audio?.Dispose();
		audio = null;
		statusLed?.Dispose();
		statusLed = null;
		teleportEffect?.Dispose();
		teleportEffect = null;
		towCable?.Dispose();
		towCable = null;
		moduleVisualsShown?.Dispose();
		moduleVisualsShown = null;
		turret?.Dispose();
		turret = null;
		ClearHygrodereSlowSources();
		DroneThreat.Forget(this);
		Unsubscribe();
		ShutdownCore();
		DisposeNavigator();
		ReleaseCargo();
		RemoveFromRadar();
		Unregister();
		base.OnDestroy();
	}

	private void Update()
	{
		// These steps run on every peer; the rest of Update is server-only.
		IgnorePlayerCollisions();
		if (stateChanged)
		{
			stateChanged = false;
			RaiseStateChanged();
		}
		UpdateTurretAim();
		UpdateStatusLed();
		if (core == null || !IsServer)
		{
			return;
		}
		PruneMouthDogLungeHits();
		PruneSnareFleaDropHits();
		if (navigator != null)
		{
			try
			{
				navigator.ServerUpdate();
			}
			catch (Exception error)
			{
				LogNavigatorError(error);
			}
		}
		// Checked again after the navigator step, so the remaining server work skips a drone that
		// is no longer spawned or has lost its core.
		if (!IsSpawned || core == null)
		{
			return;
		}
		CheckDockWait();
		// Each subsystem has its own try/catch, so an exception in one doesn't skip the others.
		// CheckDockWait, UpdateHoverNoise, FlushPendingCommandCue, CheckLockHolder and the lines
		// after them are not wrapped.
		try
		{
			CheckTowLink();
		}
		catch (Exception error)
		{
			LogServerError("Tow", error);
		}
		try
		{
			UpdateTeleport();
			UpdateShipDrop();
		}
		catch (Exception error)
		{
			LogServerError("Teleport", error);
		}
		try
		{
			UpdateRepair();
		}
		catch (Exception error)
		{
			LogServerError("Repair", error);
		}
		UpdateHoverNoise();
		FlushPendingCommandCue();
		if (cargo != null)
		{
			try
			{
				cargo.ServerUpdate();
			}
			catch (Exception error)
			{
				LogServerError("Cargo", error);
			}
		}
		try
		{
			UpdateTurret();
		}
		catch (Exception error)
		{
			LogServerError("Turret", error);
		}
		CheckLockHolder();
		// The core ticks after the subsystems, and the behaviour name and status light are synced
		// after the tick.
		core.Tick(Time.deltaTime);
		SyncActiveBehaviorName();
		SyncStatusLight();
	}

	internal DroneLightState StatusLightState => (DroneLightState)statusLight.Value;

	private void UpdateStatusLed()
	{
		statusLed?.Show(StatusLightState, Time.time);
	}

	/// <summary>
	/// The network variable is written only when the computed state byte differs, so an unchanged
	/// light doesn't mark the variable dirty every frame.
	/// </summary>
	private void SyncStatusLight()
	{
        if (core == null)
        {
            return;
        }

		lightTracker.Advance(Time.time);
		// The tracker decides from the disabled flag and whether the core currently has a
		// behaviour name.
		byte num = (byte)lightTracker.State(IsDisabled, !string.IsNullOrEmpty(core.ActiveBehaviorName));
		if (statusLight.Value != num)
		{
			statusLight.Value = num;
		}
	}

	private void LateUpdate()
	{
		// Clients clamp the drone's transform for elevators only once it is spawned.
		if (!IsServer)
		{
			if (IsSpawned)
			{
				if (clientElevatorClamp == null)
				{
					clientElevatorClamp = new ElevatorClientClamp(DroneId);
				}
				clientElevatorClamp.Apply(transform);
			}
			UpdateTowLooks();
		}
		else
		{
			// The finally block makes sure tow visuals update even if the server's late update
			// throws.
			try
			{
				ServerLateUpdate();
			}
			finally
			{
				UpdateTowLooks();
			}
		}
	}

	/// <summary>
	/// On the server, this also moves a towed drone to this drone's tow slot. If that fails, the
	/// tow is dropped.
	/// </summary>
	private void UpdateTowLooks()
	{
		if (cargoAnchors == null)
		{
			return;
		}
		DroneController droneController = FindTowedDrone();
		cargoAnchors.TowedDrone = ((droneController != null) ? droneController.transform : null);
		if (IsServer && droneController != null)
		{
			try
			{
				cargoAnchors.UpdateTow(Time.deltaTime);
				droneController.PlaceOnTowFromServer(this, cargoAnchors.TowSlotPosition, cargoAnchors.TowOriginPosition);
			}
			catch (Exception error)
			{
				LogServerError("Tow", error);
				DropTowedDroneFromServer("Tow failed");
			}
		}
		try
		{
			// UpdateTow runs once per frame on either path: above for a server with a towed drone,
			// here in every other case.
			if (!IsServer || droneController == null)
			{
				cargoAnchors.UpdateTow(Time.deltaTime);
			}
			// A hook point is passed only while the found drone is still marked as towed;
			// otherwise it is null.
			towCable?.Update(moduleVisualsShown?.ShownFor(ModuleCatalog.Tow), cargoAnchors, (droneController != null && droneController.IsTowed) ? droneController.TowHookPoint : null);
		}
		catch (Exception error)
		{
			Plugin.Logger.LogError($"[Drone {DroneId}] Tow cable update failed: {error}");
			// After a cable failure the cable is discarded, and later frames skip it through the
			// null-conditional call.
			towCable?.Dispose();
			towCable = null;
		}
	}

	private void ServerLateUpdate()
	{
		if (navigator != null)
		{
			try
			{
				navigator.ServerLateUpdate();
			}
			catch (Exception error)
			{
				LogNavigatorError(error);
			}
            // Runs only when a navigator exists, and outside the navigator's try block.
            UpdateFall();
        }
	}

	public void SubmitCommand(string line)
	{
		SubmitCommand(line, fromCommandStation: false);
	}

	internal void SubmitCommand(string line, bool fromCommandStation)
	{
		if (!IsSpawned)
		{
			Plugin.Logger.LogWarning("Tried to send a drone command to a drone that is not spawned.");
			return;
		}
		// A null line becomes empty, and the line is trimmed before both checks. Example: "
		// status  " is measured as 6 characters.
		line = (line ?? "").Trim();
		// A disabled drone accepts only commands that IsDisabledReadOnlyCommand or IsAnswer allow.
		// Rejected lines are logged only on this client and never reach the server.
		if (IsDisabled && !IsDisabledReadOnlyCommand(line) && !IsAnswer(line))
		{
			DroneLog.AddLocal(DroneLogKind.Error, $"Drone {DroneId} is disabled.");
			audio?.PlayTerminalError();
		}
		else if (line.Length > MaxCommandLength)
		{
			DroneLog.AddLocal(DroneLogKind.Error, $"Command too long (max {MaxCommandLength} characters).");
			audio?.PlayTerminalError();
		}
		else
        {
			SubmitCommandServerRpc(line, fromCommandStation);
		}
	}

	public void RequestSelect()
	{
		RequestSelect(focusShipMonitor: true);
	}

	/// <summary>
	/// The public overload always asks to focus the ship monitor.
	/// </summary>
	internal void RequestSelect(bool focusShipMonitor)
	{
		if (IsSpawned)
        {
			SelectServerRpc(focusShipMonitor);
		}
	}

	public void RequestRelease()
	{
		if (IsSpawned)
        {
			ReleaseServerRpc();
		}
	}

	public void RequestResetOnLocalClient()
	{
		// Only sent while the drone is disabled and spawned.
		if (IsSpawned && IsDisabled)
        {
			RequestResetServerRpc();
		}
	}

	/// <summary>
	/// Returns false on clients or for a drone that isn't spawned. The steps run in this order:
	/// stop the core, drop cargo while still spawned (DropCargo returns early otherwise), leave the
	/// tow, remove the drone from the save, then despawn.
	/// </summary>
	internal bool DespawnFromServer()
	{
		if (!IsServer || !IsSpawned)
		{
			return false;
		}
		core?.Stop(CancelReason.DroneUnavailable);
		DropCargo("Despawning");
		LeaveTowFromServer("it went away");
		DroneFleetSave.RemoveOwned(this);
		NetworkObject.Despawn();
		return true;
	}

	/// <summary>
	/// Same order as DespawnFromServer, but the core reports the loss and the save marks the drone
	/// as lost instead of removing it.
	/// </summary>
	internal bool DespawnLostFromServer(string reason)
	{
		if (!IsServer || !IsSpawned)
		{
			return false;
		}
		core?.Stop(CancelReason.DroneUnavailable);
		DropCargo("The drone was lost");
		LeaveTowFromServer("it was lost");
		core?.ReportLost(reason);
		Plugin.Logger.LogWarning($"[Drone {DroneId}] {reason}");
		DroneFleetSave.MarkLost(this);
		NetworkObject.Despawn();
		return true;
	}

	internal void DropCargo(string why)
	{
		// Does nothing on clients, after despawn, or before cargo exists. A failing DropAll is
		// logged instead of thrown.
		if (!IsServer || !IsSpawned || cargo == null)
		{
			return;
		}
		try
		{
			cargo.DropAll(why);
		}
		catch (Exception error)
		{
			Plugin.Logger.LogError($"[Drone {DroneId}] Dropping the cargo failed: {error}");
		}
	}

	bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
	{
		// A zero or negative force, or a disabled drone, is ignored and returns false.
		if (!IsSpawned || IsDisabled || force <= 0)
		{
			return false;
		}
		// A hit with no player uses client id 0.
		ulong senderId = playerWhoHit != null ? playerWhoHit.actualClientId : 0;
		if (IsServer)
		{
			// The server applies a fixed 2 damage, whatever the force, but only for an attacker
			// within 4 units who passes the melee rate check. Example: force 1 and force 5 both
			// deal 2.
			if (IsValidNearbyAttacker(senderId, 4f) && CheckMeleeRate(senderId))
			{
				ApplyDamageFromServer(DroneDamage.Melee, "melee");
			}
		}
		else
        {
			DamageFromMeleeServerRpc(force);
		}
		// Returns true for any accepted hit, even when the server check then applies no damage.
		return true;
	}

	internal void ReportMouthDogCollision(MouthDogAI dog)
	{
		// Only the peer that owns the dog reports, and only while the dog is alive, in behaviour
		// state index 3, and dog attacks are switched on.
		if (!IsSpawned || IsDisabled || !mouthDogAttacksDrone.Value || dog == null || !dog.IsOwner || dog.isEnemyDead || dog.currentBehaviourStateIndex != 3)
		{
			return;
		}
		if (IsServer)
        {
            ApplyMouthDogCollisionFromServer(dog, 0uL);
		}
        else
        {
			MouthDogCollisionServerRpc(dog.NetworkObjectId);
        }
    }

	internal void ReportSnareFleaCollision(CentipedeAI flea)
	{
		// Only the flea's owner reports, and only while the drone is inside, off the ship, and the
		// flea is alive, in behaviour state index 2 and clinging to the ceiling.
		if (IsSpawned && !IsDisabled && isInside.Value && !onShip.Value && snareFleaAttacksDrone.Value && flea != null && flea.IsOwner && !flea.isEnemyDead && flea.currentBehaviourStateIndex == 2 && flea.clingingToCeiling)
        {
			if (IsServer)
			{
				ApplySnareFleaCollisionFromServer(flea, 0uL);
                return;
			}
			SnareFleaCollisionServerRpc(flea.NetworkObjectId);
		}
	}
}
