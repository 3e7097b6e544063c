using UnityEngine;
using DunGen;
using TMPro;
using System;
using LCDrone.Core;

namespace LCDrone.Drone
{
    public partial class DroneController : Unity.Netcode.NetworkBehaviour, IHittable
    {
        /// <summary>
        /// Raised on clients whenever the synced drone state changes.
        /// </summary>
        public static event System.Action<DroneController> StateChanged;

        /// <summary>
        /// The longest command line the terminal will accept, in characters. Longer lines are rejected at submission.
        /// </summary>
        public const int MaxCommandLength = 128;

        private const float ResyncInterval = 1f;

        private const int HistoryBatchCharacters = 1500;

        private const float CommandInterval = 0.2f;
        private const float CommandCueMergeWindow = 0.15f;
        /// <summary>
        /// Sentinel for "nobody holds the lock". Zero can't serve, because it is a real client id:
        /// the server's own.
        /// </summary>
        private const ulong NoLockHolder = ulong.MaxValue;

        private static UnityEngine.Mesh sharedMapMarkerMesh;

        [UnityEngine.Header("Audio")]
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip commandConfirmSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip commandCancelSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip commandErrorSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip healthLossSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip destroyedSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip hoverSound;
        [UnityEngine.SerializeField]
        private UnityEngine.AudioClip hitSound;
        [UnityEngine.SerializeField]
        private InteractTrigger resetTrigger;
        [UnityEngine.SerializeField]
        private UnityEngine.Transform[] moduleSlots;
        [UnityEngine.SerializeField]
        private DroneModuleVisualEntry[] moduleVisuals;
        [UnityEngine.SerializeField]
        private UnityEngine.Material sonarMaterial;
        [UnityEngine.SerializeField]
        private UnityEngine.Material sonarHighlightMaterial;
        [UnityEngine.SerializeField]
        private UnityEngine.Material towCableMaterial;

        private const float ResetDistance = 4f;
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
        private static (ulong, ulong) lastInteriorCheck;
        private static (ulong, ulong) lastOutsideCheck;
        private LCDrone.Core.DroneCore core;
        private LCDrone.Core.Hull.DroneHull hull;
        private DroneModuleVisuals moduleVisualsShown;
        private DroneLamp lamp;
        private DroneTurret turret;
        private const float ShipDropDelay = 0.5f;
        private DroneAudio audio;
        private DroneTeleportEffect teleportEffect;
        private UnityEngine.Animator modelAnimator;
        private int playersIgnoringCollision;
        private LCDrone.Navigation.DroneNavigator navigator;
        private LCDrone.Navigation.ElevatorClientClamp clientElevatorClamp;
        private LCDrone.Cargo.DroneCargo cargo;
        private LCDrone.Cargo.CargoAnchors cargoAnchors;
        private DroneTowCable towCable;
        private Unity.Netcode.Components.NetworkTransform networkTransform;
        private UnityEngine.MaterialPropertyBlock mapMarkerPropertyBlock;
        private Unity.Netcode.NetworkManager disconnectSource;
        private int registeredId;
        private bool isOwned;
        private int? restoredHealth;
        private bool restoredDisabled;
        private System.Collections.Generic.List<LCDrone.Core.Save.UpgradeLevelRecord> restoredUpgrades;
        private System.Collections.Generic.List<LCDrone.Core.Save.InstalledModuleRecord> restoredModules;
        private int restoredTurretAmmo;
        private bool onRadar;
        private bool stateChanged;
        private bool localPlayerHadLock;
        private static Terminal shipTerminal;
        private const float RestoreDockWait = 20f;

        public int DroneId => droneId.Value;

        internal string PersistentId => persistentId;
        internal bool IsOwned => isOwned;

        /// <summary>
        /// Must run before the drone spawns, because OnNetworkSpawn reads these values on the
        /// server. The charge count and disabled flag only take effect when a health value is also
        /// given. Without one, a fresh hull is created instead.
        /// </summary>
        internal void ConfigurePersistentIdentity(string id, int? healthToRestore, int chargesToRestore = 3, bool disabledToRestore = false, System.Collections.Generic.List<LCDrone.Core.Save.UpgradeLevelRecord> upgradesToRestore = null, System.Collections.Generic.List<LCDrone.Core.Save.InstalledModuleRecord> modulesToRestore = null, int turretAmmoToRestore = 0)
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

        public string ActiveBehaviorName => activeBehaviorName.Value.ToString();
        public bool IsIdle => activeBehaviorName.Value.IsEmpty;

        public bool OnShip => onShip.Value;

        public bool IsParentedToShip => parentedToShip.Value;

        public bool IsInside => isInside.Value;

        public bool IsDisabled => disabled.Value;

        /// <summary>
        /// The drone pulling this one, or 0 when it is not being towed.
        /// </summary>
        public int TowedByDroneId => towedBy.Value;

        public bool IsTowed => towedBy.Value != 0;

        public int Health => health.Value;
        public int MaxHealth => maxHealth.Value;

        public int ResetCharges => resetCharges.Value;
        /// <summary>
        /// Derived from the synced upgrade levels rather than the hull, so it also works on
        /// clients, where there is no core or hull.
        /// </summary>
        public int MaxResetCharges => LCDrone.Core.Upgrades.DroneStats.MaxResetChargesAt(LCDrone.Core.Upgrades.DroneUpgrades.UnpackLevel(upgradeLevels.Value, LCDrone.Core.Upgrades.UpgradeCatalog.Reset));
        public int ResetHealthBonus => LCDrone.Core.Upgrades.DroneStats.ResetHealthBonusAt(LCDrone.Core.Upgrades.DroneUpgrades.UnpackLevel(upgradeLevels.Value, LCDrone.Core.Upgrades.UpgradeCatalog.Reset));
        internal LCDrone.Core.Upgrades.DroneUpgrades Upgrades => upgrades;
        internal LCDrone.Core.Modules.DroneModuleLayout ModuleLayout => moduleLayout;

        /// <summary>
        /// Whether anything is worth spending scrap on: repairs or charges.
        /// </summary>
        internal bool NeedsRepair => IsDisabled || Health < MaxHealth || ResetCharges < MaxResetCharges;

        internal bool IsResetTrigger(InteractTrigger trigger)
            => resetTrigger != null && trigger == resetTrigger;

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

        /// <summary>
        /// True while somebody has the drone selected.
        /// </summary>
        public bool IsLocked => lockHolder.Value != NoLockHolder;

        /// <summary>
        /// The network id of the client with the drone selected, or null when it is free.
        /// </summary>
        public ulong? LockHolderId => IsLocked ? lockHolder.Value : (ulong?)null;

        /// <summary>
        /// The name of the client with the drone selected, or an empty string when it is free.
        /// </summary>
        public string LockHolderName => IsLocked ? lockHolderName.Value.ToString() : "";

        /// <summary>
        /// True when the local player has the drone selected.
        /// </summary>
        public bool IsLockedByLocalPlayer => IsLocked && NetworkManager != null && lockHolder.Value == NetworkManager.LocalClientId;

        /// <summary>
        /// The server's brain. Null on clients.
        /// </summary>
        public LCDrone.Core.DroneCore Core => core;

        internal ulong HostInteriorFingerprint => hostInteriorFingerprint.Value;
        internal ulong HostOutsideFingerprint => hostOutsideFingerprint.Value;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            networkTransform = GetComponent<Unity.Netcode.Components.NetworkTransform>();
            if (networkTransform == null)
            {
                Plugin.Logger.LogError("The drone prefab has no NetworkTransform, its position won't be synced.");
            }
            else if (networkTransform is not DroneNetworkTransform)
            {
                Plugin.Logger.LogWarning("The drone prefab has a plain NetworkTransform instead of a DroneNetworkTransform; clients won't see the drone enter or leave the ship correctly.");
            }

            // Disabled on every peer. The server hands the agent to its navigator later in this
            // method.
            var navmeshAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (navmeshAgent != null)
            {
                navmeshAgent.enabled = false;
            }

            if (IsServer)
            {
                // A drone spawned without a restored identity gets a fresh id: 32 hex digits with
                // no hyphens.
                if (persistentId.Length == 0)
                {
                    persistentId = System.Guid.NewGuid().ToString("N");
                }

                // Upgrades and modules are restored before the stats are computed. The hull is
                // then built from those stats, so a restored drone gets its upgraded maximum
                // health and charges.
                droneId.Value = DroneRegistry.NextFreeId();
                upgrades = LCDrone.Core.Upgrades.DroneUpgrades.FromRecords(restoredUpgrades);
                var displaced = new System.Collections.Generic.List<LCDrone.Core.Modules.ModuleDefinition>();
                moduleLayout = LCDrone.Core.Modules.DroneModuleLayout.FromRecords(restoredModules, displaced);
                // Modules that no longer fit the restored layout are handed back rather than lost.
                ReturnDisplacedModules(displaced);
                turretAmmo.Value = LCDrone.Core.Turret.TurretAmmo.ClampLoaded(restoredTurretAmmo);
                var stats = ComputeStats();
                hull = restoredHealth.HasValue
                    ? new LCDrone.Core.Hull.DroneHull(stats.MaxHealth, restoredHealth.Value, restoredCharges, restoredDisabled, stats.MaxResetCharges, stats.ResetHealthBonus)
                    : LCDrone.Core.Hull.DroneHull.CreateNew(stats.MaxHealth, stats.MaxResetCharges, stats.ResetHealthBonus);
                upgradeLevels.Value = EffectiveUpgrades().Pack();
                SyncHull();
                ApplyHostConfig();
                SubscribeToHostConfig();
            }

            UpdateRegistration();

            // These handlers are added only after the server has written its initial values, so
            // those first writes don't invoke them.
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
            turret = new DroneTurret(this);
            ShowLamp();
            UpdateResetTrigger();
            modelAnimator = GetComponentInChildren<UnityEngine.Animator>();
            UpdateModelAnimation();

            IgnorePlayerCollisions();
            audio = new DroneAudio(transform, commandConfirmSound, commandCancelSound, commandErrorSound, healthLossSound, destroyedSound, hoverSound, hitSound);
            // A drone that spawns disabled stays silent.
            audio.SetHover(!IsDisabled);

            activeBehaviorName.OnValueChanged += OnSyncedNameChanged;
            lockHolder.OnValueChanged += OnLockHolderChanged;
            lockHolderName.OnValueChanged += OnSyncedNameChanged;

            ApplyMapMarkerAppearance();
            AddToRadar();
            // Needs the module visuals created above, because it takes slot 5's transform from
            // them.
            cargoAnchors = new LCDrone.Cargo.CargoAnchors(transform, droneId.Value, moduleVisualsShown.SlotTransform(5));
            towCable = new DroneTowCable(towCableMaterial);

            if (IsServer)
            {
                core = new LCDrone.Core.DroneCore(
                    droneId.Value,
                    message => { },
                    message => { Plugin.Logger.LogError(message); });
                core.LineLogged += SendLogLine;
                core.Lock.Changed += SyncLock;
                core.Players = DronePlayers.Instance;
                core.SecureDoors = new LCDrone.Doors.SecureDoorController();
                core.Lamp = new DroneLamp.Control(this);
                core.Turret = new DroneTurret.Control(this);
                core.Dock = new DockControl(this);
                CreateNavigator(navmeshAgent);
                // A drone restored as disabled must not move, so its new navigator is shut down at
                // once.
                if (IsDisabled) navigator?.DisableForDamage();
                // The navigator is read through a lambda, so cargo always sees the current
                // navigator, or null once it is gone.
                cargo = new LCDrone.Cargo.DroneCargo(this, () => navigator);
                core.Cargo = cargo;
                core.Upgrades = new DroneUpgradeShop(this);
                ApplyUpgradeStats(false);
                core.ModuleBay = new DroneModuleBay(this);
                core.ShipTerminalInUse = IsShipTerminalInUse;
                core.Scans = DroneScans.Shared;
                core.BonusScrap = new BonusScrapSpawner(this);
                core.ScanPulse = SendScanPulse;
                SyncModulesFromServer();

                // Kept so the disconnect callback can be removed from the same manager it was
                // added to.
                disconnectSource = NetworkManager;
                disconnectSource.OnClientDisconnectCallback += OnClientDisconnected;
            }

            hostInteriorFingerprint.OnValueChanged += OnHostFingerprintChanged;
            hostOutsideFingerprint.OnValueChanged += OnHostFingerprintChanged;

            LCDrone.Mapping.MapService.MapBuilt += OnLocalMapChanged;
            LCDrone.Mapping.MapService.OutsideTargetsBuilt += OnLocalMapChanged;
            LCDrone.Mapping.MapService.MapCleared += OnLocalMapChanged;

            ApplyInitialShipParenting();
            moduleVisualsShown.Apply(installedModules.Value);
            SubscribeToDock();

            if (!IsServer && networkTransform != null)
            {
                RequestTransformResyncServerRpc();
            }

            if (!IsServer)
            {
                // A client joining mid-session asks for the log history and bonus scrap it missed.
                RequestLogHistoryServerRpc();
                RequestBonusScrapServerRpc();
            }

            // Runs once by hand so that a map built before these subscriptions is still picked up.
            OnLocalMapChanged();
        }

        /// <summary>
        /// Mirrors OnDestroy. Each disposed field is set to null, so whichever of the two runs
        /// second skips it.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            audio?.Dispose();
            audio = null;
            teleportEffect?.Dispose();
            teleportEffect = null;
            towCable?.Dispose();
            towCable = null;
            moduleVisualsShown?.Dispose();
            moduleVisualsShown = null;
            turret?.Dispose();
            turret = null;
            ClearHygrodereSlowSources();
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
            teleportEffect?.Dispose();
            teleportEffect = null;
            towCable?.Dispose();
            towCable = null;
            moduleVisualsShown?.Dispose();
            moduleVisualsShown = null;
            turret?.Dispose();
            turret = null;
            ClearHygrodereSlowSources();
            Unsubscribe();
            ShutdownCore();
            DisposeNavigator();
            ReleaseCargo();
            RemoveFromRadar();
            Unregister();
            base.OnDestroy();
        }

        /// <summary>
        /// The StateChanged event is raised at most once per frame here, however many synced values
        /// changed in that frame.
        /// </summary>
        private void Update()
        {
            IgnorePlayerCollisions();

            if (stateChanged)
            {
                stateChanged = false;
                RaiseStateChanged();
            }

            UpdateTurretAim();

            // Everything below this point runs only on the server, which alone has a core.
            if (core == null || !IsServer)
            {
                return;
            }

            PruneMouthDogLungeHits();
            PruneSnareFleaDropHits();
            // Each server step is caught on its own, so one failing subsystem doesn't stop the
            // rest of the frame or core.Tick.
            if (navigator != null)
            {
                try
                {
                    navigator.ServerUpdate();
                }
                catch (Exception e)
                {
                    LogNavigatorError(e);
                }
            }

            if (!IsSpawned || core == null)
            {
                //the step above can destroy the drone mid-frame
                return;
            }

            CheckDockWait();

            try
            {
                CheckTowLink();
            }
            catch (Exception e)
            {
                LogServerError("Tow", e);
            }

            try
            {
                UpdateTeleport();
                UpdateShipDrop();
            }
            catch (Exception e)
            {
                LogServerError("Teleport", e);
            }

            try
            {
                UpdateRepair();
            }
            catch (Exception e)
            {
                LogServerError("Repair", e);
            }

            UpdateHoverNoise();
            FlushPendingCommandCue();
            if (cargo != null)
            {
                try
                {
                    cargo.ServerUpdate();
                }
                catch (Exception e)
                {
                    LogServerError("Cargo", e);
                }
            }
            try
            {
                UpdateTurret();
            }
            catch (Exception e)
            {
                LogServerError("Turret", e);
            }

            CheckLockHolder();

            // Ticks after the subsystems have run, and the behavior name is synced after the tick,
            // so clients see the behavior chosen this frame.
            core.Tick(UnityEngine.Time.deltaTime);
            SyncActiveBehaviorName();
        }

        private void LateUpdate()
        {
            if (!IsServer)
            {
                if (IsSpawned)
                {
                    // Created lazily because it needs the synced drone id, which is valid only
                    // once the drone has spawned.
                    if (clientElevatorClamp == null)
                    {
                        clientElevatorClamp = new LCDrone.Navigation.ElevatorClientClamp(DroneId);
                    }
                    clientElevatorClamp.Apply(transform);
                }
                UpdateTowLooks();
                return;
            }

            try
            {
                ServerLateUpdate();
            }
            finally
            {
                UpdateTowLooks();
            }
        }

        private void UpdateTowLooks()
        {
            if (cargoAnchors == null)
            {
                return;
            }

            var towed = FindTowedDrone();
            cargoAnchors.TowedDrone = towed != null ? towed.transform : null;
            // On the server with a drone in tow, UpdateTow runs here before the towed drone is
            // placed. The block below skips it in that case, so UpdateTow runs exactly once per
            // frame.
            if (IsServer && towed != null)
            {
                try
                {
                    cargoAnchors.UpdateTow(UnityEngine.Time.deltaTime);
                    towed.PlaceOnTowFromServer(this, cargoAnchors.TowSlotPosition, cargoAnchors.TowOriginPosition);
                }
                catch (Exception e)
                {
                    LogServerError("Tow", e);
                    // A failed tow placement lets the towed drone go instead of retrying every
                    // frame.
                    DropTowedDroneFromServer("Tow failed");
                }
            }

            try
            {
                if (!IsServer || towed == null)
                {
                    cargoAnchors.UpdateTow(UnityEngine.Time.deltaTime);
                }
                towCable?.Update(
                    moduleVisualsShown?.ShownFor(LCDrone.Core.Modules.ModuleCatalog.Tow),
                    cargoAnchors,
                    towed != null && towed.IsTowed ? towed.TowHookPoint : null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Drone {DroneId}] Tow cable update failed: {e}");
                // A cable that throws is thrown away, so it doesn't log an error every frame.
                towCable?.Dispose();
                towCable = null;
            }
        }

        private void ServerLateUpdate()
        {
            if (navigator == null)
            {
                return;
            }

            try
            {
                navigator.ServerLateUpdate();
            }
            catch (Exception e)
            {
                LogNavigatorError(e);
            }

            UpdateFall();
        }

        /// <summary>
        /// Sends a terminal command line to the server.
        /// </summary>
        public void SubmitCommand(string line) => SubmitCommand(line, false);

        internal void SubmitCommand(string line, bool fromCommandStation)
        {
            if (!IsSpawned)
            {
                Plugin.Logger.LogWarning("Tried to send a drone command to a drone that is not spawned.");
                return;
            }

            // A null line becomes empty. The length limit applies to the trimmed text.
            line = (line ?? "").Trim();

            //while disabled only read-only commands and answers are sent; every other command is dropped with a local error
            if (IsDisabled && !IsDisabledReadOnlyCommand(line) && !IsAnswer(line))
            {
                DroneLog.AddLocal(DroneLogKind.Error, $"Drone {DroneId} is disabled.");
                audio?.PlayTerminalError();
                return;
            }

            if (line.Length > MaxCommandLength)
            {
                DroneLog.AddLocal(DroneLogKind.Error, $"Command too long (max {MaxCommandLength} characters).");
                audio?.PlayTerminalError();
                return;
            }

            SubmitCommandServerRpc(line, fromCommandStation);
        }

        /// <summary>
        /// Asks the server to give this drone's command lock to the sending client.
        /// </summary>
        public void RequestSelect() => RequestSelect(true);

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

        /// <summary>
        /// The request is sent only when this client already sees the drone as disabled.
        /// </summary>
        public void RequestResetOnLocalClient()
        {
            if (IsSpawned && IsDisabled)
            {
                RequestResetServerRpc();
            }
        }

        /// <summary>
        /// Stops whatever the drone is doing, spills its cargo where it stands and despawns it. Server only.
        /// </summary>
        internal bool DespawnFromServer()
        {
            if (!IsServer || !IsSpawned)
            {
                return false;
            }

            core?.Stop(LCDrone.Core.Behaviors.CancelReason.DroneUnavailable);
            DropCargo("Despawning");
            LeaveTowFromServer("it went away");
            DroneFleetSave.RemoveOwned(this);
            NetworkObject.Despawn();
            return true;
        }

        /// <summary>
        /// Takes the drone out of play as lost and reports it through <see cref="LCDrone.Core.DroneCore.ReportLost"/>. Server only.
        /// </summary>
        internal bool DespawnLostFromServer(string reason)
        {
            if (!IsServer || !IsSpawned)
            {
                return false;
            }

            core?.Stop(LCDrone.Core.Behaviors.CancelReason.DroneUnavailable);
            DropCargo("The drone was lost");
            LeaveTowFromServer("it was lost");
            core?.ReportLost(reason);
            Plugin.Logger.LogWarning($"[Drone {DroneId}] {reason}");
            DroneFleetSave.MarkLost(this);
            NetworkObject.Despawn();
            return true;
        }

        /// <summary>
        /// Spills the cargo where the drone stands and says why. Server only.
        /// </summary>
        internal void DropCargo(string why)
        {
            if (!IsServer || !IsSpawned || cargo == null)
            {
                return;
            }

            // Errors are only logged, so the despawn paths that call this still finish.
            try
            {
                cargo.DropAll(why);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Drone {DroneId}] Dropping the cargo failed: {e}");
            }
        }

        /// <summary>
        /// Called when a player's item is swung at the drone. Applies the damage on the server or asks the server to.
        /// </summary>
        bool IHittable.Hit(int force, UnityEngine.Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (!IsSpawned || IsDisabled || force <= 0)
            {
                return false;
            }

            // 0 is used when no player is given.
            var attackerId = playerWhoHit != null ? playerWhoHit.actualClientId : 0UL;

            if (IsServer)
            {
                if (IsValidNearbyAttacker(attackerId, 4f) && CheckMeleeRate(attackerId))
                {
                    ApplyDamageFromServer(2, "melee");
                }
            }
            else
            {
                DamageFromMeleeServerRpc(force);
            }

            return true;
        }

        internal void ReportMouthDogCollision(MouthDogAI dog)
        {
            // Only the peer that owns the dog reports, so a collision isn't counted once per
            // client.
            if (!IsSpawned || IsDisabled || !mouthDogAttacksDrone.Value || dog == null || !dog.IsOwner || dog.isEnemyDead || dog.currentBehaviourStateIndex != 3)
            {
                return;
            }

            if (IsServer)
            {
                // The server passes 0, the server's own client id, as the sender.
                ApplyMouthDogCollisionFromServer(dog, 0UL);
            }
            else
            {
                MouthDogCollisionServerRpc(dog.NetworkObjectId);
            }
        }

        internal void ReportSnareFleaCollision(CentipedeAI flea)
        {
            // The same conditions are checked again on the server. Snare fleas only matter inside,
            // and never while the drone is on the ship.
            if (!IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !snareFleaAttacksDrone.Value || flea == null || !flea.IsOwner || flea.isEnemyDead || flea.currentBehaviourStateIndex != 2 || !fleaClingingToCeilingRef(flea))
            {
                return;
            }

            if (IsServer)
            {
                ApplySnareFleaCollisionFromServer(flea, 0UL);
            }
            else
            {
                SnareFleaCollisionServerRpc(flea.NetworkObjectId);
            }
        }

        /// <summary>
        /// Any client may call this. The sender id comes from the RPC parameters and must match the
        /// flea's owner, and unknown object ids are ignored.
        /// </summary>
        [Unity.Netcode.ServerRpc(RequireOwnership = false)]
        private void SnareFleaCollisionServerRpc(ulong fleaNetworkObjectId, Unity.Netcode.ServerRpcParams rpcParams = default)
        {
            var manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(fleaNetworkObjectId, out var flea))
            {
                return;
            }

            var centipede = flea.GetComponent<CentipedeAI>();
            if (centipede != null)
            {
                ApplySnareFleaCollisionFromServer(centipede, rpcParams.Receive.SenderClientId);
            }
        }

        private void ApplySnareFleaCollisionFromServer(CentipedeAI flea, ulong senderId)
        {
            // Compared squared: 2.15 × 2.15 = 4.6225.
            const float hitDistance = 2.15f;

            if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !snareFleaAttacksDrone.Value ||
                flea == null || !flea.IsSpawned || flea.OwnerClientId != senderId || flea.isEnemyDead ||
                flea.currentBehaviourStateIndex != 2 || !fleaClingingToCeilingRef(flea) ||
                (flea.transform.position - transform.position).sqrMagnitude > hitDistance * hitDistance ||
                !snareFleasHitDuringDrop.Add(flea.NetworkObjectId))
            {
                return;
            }

            ApplyDamageFromServer(1, "Snare Flea");
        }

        /// <summary>
        /// A flea stays recorded while it is alive, spawned, in the same state and still clinging.
        /// Once any of those ends it is removed, so its next drop can hit again.
        /// </summary>
        private void PruneSnareFleaDropHits()
        {
            if (snareFleasHitDuringDrop.Count == 0 || NetworkManager == null)
            {
                return;
            }

            // Removals are gathered first because the set can't be changed while it is being
            // enumerated.
            completedSnareFleaDrops.Clear();
            foreach (var networkObjectId in snareFleasHitDuringDrop)
            {
                if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var flea))
                {
                    var centipede = flea.GetComponent<CentipedeAI>();
                    if (centipede != null && !centipede.isEnemyDead && centipede.currentBehaviourStateIndex == 2 && fleaClingingToCeilingRef(centipede))
                    {
                        continue;
                    }
                }
                completedSnareFleaDrops.Add(networkObjectId);
            }

            foreach (var networkObjectId in completedSnareFleaDrops)
            {
                snareFleasHitDuringDrop.Remove(networkObjectId);
            }
        }
    }
}
