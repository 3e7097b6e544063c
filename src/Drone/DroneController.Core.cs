/*
 * Ties server-decided drone state to local effects on every peer. The server decides ship
 * parenting, turret, lamp and host-option values and writes them into network variables.
 * Value-changed callbacks on each peer then refresh the hover effects, lamp, reset button,
 * animation and map marker, mostly through OnHullChanged. Map fingerprints flow the other way: the
 * server publishes its own, and clients compare them with their locally built maps whenever either
 * side changes. Unsubscribe removes the handlers these callbacks use, and ShutdownCore and
 * DisposeNavigator detach the navigator and core before dropping them.
 */
using System;
using GameNetcodeStuff;
using LCDrone.Configuration;
using LCDrone.Core;
using LCDrone.Core.Hull;
using LCDrone.Core.Mapping;
using LCDrone.Core.Modules;
using LCDrone.Mapping;
using LCDrone.Navigation;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

public partial class DroneController
{
    /// Applies the synced ship parenting once the drone appears. Where the ship can't be
    /// found the drone stays where it is; the server also brings the synced state in step.
    private void ApplyInitialShipParenting()
    {
        Transform ship = GetShip();
        if (parentedToShip.Value && ship == null)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't find the ship, the drone stays where it is.");
        }

        // With parentedToShip true and a ship found, target is the ship; in every other case it is
        // null, which means the scene root.
        Transform target = parentedToShip.Value ? ship : null;
        if (transform.parent != target)
        {
            // worldPositionStays is true, so the drone keeps its world position and rotation
            // instead of jumping by the ship's offset.
            transform.SetParent(target, true);
        }

        if (IsServer)
        {
            bool parented = target != null;
            if (networkTransform != null)
            {
                // While parented, the synced position is sent relative to the ship, which moves;
                // once unparented, world space is used again.
                networkTransform.InLocalSpace = parented;
            }

            // Only the server writes network variables, and only on a difference, so a value that
            // already matches is left untouched.
            if (parentedToShip.Value != parented)
            {
                parentedToShip.Value = parented;
            }
        }
    }

    private static Transform GetShip()
    {
        StartOfRound round = StartOfRound.Instance;
        // Null when no round exists or the ship transform is gone; callers treat null as the ship
        // not being found.
        if (round == null || round.elevatorTransform == null)
        {
            return null;
        }

        return round.elevatorTransform;
    }

    /// Puts the drone in or out of the ship. The drone keeps its world position either
    /// way; inside the ship it then moves along with it. Server only.
    internal bool SetParentedToShip(bool value)
    {
        // Clients can't write the synced flag, so they get false and nothing changes locally.
        if (!IsServer)
        {
            return false;
        }

        Transform ship = GetShip();
        // Detaching never needs the ship, so only attaching can fail here; the drone then keeps
        // its current parent and nothing is synced.
        if (value && ship == null)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't find the ship, the drone stays outside it.");
            return false;
        }

        Transform target = value ? ship : null;
        if (transform.parent != target)
        {
            transform.SetParent(target, true);
        }

        // InLocalSpace follows the requested value rather than the found transform; the two agree
        // because attaching with no ship has already returned.
        if (networkTransform != null)
        {
            networkTransform.InLocalSpace = value;
        }

        if (parentedToShip.Value != value)
        {
            parentedToShip.Value = value;
        }

        // True means the parent, the NetworkTransform space and the synced flag now all agree with
        // value.
        return true;
    }

    internal void SetOnShip(bool value)
    {
        // Ignored on clients and before spawn; the value is written only when it changes.
        if (IsServer && IsSpawned && onShip.Value != value)
        {
            onShip.Value = value;
        }
    }

    internal void SetInside(bool value)
    {
        // Same guard as SetOnShip, applied to the inside flag.
        if (IsServer && IsSpawned && isInside.Value != value)
        {
            isInside.Value = value;
        }
    }

    /// The server moved the drone itself (docking, a teleport): tell the clients to follow
    /// without interpolating, or they would cross the level looking for it.
    internal void SyncTeleport()
    {
        // The teleport runs only on the spawned server and only where this peer may commit the
        // transform.
        if (!IsServer || !IsSpawned || networkTransform == null || !networkTransform.CanCommitToTransform)
        {
            return;
        }

        // The coordinates must be in the space the NetworkTransform syncs in: local ones relative
        // to the ship when parented, world ones otherwise. Scale is local in both cases.
        if (networkTransform.InLocalSpace)
        {
            networkTransform.Teleport(transform.localPosition, transform.localRotation, transform.localScale);
        }
        else
        {
            networkTransform.Teleport(transform.position, transform.rotation, transform.localScale);
        }
    }

    /// Plays the audio of the drone having gone through an entrance. Server only.
    internal void PlayEntranceAudio(int entranceId, bool usedOutsideDoor)
    {
        // Calls from clients or before spawn do nothing; the server sends the entrance and door
        // side to the clients.
        if (IsServer && IsSpawned)
        {
            EntranceAudioClientRpc(entranceId, usedOutsideDoor);
        }
    }

    private void CreateNavigator(NavMeshAgent agent)
    {
        // Without a core there is nothing to attach a navigator to, so none is created.
        if (core == null)
        {
            return;
        }

        if (agent == null)
        {
            Plugin.Logger.LogError("The drone prefab has no NavMeshAgent, the drone can't move.");
            return;
        }

        try
        {
            // One DroneNavigator fills both the core's Navigator and Steering roles, so the two
            // are set and cleared together.
            navigator = new DroneNavigator(this, agent);
            core.Navigator = navigator;
            core.Steering = navigator;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Failed to set up the navigation, the drone can't move: {e}");
            // After a failure navigator stays null, so DisposeNavigator later has nothing to do.
            navigator = null;
        }
    }

    private void DisposeNavigator()
    {
        if (navigator == null)
        {
            return;
        }

        // The core's references are cleared before disposing, so the core is not left holding a
        // disposed navigator.
        if (core != null)
        {
            core.Navigator = null;
            core.Steering = null;
        }

        try
        {
            navigator.Dispose();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Failed to clean up the navigation: {e}");
        }

        // Cleared even when Dispose threw, so a second call doesn't try again.
        navigator = null;
    }

    /// Logs a navigation exception only once, so one that is raised every frame doesn't
    /// flood the log.
    private void LogNavigatorError(Exception e)
    {
        // Shares its dedup set with other server parts and uses the key prefix Navigation.
        LogServerError("Navigation", e);
    }

    private void LogServerError(string part, Exception e)
    {
        // The key joins the part, the exception type and the message. It is logged only when Add
        // reports the key as new, so the same error thrown every frame is logged once, while the
        // same type with a new message is logged again.
        if (loggedNavigatorErrors.Add(part + e.GetType().FullName + e.Message))
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] {part} threw an exception: {e}");
        }
    }

    private void ReleaseCargo()
    {
        // The cargo reference is dropped first, so it is cleared even when there are no anchors or
        // releasing them fails.
        cargo = null;

        if (cargoAnchors == null)
        {
            return;
        }

        try
        {
            cargoAnchors.DropAllLocally();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Couldn't release the carried items: {e}");
        }

        // Set to null even after a failure, so the drop isn't attempted twice.
        cargoAnchors = null;
    }

    private void OnHostFingerprintChanged(ulong previous, ulong current)
    {
        // A change to either host value rechecks both fingerprints.
        CheckMapFingerprints();
    }

    private void OnLocalMapChanged()
    {
        // The server is the reference, so it republishes its own fingerprints; a client compares
        // its new map against the host's current values.
        if (IsServer)
        {
            PublishMapFingerprints();
        }
        else
        {
            CheckMapFingerprints();
        }
    }

    /// Announces the host's map fingerprints to the clients; only values that changed
    /// are written.
    private void PublishMapFingerprints()
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        var interior = MapService.Map;
        // A missing interior map is published as 0, which clients treat as unknown and skip.
        ulong interiorValue = interior?.FingerprintValue ?? 0;
        ulong outsideValue = MapService.OutsideFingerprint;
        // Each value is written only when it differs, so an unchanged map sends no update.
        if (hostInteriorFingerprint.Value != interiorValue)
        {
            hostInteriorFingerprint.Value = interiorValue;
        }

        if (hostOutsideFingerprint.Value != outsideValue)
        {
            hostOutsideFingerprint.Value = outsideValue;
        }
    }

    private void CheckMapFingerprints()
    {
        if (IsServer)
        {
            // The host would only be comparing its maps with themselves.
            return;
        }

        var interior = MapService.Map;
        CheckMapFingerprint(ref lastInteriorCheck, "interior", "interior", "room numbers",
            hostInteriorFingerprint.Value, interior?.FingerprintValue ?? 0);
        CheckMapFingerprint(ref lastOutsideCheck, "outside", "moon", "outside targets",
            hostOutsideFingerprint.Value, MapService.OutsideFingerprint);
        // Label visibility is refreshed after every check, whatever the outcome.
        MapLabels.RefreshVisibility();
    }

    /// A map built from a different version of the interior or the moon may not match
    /// the host's: warn the player once per pair of fingerprints.
    private static void CheckMapFingerprint(ref (ulong, ulong) lastCheck, string mapName, string contentName,
        string affected, ulong host, ulong local)
    {
        // A zero on either side means that fingerprint isn't known yet. The remembered pair is
        // reset, so the next known pair is judged anew.
        if (host == 0 || local == 0)
        {
            lastCheck = default;
            return;
        }

        var check = (host, local);
        // A pair that was already judged is skipped, so repeated events don't repeat the warning.
        // Example: host A with local B warns; A and B again is silent; after A and A, the pair A
        // and B counts as new and warns again.
        if (lastCheck == check)
        {
            return;
        }

        // Stored before the equality test, so a matching pair also counts as judged.
        lastCheck = check;
        if (host == local)
        {
            return;
        }

        Plugin.Logger.LogWarning($"Your {mapName} map differs from the host's (different mod or {contentName} " +
                                 $"versions?); drone {affected} may not match. Host fingerprint " +
                                 $"{MapFingerprint.ToHex(host)}, yours {MapFingerprint.ToHex(local)}.");
    }

    private void Unsubscribe()
    {
        UnsubscribeFromHostConfig();
        UnsubscribeFromDock();
        droneId.OnValueChanged -= OnDroneIdChanged;
        health.OnValueChanged -= OnHealthChanged;
        maxHealth.OnValueChanged -= OnMaxHealthChanged;
        resetCharges.OnValueChanged -= OnResetChargesChanged;
        upgradeLevels.OnValueChanged -= OnUpgradeLevelsChanged;
        installedModules.OnValueChanged -= OnInstalledModulesChanged;
        lampOn.OnValueChanged -= OnLampChanged;
        disabled.OnValueChanged -= OnDisabledChanged;
        // OnSyncedNameChanged is attached to both the behavior name and the lock holder name, so
        // it is removed from each.
        activeBehaviorName.OnValueChanged -= OnSyncedNameChanged;
        lockHolder.OnValueChanged -= OnLockHolderChanged;
        lockHolderName.OnValueChanged -= OnSyncedNameChanged;
        // The stored source is cleared after removal, so a second Unsubscribe skips it.
        if (disconnectSource != null)
        {
            disconnectSource.OnClientDisconnectCallback -= OnClientDisconnected;
            disconnectSource = null;
        }

        hostInteriorFingerprint.OnValueChanged -= OnHostFingerprintChanged;
        hostOutsideFingerprint.OnValueChanged -= OnHostFingerprintChanged;
        // All three map events lead to OnLocalMapChanged, so each one is removed.
        MapService.MapBuilt -= OnLocalMapChanged;
        MapService.OutsideTargetsBuilt -= OnLocalMapChanged;
        MapService.MapCleared -= OnLocalMapChanged;
    }

    /// Listens for the host changing the drone options: the server keeps its own stats in
    /// step and syncs the rest to the clients.
    private void SubscribeToHostConfig()
    {
        // Every option shares one handler, and that handler re-applies the whole set. A new option
        // needs an entry here, in UnsubscribeFromHostConfig and, if clients must see it, in
        // ApplyHostConfig.
        PluginConfig config = Plugin.BoundConfig;
        // MaxHealth, UpgradesEnabled and ModulesEnabled have no direct copy in ApplyHostConfig;
        // changes to them act through the ApplyUpgradeStats and SyncModulesFromServer calls made
        // on every change.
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
        config.JesterWindsUpForDrone.SettingChanged += OnHostConfigSettingChanged;
        config.BaboonHawkAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.SapsuckerAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.OldBirdAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.BunkerSpiderAttacksDrone.SettingChanged += OnHostConfigSettingChanged;
        config.ButlerStabsDrone.SettingChanged += OnHostConfigSettingChanged;
    }

    private void UnsubscribeFromHostConfig()
    {
        PluginConfig config = Plugin.BoundConfig;
        // Mirrors SubscribeToHostConfig entry for entry. Removing a handler that was never added
        // does nothing in C#, so this is harmless if subscribing never happened.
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
        config.JesterWindsUpForDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.BaboonHawkAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.SapsuckerAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.OldBirdAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.BunkerSpiderAttacksDrone.SettingChanged -= OnHostConfigSettingChanged;
        config.ButlerStabsDrone.SettingChanged -= OnHostConfigSettingChanged;
    }

    private void OnHostConfigSettingChanged(object sender, EventArgs e)
    {
        // Config events fire on any peer whose local settings change; only the spawned server
        // acts, so a client's own options never reach the synced values.
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        ApplyHostConfig();
    }

    /// Re-applies the host's options on the server and copies the ones clients need to
    /// see into the synced values.
    private void ApplyHostConfig()
    {
        PluginConfig config = Plugin.BoundConfig;
        // Runs on a change to any option, so one changed setting re-runs the stat and module steps
        // and rewrites all the flags below.
        ApplyUpgradeStats(false);
        SyncModulesFromServer();
        // Each flag copies the host's current setting into its synced value, which clients read
        // instead of their own config.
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
        jesterWindsUpForDrone.Value = config.JesterWindsUpForDrone.Value;
        baboonHawkAttacksDrone.Value = config.BaboonHawkAttacksDrone.Value;
        sapsuckerAttacksDrone.Value = config.SapsuckerAttacksDrone.Value;
        oldBirdAttacksDrone.Value = config.OldBirdAttacksDrone.Value;
        bunkerSpiderAttacksDrone.Value = config.BunkerSpiderAttacksDrone.Value;
        butlerStabsDrone.Value = config.ButlerStabsDrone.Value;
    }

    private void ShutdownCore()
    {
        // Null after a first call, so later calls do nothing.
        if (core == null)
        {
            return;
        }

        // Log lines are rerouted to the local log before shutdown, so lines the core writes while
        // shutting down are still kept without going through SendLogLine.
        core.LineLogged -= SendLogLine;
        core.LineLogged += LogLineLocally;
        // Lock changes made during shutdown are no longer synced, and the teleport timer is
        // stopped before the core goes away.
        core.Lock.Changed -= SyncLock;
        teleportTimer.Cancel();
        core.Shutdown();
        core = null;
    }

    // --- Identity ---

    private void OnDroneIdChanged(int previous, int current)
    {
        // The marker color depends on the id, so it is refreshed together with the registration.
        UpdateRegistration();
        ApplyMapMarkerAppearance();

        // Keeps the ship radar list name in step when the id changes on the radar.
        if (onRadar)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.mapScreen != null)
            {
                round.mapScreen.ChangeNameOfTargetTransform(transform, RadarName);
            }
        }
    }

    private void ApplyMapMarkerAppearance()
    {
        // A missing marker child, mesh filter, renderer or material each ends the method quietly.
        Transform marker = transform.Find("MapDot");
        if (marker == null)
        {
            return;
        }

        MeshFilter meshFilter = marker.GetComponent<MeshFilter>();
        if (meshFilter == null)
        {
            return;
        }

        // The shape is set for every drone, including one whose id is not yet positive; only the
        // color needs a valid id.
        meshFilter.sharedMesh = GetOrCreateMapMarkerMesh();
        if (DroneId <= 0)
        {
            return;
        }

        MeshRenderer renderer = marker.GetComponent<MeshRenderer>();
        if (renderer == null || renderer.sharedMaterial == null)
        {
            return;
        }

        // One property block is reused per drone. Reading the current block first keeps values
        // already set on the renderer, and setting the color through a block leaves the shared
        // material unchanged.
        mapMarkerPropertyBlock ??= new MaterialPropertyBlock();
        renderer.GetPropertyBlock(mapMarkerPropertyBlock);
        // Ids start at 1, so id 1 takes index 0; with four colors, ids 1 and 5 would share a
        // color.
        Color color = (Color)mapMarkerColors[(DroneId - 1) % mapMarkerColors.Length];
        mapMarkerPropertyBlock.SetColor(unlitColorPropertyId, color);
        renderer.SetPropertyBlock(mapMarkerPropertyBlock);
    }

    private static Mesh GetOrCreateMapMarkerMesh()
    {
        // Built once and then shared by every drone through the static cache.
        if (sharedMapMarkerMesh != null)
        {
            return sharedMapMarkerMesh;
        }

        // These are the arrow line width and its lift above the ring, in the marker's local units.
        const float width = 0.055f;
        const float height = 0.004f;

        // The fixed sizes fit a 14-point outline plus three arrow lines: 14×2 + 3×4 = 40 vertices
        // and 14×6 + 3×6 = 102 indices. Changing either part means changing these sizes.
        Vector3[] vertices = new Vector3[40];
        int[] triangles = new int[102];

        // Outline ring: an outer and an inner vertex for each outline point
        for (int i = 0; i < mapMarkerOutline.Length; i++)
        {
            Vector2 point = mapMarkerOutline[i];
            vertices[i * 2] = new Vector3(point.x, 0, point.y);
            // The inner point is the outer one pulled toward the centre to 76%, so the ring is 24%
            // of each point's radius wide.
            vertices[i * 2 + 1] = new Vector3(point.x * 0.76f, 0, point.y * 0.76f);
        }

        int triangleIndex = 0;
        for (int i = 0; i < mapMarkerOutline.Length; i++)
        {
            // The modulo wraps the last point back to the first, closing the ring.
            int next = (i + 1) % mapMarkerOutline.Length;
            int outer = i * 2;
            int inner = outer + 1;
            int nextOuter = next * 2;
            int nextInner = nextOuter + 1;
            // Two triangles per step form the quad between this pair of points and the next.
            triangles[triangleIndex++] = outer;
            triangles[triangleIndex++] = nextOuter;
            triangles[triangleIndex++] = nextInner;
            triangles[triangleIndex++] = outer;
            triangles[triangleIndex++] = nextInner;
            triangles[triangleIndex++] = inner;
        }

        // Slightly raised arrow in the middle that shows the heading
        int vertexIndex = mapMarkerOutline.Length * 2;
        // The arrow's vertices follow the ring's. The first two lines form the arrowhead meeting
        // at (0, 0.31), and the third is the shaft.
        AddMapMarkerLine(vertices, triangles, ref vertexIndex, ref triangleIndex,
            new Vector2(-0.18f, 0.10f), new Vector2(0, 0.31f), width, height);
        AddMapMarkerLine(vertices, triangles, ref vertexIndex, ref triangleIndex,
            new Vector2(0, 0.31f), new Vector2(0.18f, 0.10f), width, height);
        AddMapMarkerLine(vertices, triangles, ref vertexIndex, ref triangleIndex,
            new Vector2(0, -0.12f), new Vector2(0, 0.23f), width, height);

        // HideAndDontSave keeps the mesh out of the hierarchy and saved scenes, and stops
        // unused-asset cleanup from destroying it while it is cached.
        var mesh = new Mesh
        {
            name = "LCDrone Map Marker Outline",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices,
            triangles = triangles
        };
        // Normals and bounds are computed from the finished vertex and triangle arrays.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        sharedMapMarkerMesh = mesh;
        return mesh;
    }

    private static void AddMapMarkerLine(Vector3[] vertices, int[] triangles, ref int vertexIndex,
        ref int triangleIndex, Vector2 start, Vector2 end, float width, float height)
    {
        // side is perpendicular to the line in the horizontal plane and half the width long.
        // Example: for (0,-0.12)→(0,0.23), direction is (0,0,1), so side is (0.0275,0,0) and the
        // quad spans x = ±0.0275.
        Vector3 direction = new Vector3(end.x - start.x, 0, end.y - start.y).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, direction) * (width * 0.5f);
        // Both ends are lifted by height, so the arrow sits just above the ring at y = 0.
        Vector3 p0 = new Vector3(start.x, height, start.y);
        Vector3 p1 = new Vector3(end.x, height, end.y);

        int index = vertexIndex;
        vertices[vertexIndex++] = p0 + side;
        vertices[vertexIndex++] = p0 - side;
        vertices[vertexIndex++] = p1 + side;
        vertices[vertexIndex++] = p1 - side;

        // The triangles (0,1,2) and (1,3,2) cover the quad between the four corners.
        triangles[triangleIndex++] = index;
        triangles[triangleIndex++] = index + 1;
        triangles[triangleIndex++] = index + 2;
        triangles[triangleIndex++] = index + 1;
        triangles[triangleIndex++] = index + 3;
        triangles[triangleIndex++] = index + 2;
    }

    // --- Health ---

    private void OnHealthChanged(int previous, int current)
    {
        // Health, max health and reset charges all refresh the same hull-dependent visuals.
        OnHullChanged();
    }

    private void OnMaxHealthChanged(int previous, int current)
    {
        OnHullChanged();
    }

    private void OnResetChargesChanged(int previous, int current)
    {
        OnHullChanged();
    }

    // --- Upgrades ---

    private void OnUpgradeLevelsChanged(uint previous, uint current)
    {
        // Upgrade levels go through the same hull refresh as health.
        OnHullChanged();
    }

    private void OnInstalledModulesChanged(ulong previous, ulong current)
    {
        // The null-conditional call lets a drone without shown module visuals skip them.
        moduleVisualsShown?.Apply(current);
        // A docked drone also refreshes its docked look
        if (IsDocked)
        {
            ApplyDockedVisibility();
        }
    }

    // --- State ---

    private void OnDisabledChanged(bool previous, bool current)
    {
        OnHullChanged();
    }

    // --- Turret ---

    internal bool TurretArmed => turretArmed.Value;
    internal int TurretAmmo => turretAmmo.Value;

    /// The visible turret mount shown by the turret module, if this drone carries one.
    internal GameObject TurretLook => moduleVisualsShown?.ShownFor(ModuleCatalog.Turret);

    internal void SetTurretArmedFromServer(bool armed, ulong? operatorClientId)
    {
        if (!IsServer)
        {
            return;
        }

        // A disabled drone can't be armed, whatever was asked.
        turretArmed.Value = armed && !IsDisabled;
        if (turretArmed.Value)
        {
            // An armed turret gets its operator, which may be null; disarming resets the
            // server-side turret state instead.
            turret?.SetOperator(operatorClientId);
        }
        else
        {
            turret?.ResetServer();
        }
    }

    internal void SetTurretAmmoFromServer(int bursts)
    {
        if (!IsServer)
        {
            return;
        }

        // The value is clamped before syncing, so the synced ammo is always an amount ClampLoaded
        // accepts.
        int loaded = LCDrone.Core.Turret.TurretAmmo.ClampLoaded(bursts);
        if (turretAmmo.Value != loaded)
        {
            turretAmmo.Value = loaded;
        }

        // The owned-fleet save is updated on every spawned call, even when the clamped value
        // didn't change.
        if (IsSpawned)
        {
            DroneFleetSave.UpdateOwned(this);
        }
    }

    internal void SendTurretBurst(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId, int enemyDamage,
        int attackerIndex)
    {
        // The server decides the burst and its damage values; the clients, including the host's
        // own, receive them to show it.
        if (IsServer && IsSpawned)
        {
            TurretBurstClientRpc(origin, end, playerDamage, enemyId, enemyDamage, attackerIndex);
        }
    }

    [ClientRpc]
    private void TurretBurstClientRpc(Vector3 origin, Vector3 end, int playerDamage, ulong enemyId, int enemyDamage,
        int attackerIndex)
    {
        // This only shows what the server already decided; a drone without a turret ignores the
        // burst.
        turret?.ShowBurst(origin, end, playerDamage, enemyId, enemyDamage, attackerIndex);
    }

    private void UpdateTurret()
    {
        if (turret == null)
        {
            return;
        }

        // The server runs targeting each update and publishes only the target's network id; 0
        // means no target, or one without a NetworkObject.
        EnemyAI target = turret.ServerUpdate(Time.deltaTime);
        ulong targetId = target != null && target.NetworkObject != null ? target.NetworkObjectId : 0;
        if (turretTarget.Value != targetId)
        {
            turretTarget.Value = targetId;
        }
    }

    private void UpdateTurretAim()
    {
        if (turret == null)
        {
            return;
        }

        // Each peer aims from the synced id and looks the enemy up locally; id 0 passes a null
        // target.
        EnemyAI target = turretTarget.Value != 0 ? DroneTurret.FindEnemy(turretTarget.Value) : null;
        turret.UpdateAim(target, Time.deltaTime);
        turret.UpdateLaser(target);
    }

    // --- Lamp ---

    internal bool LampOn => lampOn.Value;
    internal void SetLamp(bool on)
    {
        if (!IsServer)
        {
            return;
        }

        // The lamp can't be switched on for a disabled drone, but turning it off is always
        // accepted.
        lampOn.Value = on && !IsDisabled;
    }

    private void OnLampChanged(bool previous, bool current)
    {
        ShowLamp();
    }

    private void ShowLamp()
    {
        // Docked or disabled hides the lamp without changing the synced value, so it can show
        // again later without a new server write.
        lamp?.Show(LampOn && !IsDisabled && !IsDocked);
    }

    private void OnHullChanged()
    {
        // This is the central refresh for hull-related synced values; stateChanged records that
        // something derived from them changed.
        UpdateHoverEffects();
        UpdateResetTrigger();
        UpdateModelAnimation();
        ShowLamp();
        stateChanged = true;
    }

    private void UpdateHoverEffects()
    {
        // The drone counts as hovering only when it is neither disabled nor docked.
        bool hovering = !IsDisabled && !IsDocked;
        audio?.SetHover(hovering);
        // SetActive is called only when the state actually differs.
        if (thrusterPulses != null && thrusterPulses.activeSelf != hovering)
        {
            thrusterPulses.SetActive(hovering);
        }
    }

    /// Makes the drone and players not collide with each other, so players can't push the
    /// drone around or get stuck in it. Run again when the player count changes.
    private void IgnorePlayerCollisions()
    {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        // The player array length is cached, so the work runs again only when the length differs
        // from the last run; the same length with other players does not rerun it.
        if (players == null || players.Length == playersIgnoringCollision)
        {
            return;
        }

        playersIgnoringCollision = players.Length;
        // Inactive child colliders are included, so parts enabled later already ignore players.
        // Trigger colliders are left alone.
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        foreach (PlayerControllerB player in players)
        {
            CharacterController controller = player != null ? player.thisController : null;
            if (controller == null)
            {
                continue;
            }

            foreach (Collider collider in colliders)
            {
                if (collider != null && !collider.isTrigger)
                {
                    Physics.IgnoreCollision(collider, controller, true);
                }
            }
        }
    }

    private void UpdateModelAnimation()
    {
        if (modelAnimator != null)
        {
            // A speed of 0 freezes the model's animation in place while disabled; 1 resumes it.
            modelAnimator.speed = IsDisabled ? 0 : 1;
        }
    }

    /// The reset charge button is only useful when the drone is broken and has a charge,
    /// so it's switched off the rest of the time. The tip tells what it recovers.
    private void UpdateResetTrigger()
    {
        if (resetTrigger == null)
        {
            return;
        }

        bool disabled = IsDisabled;
        // Pressing needs both a broken drone and at least one charge.
        resetTrigger.interactable = disabled && ResetCharges > 0;
        resetTrigger.hoverTip = HullText.ResetTip(MaxHealth, Health, ResetCharges, ResetHealthBonus);
        // The disabled hover tip shows when the button can't be pressed, which for a broken drone
        // means no charges are left.
        resetTrigger.disabledHoverTip = disabled ? "No reset charges left: repair it with weed killer" : "Drone operational";
        var collider = resetTrigger.GetComponent<Collider>();
        if (collider != null)
        {
            // The collider follows only the disabled state, so a broken drone with no charges can
            // still be hovered to see that message.
            collider.enabled = disabled;
        }
    }

    // --- Logic and navigation ---

    private void OnSyncedNameChanged(FixedString64Bytes previous, FixedString64Bytes current)
    {
        // Used for both the behavior name and the lock holder name; a change to either only sets
        // stateChanged.
        stateChanged = true;
    }
}
