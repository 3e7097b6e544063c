/*
 * Part of the drone's network behaviour: it reacts to replicated values changing, pushes host
 * settings and turret, lamp and dock state out from the server, and keeps local visuals, the ship
 * monitor and the drone registry in step. Server-only methods guard with IsServer and write
 * NetworkVariables. Every peer then runs the matching OnXChanged callback. Most of those callbacks
 * funnel into OnHullChanged or ApplyDockedVisibility, which recompute hover audio, lamp, reset
 * trigger and animation from the current flags and set stateChanged. Docking has a timed pending
 * state (dockPendingUntil) so a drone restored from a save can still be stowed once the dock
 * exists.
 */
using GameNetcodeStuff;
using LCDrone.Configuration;
using LCDrone.Cover;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.Gameplay;
using LCDrone.Core.Hull;
using LCDrone.Core.Modules;
using LCDrone.Core.Survival;
using LCDrone.Core.TerminalScreen;
using LCDrone.Core.Turret;
using LCDrone.Drone.Survival;
using LCDrone.Inventory;
using LCDrone.Navigation;
using LCDrone.Network;
using LCDrone.Owner;
using LCDrone.SteamSetup;
using LCDrone.Utilities;
using LCDrone.World;
using LCDrone.World.DroneData;
using LCDrone.World.Performance;
using LCDrone.World.Presence;
using LCDrone.World.Sky;
using LCDrone.World.Track;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Netcode = Unity.Netcode;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable {
    internal bool TurretArmed => turretArmed.Value;
    internal int TurretAmmo => turretAmmo.Value;
    /// <summary>
    /// Null when no module visuals are attached, or when nothing is shown for the turret module.
    /// </summary>
    internal GameObject TurretLook => moduleVisualsShown?.ShownFor(ModuleCatalog.Turret);
    internal bool LampOn => lampOn.Value;

    /// <summary>
    /// Must list the same settings as UnsubscribeFromHostConfig, so that every handler added here
    /// is removed again when the drone goes away.
    /// </summary>
    void SubscribeToHostConfig() {
        PluginConfig config = Plugin.BoundConfig;
        config.MaxHealth.SettingChanged += OnHostConfigSettingChanged;
        config.UpgradesEnabled.SettingChanged += OnHostConfigSettingChanged;
        config.ModulesEnabled.SettingChanged += OnHostConfigSettingChanged;
        config.ForestGiantInvestigatesDrone.SettingChanged += OnHostConfigSettingChanged;
        config.MouthDogAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.ThumperAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.CoilHeadStopsForDroneVision.SettingChanged += OnHostConfigSettingChanged;
        config.BrackenEvadesFromDroneVision.SettingChanged += OnHostConfigSettingChanged;
        config.SporeLizardDefendsFromDrone.SettingChanged += OnHostConfigSettingChanged;
        config.HygrodereFollowsDrone.SettingChanged += OnHostConfigSettingChanged;
        config.SnareFleaAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.BarberAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.NutcrackerAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.ManticoilEvadesFromDrone.SettingChanged += OnHostConfigSettingChanged;
        config.RoamingLocustsFleeFromDrone.SettingChanged += OnHostConfigSettingChanged;
        config.CircuitBeesAttackDrone.SettingChanged += OnHostConfigSettingChanged;
        config.FeioparReactsToDroneVision.SettingChanged += OnHostConfigSettingChanged;
        config.KidnapperFoxReactsToDroneVision.SettingChanged += OnHostConfigSettingChanged;
    }

    void UnsubscribeFromHostConfig() {
        PluginConfig config = Plugin.BoundConfig;
        config.MaxHealth.SettingChanged -= OnHostConfigSettingChanged;
        config.UpgradesEnabled.SettingChanged -= OnHostConfigSettingChanged;
        config.ModulesEnabled.SettingChanged -= OnHostConfigSettingChanged;
        config.ForestGiantInvestigatesDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.MouthDogAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.ThumperAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.CoilHeadStopsForDroneVision.SettingChanged -= OnHostConfigSettingChanged;
        config.BrackenEvadesFromDroneVision.SettingChanged -= OnHostConfigSettingChanged;
        config.SporeLizardDefendsFromDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.HygrodereFollowsDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.SnareFleaAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.BarberAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.NutcrackerAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.ManticoilEvadesFromDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.RoamingLocustsFleeFromDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.CircuitBeesAttackDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.FeioparReactsToDroneVision.SettingChanged -= OnHostConfigSettingChanged;
        config.KidnapperFoxReactsToDroneVision.SettingChanged -= OnHostConfigSettingChanged;
    }

    /// <summary>
    /// Only the spawned server acts on a changed setting. Clients pick up the result through the
    /// replicated values that ApplyHostConfig writes.
    /// </summary>
    void OnHostConfigSettingChanged(object sender, System.EventArgs e) {
        if (!IsServer || !IsSpawned) {
            return;
        }
        ApplyHostConfig();
    }

    /// <summary>
    /// Health, upgrade and module settings go through ApplyUpgradeStats and SyncModulesFromServer.
    /// Each enemy-behaviour setting is copied into its own NetworkVariable, so it reaches clients
    /// by replication.
    /// </summary>
    void ApplyHostConfig() {
        PluginConfig config = Plugin.BoundConfig;
        ApplyUpgradeStats(rescueRestAtNewFloor: false);
        SyncModulesFromServer();
        forestGiantInvestigatesDrone.Value = config.ForestGiantInvestigatesDrone.Value;
        mouthDogAttacksDrone.Value = config.MouthDogAttacksDrone.Value;
        thumperAttacksDrone.Value = config.ThumperAttacksDrone.Value;
        coilHeadStopsForDroneVision.Value = config.CoilHeadStopsForDroneVision.Value;
        brackenEvadesFromDroneVision.Value = config.BrackenEvadesFromDroneVision.Value;
        sporeLizardDefendsFromDrone.Value = config.SporeLizardDefendsFromDrone.Value;
        hygrodereFollowsDrone.Value = config.HygrodereFollowsDrone.Value;
        snareFleaAttacksDrone.Value = config.SnareFleaAttacksDrone.Value;
        barberAttacksDrone.Value = config.BarberAttacksDrone.Value;
        nutcrackerAttacksDrone.Value = config.NutcrackerAttacksDrone.Value;
        manticoilEvadesFromDrone.Value = config.ManticoilEvadesFromDrone.Value;
        roamingLocustsFleeFromDrone.Value = config.RoamingLocustsFleeFromDrone.Value;
        circuitBeesAttackDrone.Value = config.CircuitBeesAttackDrone.Value;
        feioparReactsToDroneVision.Value = config.FeioparReactsToDroneVision.Value;
        kidnapperFoxReactsToDroneVision.Value = config.KidnapperFoxReactsToDroneVision.Value;
    }

    /// <summary>
    /// Safe to call twice, because core is nulled at the end. The log handler is swapped before
    /// Shutdown, so lines logged during shutdown go to the local log instead of SendLogLine. The
    /// teleport timer is cancelled before the core stops.
    /// </summary>
    void ShutdownCore() {
        if (core == null) {
            return;
        }
        core.LineLogged -= SendLogLine;
        core.LineLogged += LogLineLocally;
        core.Lock.Changed -= SyncLock;
        teleportTimer.Cancel();
        core.Shutdown();
        core = null;
    }

    void OnDroneIdChanged(int previous, int current) {
        UpdateRegistration();
        ApplyMapMarkerAppearance();
        // Only a drone already added by AddToRadar has a monitor entry to rename.
        if (onRadar) {
            // Rename the monitor target so its label tracks the new id.
            StartOfRound ship = StartOfRound.Instance;
            if (ship != null && ship.mapScreen != null) {
                ship.mapScreen.ChangeNameOfTargetTransform(transform, RadarName);
            }
        }
    }

    /// <summary>
    /// The outline mesh is assigned even for ids of zero or below. A colour is only picked for
    /// positive ids, because a non-positive id would produce a negative array index.
    /// </summary>
    void ApplyMapMarkerAppearance() {
        Transform dot = transform.Find("MapDot");
        if (dot == null) {
            return;
        }

        var filter = dot.GetComponent<MeshFilter>();
        if (filter == null) {
            return;
        }

        filter.sharedMesh = GetOrCreateMapMarkerMesh();
        if (DroneId <= 0) {
            return;
        }

        var marker = dot.GetComponent<MeshRenderer>();
        if (marker == null || marker.sharedMaterial == null) {
            return;
        }

        // A property block overrides the colour for this renderer only, leaving the shared
        // material unchanged. Reading the current block first keeps any other values already set
        // on it.
        mapMarkerPropertyBlock ??= new MaterialPropertyBlock();
        marker.GetPropertyBlock(mapMarkerPropertyBlock);
        // Ids cycle through the palette starting at index 0. With four colours, id 1 gets index 0
        // and id 5 wraps back to index 0.
        Color color = mapMarkerColors[(DroneId - 1) % mapMarkerColors.Length];
        mapMarkerPropertyBlock.SetColor(unlitColorPropertyId, color);
        marker.SetPropertyBlock(mapMarkerPropertyBlock);
    }

    /// <summary>
    /// Built once and cached in a static, so every drone shares one mesh. The mesh is flagged
    /// hidden and not saved with the scene.
    /// </summary>
    static Mesh GetOrCreateMapMarkerMesh() {
        if (sharedMapMarkerMesh != null) {
            return sharedMapMarkerMesh;
        }

        // Sizes: 14 ring segments give 28 ring vertices plus 3 strokes times 4 = 40 vertices. The
        // index count is 14×6 = 84 plus 3×6 = 102. mapMarkerOutline needs at least 14 points.
        const int segments = 14;
        const int letterVertexStart = segments * 2;
        const int segmentIndexCount = segments * 6;
        const int letterLineCount = 3;
        const int letterIndexCount = segmentIndexCount + letterLineCount * 6;
        var vertices = new Vector3[letterVertexStart + letterLineCount * 4];
        var triangles = new int[letterIndexCount];
        // Each outline point becomes an outer vertex at even index i*2 and an inner vertex at
        // i*2+1, scaled to 76% toward the origin. This makes a band of constant relative thickness
        // in the XZ plane.
        for (var i = 0; i < segments; i++) {
            Vector2 point = mapMarkerOutline[i];
            vertices[i * 2] = new Vector3(point.x, 0f, point.y);
            vertices[i * 2 + 1] = new Vector3(point.x * 0.76f, 0f, point.y * 0.76f);
        }

        var triangleIndex = 0;
        // Two triangles per segment fill the band between point i and point i+1. The modulo makes
        // the last segment join back to point 0, closing the ring.
        for (var i = 0; i < segments; i++) {
            var next = (i + 1) % segments;
            var outer = i * 2;
            var inner = outer + 1;
            var nextOuter = next * 2;
            var nextInner = nextOuter + 1;
            triangles[triangleIndex++] = outer;
            triangles[triangleIndex++] = nextOuter;
            triangles[triangleIndex++] = nextInner;
            triangles[triangleIndex++] = outer;
            triangles[triangleIndex++] = nextInner;
            triangles[triangleIndex++] = inner;
        }

        // Three strokes drawn 0.055 wide and raised 0.004 above the ring plane: two meet at (0,
        // 0.31) and one runs along x = 0. Their vertices start after the 28 ring vertices.
        var letterVertexIndex = letterVertexStart;
        AddMapMarkerLine(vertices, triangles, ref letterVertexIndex, ref triangleIndex, new Vector2(-0.18f, 0.1f), new Vector2(0f, 0.31f), 0.055f, 0.004f);
        AddMapMarkerLine(vertices, triangles, ref letterVertexIndex, ref triangleIndex, new Vector2(0f, 0.31f), new Vector2(0.18f, 0.1f), 0.055f, 0.004f);
        AddMapMarkerLine(vertices, triangles, ref letterVertexIndex, ref triangleIndex, new Vector2(0f, -0.12f), new Vector2(0f, 0.23f), 0.055f, 0.004f);

        var m = new Mesh() {
            name = "LCDrone Map Marker Outline",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices,
            triangles = triangles
        };
        m.RecalculateNormals();
        m.RecalculateBounds();
        sharedMapMarkerMesh = m;
        return m;
    }

    /// <summary>
    /// Writes one flat quad (4 vertices, 2 triangles) at the caller's running indices and advances
    /// both. For start (0,-0.12) and end (0,0.23), direction is (0,0,1), and Cross(up, direction)
    /// gives (1,0,0) scaled to 0.0275. The corners therefore sit at x = ±0.0275. If start equals
    /// end, the direction is zero and the quad collapses.
    /// </summary>
    static void AddMapMarkerLine(Vector3[] vertices, int[] triangles, ref int vertexIndex, ref int triangleIndex, Vector2 start, Vector2 end, float width, float height) {
        Vector3 direction = new Vector3(end.x - start.x, 0f, end.y - start.y).normalized;
        Vector3 offset = Vector3.Cross(Vector3.up, direction) * (width * 0.5f);
        Vector3 vertexStart = new Vector3(start.x, height, start.y);
        Vector3 vertexEnd = new Vector3(end.x, height, end.y);

        var firstVertex = vertexIndex;
        vertices[vertexIndex++] = vertexStart + offset;
        vertices[vertexIndex++] = vertexStart - offset;
        vertices[vertexIndex++] = vertexEnd + offset;
        vertices[vertexIndex++] = vertexEnd - offset;
        triangles[triangleIndex++] = firstVertex;
        triangles[triangleIndex++] = firstVertex + 1;
        triangles[triangleIndex++] = firstVertex + 2;
        triangles[triangleIndex++] = firstVertex + 1;
        triangles[triangleIndex++] = firstVertex + 3;
        triangles[triangleIndex++] = firstVertex + 2;
    }

    void OnHealthChanged(int previous, int current) {
        OnHullChanged();
    }

    void OnMaxHealthChanged(int previous, int current) {
        OnHullChanged();
    }

    void OnResetChargesChanged(int previous, int current) {
        OnHullChanged();
    }

    void OnUpgradeLevelsChanged(uint previous, uint current) {
        OnHullChanged();
    }

    /// <summary>
    /// Module visuals may turn renderers on. While docked, docked visibility is re-run so those new
    /// parts are hidden too and recorded for restoring later.
    /// </summary>
    void OnInstalledModulesChanged(ulong previous, ulong current) {
        moduleVisualsShown?.Apply(current);
        if (IsDocked) {
            ApplyDockedVisibility();
        }
    }

    void OnDisabledChanged(bool previous, bool current) {
        OnHullChanged();
    }

    /// <summary>
    /// A disabled drone can never be armed. Disarming also resets the turret on the server.
    /// </summary>
    internal void SetTurretArmedFromServer(bool armed, ulong? operatorClientId) {
        if (!IsServer) {
            return;
        }
        turretArmed.Value = armed && !IsDisabled;
        if (turretArmed.Value) {
            turret?.SetOperator(operatorClientId);
        } else {
            // Step back to rest and forget any lock so it stands down fully once
            // its settle window elapses.
            turret?.ResetServer();
        }
    }

    /// <summary>
    /// The ammo count is clamped first and written only when it differs, to avoid needless
    /// replication. The fleet save is refreshed whenever the drone is spawned.
    /// </summary>
    internal void SetTurretAmmoFromServer(int bursts) {
        if (!IsServer) {
            return;
        }
        int loaded = global::LCDrone.Core.Turret.TurretAmmo.ClampLoaded(bursts);
        if (turretAmmo.Value != loaded) {
            turretAmmo.Value = loaded;
        }
        if (IsSpawned) {
            DroneFleetSave.UpdateOwned(this);
        }
    }

    /// <summary>
    /// Server-only entry point. The ClientRpc then runs on every client, including the host, to
    /// show the burst.
    /// </summary>
    internal void SendTurretBurst(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId, int enemyDamage, int attackerIndex) {
        if (!IsServer || !IsSpawned) {
            return;
        }
        TurretBurstClientRpc(origin, end, playerDamage, enemyId, enemyDamage, attackerIndex);
    }

    [Netcode.ClientRpc]
    void TurretBurstClientRpc(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId, int enemyDamage, int attackerIndex) {
        Netcode.NetworkManager manager = NetworkManager;
        if (manager == null || !manager.IsListening) {
            return;
        }
        turret?.ShowBurst(origin, end, playerDamage, enemyId, enemyDamage, attackerIndex);
    }

    /// <summary>
    /// Runs the turret's server logic and publishes its chase target as a network object id. Zero
    /// means no target, including an enemy without a NetworkObject. The value is written only on
    /// change.
    /// </summary>
    void UpdateTurret() {
        if (turret == null) {
            return;
        }
        EnemyAI chase = turret.ServerUpdate(Time.deltaTime);
        ulong targetId = chase != null && chase.NetworkObject != null ? chase.NetworkObjectId : 0;
        if (turretTarget.Value != targetId) {
            turretTarget.Value = targetId;
        }
    }

    /// <summary>
    /// Each peer resolves the replicated target id back to an enemy and aims the turret and laser
    /// at it. With an id of 0 they get null.
    /// </summary>
    void UpdateTurretAim() {
        if (turret == null) {
            return;
        }
        EnemyAI chase = turretTarget.Value != 0 ? DroneTurret.FindEnemy(turretTarget.Value) : null;
        turret.UpdateAim(chase, Time.deltaTime);
        turret.UpdateLaser(chase);
    }

    internal void SetLamp(bool on) {
        if (!IsServer) {
            return;
        }
        // Turning the lamp on is refused for a disabled drone.
        lampOn.Value = on && !IsDisabled;
    }

    void OnLampChanged(bool previous, bool current) {
        ShowLamp();
    }

    /// <summary>
    /// Shown only when the lamp is on and the drone is neither disabled nor docked. This is checked
    /// again here because the lamp may have been switched on before the drone became disabled or
    /// docked.
    /// </summary>
    void ShowLamp() {
        lamp?.Show(LampOn && !IsDisabled && !IsDocked);
    }

    /// <summary>
    /// Shared by health, max health, reset charges, upgrades and disabled changes. Everything it
    /// drives is recomputed from the current flags, so the order of those changes does not matter.
    /// </summary>
    void OnHullChanged() {
        audio?.SetHover(!IsDisabled && !IsDocked);
        UpdateResetTrigger();
        UpdateModelAnimation();
        ShowLamp();
        stateChanged = true;
    }

    /// <summary>
    /// Cached by player count: the work is redone only when allPlayerScripts changes length.
    /// Inactive child colliders are included, and triggers are skipped, so only solid colliders
    /// stop colliding with each player's CharacterController.
    /// </summary>
    void IgnorePlayerCollisions() {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null || players.Length == playersIgnoringCollision) {
            return;
        }
        playersIgnoringCollision = players.Length;
        Collider[] myColliders = GetComponentsInChildren<Collider>(true);
        foreach (PlayerControllerB player in players) {
            CharacterController controller = player != null ? player.thisController : null;
            if (controller == null) {
                continue;
            }
            foreach (Collider mine in myColliders) {
                if (mine != null && !mine.isTrigger) {
                    Physics.IgnoreCollision(mine, controller, true);
                }
            }
        }
    }

    void UpdateModelAnimation() {
        if (modelAnimator != null) {
            // Speed 0 freezes the model's animation in place while the drone is disabled.
            modelAnimator.speed = IsDisabled ? 0f : 1f;
        }
    }

    /// <summary>
    /// The trigger's collider is enabled only while the drone is disabled. It is usable only if
    /// reset charges remain, and otherwise shows the weed killer hint.
    /// </summary>
    void UpdateResetTrigger() {
        if (resetTrigger == null) {
            return;
        }
        bool broken = IsDisabled;
        resetTrigger.interactable = broken && ResetCharges > 0;
        resetTrigger.hoverTip = HullText.ResetTip(MaxHealth, Health, ResetCharges, ResetHealthBonus);
        resetTrigger.disabledHoverTip = broken ? "No reset charges left: repair it with weed killer" : "Drone operational";
        Collider mechanism = resetTrigger.GetComponent<Collider>();
        if (mechanism != null) {
            mechanism.enabled = broken;
        }
    }

    void OnSyncedNameChanged(FixedString64Bytes previous, FixedString64Bytes current) {
        stateChanged = true;
    }

    /// <summary>
    /// localPlayerHadLock is read before it is updated. It stays set when the lock is released with
    /// no new holder. So if the local player holds the lock, releases it, and another player then
    /// takes it, the check sees true and clears this drone's selection.
    /// </summary>
    void OnLockHolderChanged(ulong previous, ulong current) {
        stateChanged = true;
        Netcode.NetworkManager manager = NetworkManager;
        if (manager == null) {
            return;
        }
        bool held = current != NoLockHolder;
        bool we = held && current == manager.LocalClientId;
        if (DroneLock.LostToAnotherPlayer(localPlayerHadLock, held, we)
            && DroneSelection.SelectedId == DroneId) {
            DroneSelection.Clear();
        }
        if (we) {
            localPlayerHadLock = true;
        } else if (held) {
            localPlayerHadLock = false;
        }
    }

    /// <summary>
    /// Each handler is invoked on its own, so one that throws is logged and the rest still run.
    /// </summary>
    void RaiseStateChanged() {
        if (StateChanged == null) {
            return;
        }
        foreach (System.Delegate handler in StateChanged.GetInvocationList()) {
            try {
                ((System.Action<DroneController>) handler).Invoke(this);
            } catch (System.Exception exception) {
                Plugin.Logger.LogError($"[Drone {DroneId}] StateChanged handler threw an exception: {exception}");
            }
        }
    }

    string RadarName => MonitorTargets.GetDroneTargetName(droneId.Value);

    /// <summary>
    /// onRadar is set only after the add succeeds. A failed add is logged and left false, so a
    /// later call tries again. Re-sorting keeps the monitor's target list ordered.
    /// </summary>
    void AddToRadar() {
        StartOfRound ship = StartOfRound.Instance;
        if (onRadar || ship == null || ship.mapScreen == null) {
            return;
        }
        try {
            string added = ship.mapScreen.AddTransformAsTargetToRadar(transform, RadarName, isNonPlayer: true);
            onRadar = true;
            ship.mapScreen.SyncOrderOfRadarBoostersInList();
        } catch (System.Exception exception) {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't add the drone to the ship monitor: {exception}");
        }
    }

    /// <summary>
    /// The flag is cleared before anything else, so the drone counts as removed even if the ship is
    /// gone or the removal throws.
    /// </summary>
    void RemoveFromRadar() {
        if (!onRadar) {
            return;
        }
        onRadar = false;
        StartOfRound ship = StartOfRound.Instance;
        if (ship == null || ship.mapScreen == null) {
            return;
        }
        try {
            ship.mapScreen.RemoveTargetFromRadar(transform);
        } catch (System.Exception exception) {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't remove the drone from the ship monitor: {exception.Message}");
        }
    }

    /// <summary>
    /// registeredId mirrors what the registry holds, and 0 means nothing is registered. Going from
    /// 3 to 5 unregisters 3 and registers 5. Going from 5 to 0 only unregisters.
    /// </summary>
    void UpdateRegistration() {
        int current = droneId.Value;
        if (current == registeredId) {
            return;
        }
        Unregister();
        if (current != 0) {
            DroneRegistry.Register(current, this);
            registeredId = current;
        }
    }

    void Unregister() {
        if (registeredId == 0) {
            return;
        }
        DroneRegistry.Unregister(registeredId, this);
        registeredId = 0;
    }

    public bool IsDocked => docked.Value;
    /// <summary>
    /// A drone still inside its restore wait counts as docked for saving, so a save taken before
    /// the restored stow completes keeps it in the dock.
    /// </summary>
    internal bool DockedForSave => docked.Value || IsWaitingForDock;
    /// <summary>
    /// dockPendingUntil is -1 when there is no wait, and otherwise a Time.time deadline that is
    /// inclusive.
    /// </summary>
    bool IsWaitingForDock => dockPendingUntil >= 0f && Time.time <= dockPendingUntil;


    /// <summary>
    /// Applies visibility right away, so the current docked value takes effect without waiting for
    /// a change.
    /// </summary>
    void SubscribeToDock() {
        docked.OnValueChanged += OnDockedChanged;
        ApplyDockedVisibility();
    }


    void UnsubscribeFromDock() {
        docked.OnValueChanged -= OnDockedChanged;
    }

    /// <summary>
    /// Checks run in order: server and spawned, not disabled, dock available, navigator present.
    /// Cargo and any towed drone are dropped before the navigator is asked to stow, so a failed
    /// stow still leaves them dropped. On success the lamp and turret are forced off directly and
    /// the save is updated.
    /// </summary>
    internal bool TryStowInDock(out string error) {
        if (!IsServer || !IsSpawned) {
            error = "only the host can do that";
            return false;
        }
        if (IsDisabled) {
            error = "the drone is disabled";
            return false;
        }
        DroneDock dock = DroneDock.Current;
        string dockError = DroneDock.GetUnavailableReason();
        if (dock == null || dockError != null) {
            error = dockError ?? "no dock is placed in the ship";
            return false;
        }
        if (navigator == null) {
            error = "the drone can't move";
            return false;
        }
        DropCargo($"The drone went into the dock");
        DropTowedDroneFromServer($"The drone went into the dock");
        if (!navigator.StowInDock(dock.ParkedPosition, dock.transform.rotation, out error)) {
            return false;
        }
        lampOn.Value = false;
        turretArmed.Value = false;
        docked.Value = true;
        dockPendingUntil = -1f;
        DroneFleetSave.UpdateOwned(this);
        return true;
    }

    /// <summary>
    /// Leaves through the dock's exit floor when a dock exists, and otherwise falls back to the
    /// drone's rest spot.
    /// </summary>
    internal bool TryLeaveDock(out string error) {
        if (!IsServer || !docked.Value) {
            error = "The drone isn't in the dock.";
            return false;
        }
        DroneDock dock = DroneDock.Current;
        if (dock != null) {
            LeaveDockAt(dock.ExitFloor, dock.transform.rotation);
        } else {
            LeaveDockToRestSpot();
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Uses the saved ship point for this id if there is one. Otherwise it takes the spawner's
    /// local rest position, converts it to world space and lowers it one unit. A local rest of
    /// (0,2,0) on a ship at the origin gives (0,1,0). Without a ship, the drone leaves where it is.
    /// </summary>
    internal void LeaveDockToRestSpot() {
        if (!IsServer || !docked.Value) {
            return;
        }
        Transform ship = GetShip();
        if (ship == null) {
            LeaveDockAt(transform.position, transform.rotation);
            return;
        }
        Vector3 floor;
        floor = NavTargets.TryGetShipPoint(DroneId, out Vector3 saved, landing: false)
            ? saved
            : ship.TransformPoint(DroneSpawner.GetShipRestPosition(DroneId)) - Vector3.up;
        LeaveDockAt(floor, ship.rotation);
    }

    /// <summary>
    /// Re-stows at the dock's current parked pose so a docked drone stays with the dock. A failure
    /// here is ignored.
    /// </summary>
    internal void FollowDock(DroneDock dock) {
        if (IsServer && docked.Value && navigator != null) {
            navigator.StowInDock(dock.ParkedPosition, dock.transform.rotation, out _);
        }
    }

    /// <summary>
    /// Gives the restored drone a 20-second window in which StowRestoredDrone or CheckDockWait can
    /// still resolve it.
    /// </summary>
    internal void RestoreDocked() {
        if (!IsServer) {
            return;
        }
        // Networking starts in the same frame as the save restore, so this drone's
        // spawn may still be in flight. Remember that it belongs in the dock and
        // re-attempt while the wait is still current.
        dockPendingUntil = Time.time + 20f;
        if (DroneDock.Current != null) {
            StowRestoredDrone();
        }
    }

    internal void StopWaitingForDock() {
        dockPendingUntil = -1f;
    }

    /// <summary>
    /// Acts only during the wait and only if the drone is not already docked. A failed stow ends
    /// the wait, so the save stops treating the drone as docked.
    /// </summary>
    internal void StowRestoredDrone() {
        if (!IsWaitingForDock || docked.Value) {
            return;
        }
        if (!TryStowInDock(out _)) {
            EndDockWait();
        }
    }

    /// <summary>
    /// Once the deadline has passed, the wait is dropped and the save rewritten without the pending
    /// dock.
    /// </summary>
    internal void CheckDockWait() {
        if (dockPendingUntil >= 0f && Time.time > dockPendingUntil) {
            EndDockWait();
        }
    }

    void EndDockWait() {
        dockPendingUntil = -1f;
        DroneFleetSave.UpdateOwned(this);
    }

    /// <summary>
    /// docked is cleared before the navigator moves the drone, and the save is written last so it
    /// records the undocked state.
    /// </summary>
    void LeaveDockAt(Vector3 floor, Quaternion rotation) {
        docked.Value = false;
        dockPendingUntil = -1f;
        navigator?.LeaveDock(floor, rotation);
        DroneFleetSave.UpdateOwned(this);
    }

    void OnDockedChanged(bool previous, bool current) {
        ApplyDockedVisibility();
    }

    /// <summary>
    /// Docking hides only the renderers and colliders that are currently enabled and remembers
    /// them. Leaving re-enables just those and skips destroyed ones, so parts that were already off
    /// stay off. Calling this again while docked adds nothing twice, because hidden parts are
    /// already disabled.
    /// </summary>
    void ApplyDockedVisibility() {
        bool inDock = docked.Value;
        if (inDock) {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                if (r == null || !r.enabled) {
                    continue;
                }
                r.enabled = false;
                renderersHiddenInDock.Add(r);
            }
            foreach (Collider col in GetComponentsInChildren<Collider>(true)) {
                if (col == null || !col.enabled) {
                    continue;
                }
                col.enabled = false;
                collidersHiddenInDock.Add(col);
            }
        } else {
            foreach (Renderer r in renderersHiddenInDock) {
                if (r != null) {
                    r.enabled = true;
                }
            }
            foreach (Collider col in collidersHiddenInDock) {
                if (col != null) {
                    col.enabled = true;
                }
            }
            renderersHiddenInDock.Clear();
            collidersHiddenInDock.Clear();
        }
        // Hover audio, lamp and reset trigger depend on the docked flag, so they are refreshed
        // after every visibility change.
        audio?.SetHover(!IsDisabled && !inDock);
        ShowLamp();
        UpdateResetTrigger();
        stateChanged = true;
    }
}
