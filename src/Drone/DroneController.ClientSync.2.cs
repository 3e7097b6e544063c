using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GameNetcodeStuff;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.Mapping;
using LCDrone.Mapping;
using LCDrone.Navigation;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace LCDrone.Drone;

/// <summary>
/// The networked core of a drone.
///
/// The server runs the lock and the navigation; every client gets a copy of the state and the
/// effects. Movement itself is done by a NavMeshAgent on the server and synced with a
/// NetworkTransform.
/// </summary>
public partial class DroneController : NetworkBehaviour, IHittable
{
    /// <summary>
    /// Plays the entrance sounds at both sides of a door, for everyone.
    /// </summary>
    [ClientRpc]
    private void EntranceAudioClientRpc(int entranceId, bool usedOutsideDoor)
    {
        try
        {
            EntranceTeleport? entrance = null;
            foreach (var entry in FindObjectsOfType<EntranceTeleport>())
            {
                // Entrances on both sides of a door share an id, so the flag picks the side that
                // was actually used.
                if (entry.entranceId == entranceId && entry.isEntranceToBuilding == usedOutsideDoor)
                {
                    entrance = entry;
                    break;
                }
            }

            if (entrance == null)
            {
                return;
            }

            // The exit link may not be set yet on this client, so it is looked up on demand.
            if (entrance.exitScript == null)
            {
                entrance.FindExitPoint();
            }

            // Both sides of the door, even when the spot has no speaker of its own.
            var exit = entrance.exitScript;
            if (entrance.entrancePoint != null)
            {
                PlayNoiseAt(DroneNoise.Event.Entrance, entrance.entrancePoint.position);
            }

            if (exit != null && exit.entrancePoint != null)
            {
                PlayNoiseAt(DroneNoise.Event.Entrance, exit.entrancePoint.position);
            }

            // The door's own sound needs a speaker at both ends; the drone noises above still play
            // when one is missing.
            if (entrance.entrancePointAudio == null || exit == null || exit.entrancePointAudio == null)
            {
                return;
            }

            entrance.PlayAudioAtTeleportPositions();
        }
        catch (Exception e)
        {
            // A failure here only logs, so a broken door can't throw out of the RPC on any client.
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't play the entrance sound: {e.Message}");
        }
    }

    /// <summary>
    /// Fastening a carried item, drawn for everyone (see <see cref="CargoGrabClientRpc"/>).
    /// </summary>
    internal void SendCargoGrab(GrabbableObject item, int slot)
    {
        // Only the server sends these RPCs, and an RPC can't be sent before the object is spawned.
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        CargoGrabClientRpc(item.NetworkObject, slot);
    }

    /// <summary>
    /// Dropping a carried item, drawn for everyone (see <see cref="CargoDropClientRpc"/>).
    /// </summary>
    internal void SendCargoDrop(GrabbableObject item, Vector3 target, bool inShip, bool inFactory)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        CargoDropClientRpc(item.NetworkObject, target, inShip, inFactory);
    }

    /// <summary>
    /// The item leaves the drone, handed over (see <see cref="CargoReleaseClientRpc"/>).
    /// </summary>
    internal void SendCargoRelease(GrabbableObject item)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        CargoReleaseClientRpc(item.NetworkObject);
    }

    [ClientRpc]
    private void CargoGrabClientRpc(NetworkObjectReference item, int slot)
    {
        if (TryGetCargoItem(item, "grab", out var grabbed))
        {
            // After ReleaseCargo the anchors are null, and later cargo RPCs change nothing.
            cargoAnchors?.Attach(grabbed, slot);
        }

        // The grab noise plays even when the item couldn't be found.
        PlayNoise(DroneNoise.Event.CargoGrab);
    }

    [ClientRpc]
    private void CargoDropClientRpc(NetworkObjectReference item, Vector3 target, bool inShip, bool inFactory)
    {
        if (TryGetCargoItem(item, "drop", out var dropped))
        {
            cargoAnchors?.Detach(dropped, target, inShip, inFactory);
        }
    }

    [ClientRpc]
    private void CargoReleaseClientRpc(NetworkObjectReference item)
    {
        if (TryGetCargoItem(item, "release", out var released))
        {
            cargoAnchors?.Release(released);
        }
    }

    /// <summary>
    /// Tells everyone about a scanner sweep (see <see cref="ScanPulseClientRpc"/>).
    /// </summary>
    private void SendScanPulse()
    {
        if (IsServer && IsSpawned)
        {
            ScanPulseClientRpc(transform.position);
        }
    }

    /// <summary>
    /// Plays the sonar effect from the drone's position, for everyone.
    /// </summary>
    [ClientRpc]
    private void ScanPulseClientRpc(Vector3 origin)
    {
        SonarEffect.Play(origin, sonarMaterial, sonarHighlightMaterial);
    }

    /// <summary>
    /// Tells the clients the value and variants of a spawned piece of bonus scrap, and keeps it
    /// for clients that ask for it later.
    /// </summary>
    internal void SendBonusScrap(GrabbableObject item, int value, int meshVariant, int materialVariant)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        // Entries whose object no longer resolves are pruned first, so the list doesn't keep
        // despawned scrap.
        bonusScrap.RemoveAll(entry =>
            !entry.Object.TryGet(out var networkObject)
            || networkObject == null);

        bonusScrap.Add((item.NetworkObject, value, meshVariant, materialVariant));
        // Only this first announcement adds the value to the level total; replays pass false.
        BonusScrapClientRpc(item.NetworkObject, value, meshVariant, materialVariant, true);
    }

    /// <summary>
    /// A client asks for the bonus scrap that was announced before it could receive it.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestBonusScrapServerRpc(ServerRpcParams serverRpcParams = default)
    {
        var sender = serverRpcParams.Receive.SenderClientId;
        // Client id 0 is the host, which already applied every announcement as the server.
        if (!IsSpawned || sender == 0UL)
        {
            return;
        }

        bonusScrap.RemoveAll(entry =>
            !entry.Object.TryGet(out var networkObject)
            || networkObject == null);

        var target = TargetClient(sender);
        foreach (var (reference, value, meshVariant, materialVariant) in bonusScrap)
        {
            // Replays pass false, so a requesting client's level total is never raised by them.
            BonusScrapClientRpc(reference, value, meshVariant, materialVariant, false, target);
        }
    }

    /// <summary>
    /// Applies the value and variants of a piece of bonus scrap; <c>addToLevelTotal</c> adds the
    /// value to <c>totalScrapValueInLevel</c>.
    /// </summary>
    [ClientRpc]
    private void BonusScrapClientRpc(NetworkObjectReference item, int value, int meshVariant, int materialVariant, bool addToLevelTotal, ClientRpcParams clientRpcParams = default)
    {
        if (!TryGetCargoItem(item, "bonus scrap", out var grabbable))
        {
            return;
        }

        // The value is set before the variants, so a failing variant still leaves the right value.
        grabbable.SetScrapValue(value);
        var properties = grabbable.itemProperties;
        try
        {
            // The mesh variant belongs to the mesh, the material variant to the renderer.
            if (properties != null && properties.meshVariants != null && meshVariant >= 0 && meshVariant < properties.meshVariants.Length)
            {
                var meshFilter = grabbable.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    meshFilter.mesh = properties.meshVariants[meshVariant];
                }
            }

            if (properties != null && properties.materialVariants != null && materialVariant >= 0 && materialVariant < properties.materialVariants.Length)
            {
                var meshRenderer = grabbable.GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    meshRenderer.sharedMaterial = properties.materialVariants[materialVariant];
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't apply the variant of bonus scrap {grabbable.name}: {e}");
        }

        // The total stays unchanged when no RoundManager exists.
        if (addToLevelTotal && RoundManager.Instance != null)
        {
            RoundManager.Instance.totalScrapValueInLevel += value;
        }
    }

    /// <summary>
    /// The object an RPC refers to; <paramref name="what"/> names it in the warning.
    /// </summary>
    private bool TryGetCargoItem(NetworkObjectReference reference, string what, [NotNullWhen(true)] out GrabbableObject? item)
    {
        item = null;
        // TryGet fails when the object isn't spawned on this client, for example already
        // despawned.
        if (reference.TryGet(out var networkObject) && networkObject != null)
        {
            item = networkObject.GetComponent<GrabbableObject>();
        }

        if (item == null)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't find the item of a cargo {what}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds a line to the log history and syncs it to everyone; failures and warnings play the
    /// error cue.
    /// </summary>
    private void SendLogLine(DroneLogLine line)
    {
        // Before spawning there is no history or RPC, and no cue is played.
        if (!IsSpawned)
        {
            LogLineLocally(line);
            return;
        }

        if (line.Kind == DroneLogKind.Failed)
        {
            SendAudioCue(DroneAudio.Cue.Error, true, true);
        }
        else if (line.Kind == DroneLogKind.Warning ||
                 line.Kind == DroneLogKind.Done && line.Text == "No scrap to collect.")
        {
            SendAudioCue(DroneAudio.Cue.Error, true, true);
        }

        // Null text becomes empty, so neither the history nor the RPC carries null.
        line = new DroneLogLine(line.Kind, line.Text ?? string.Empty);
        var sequence = logHistory.Append(line);
        DroneLogClientRpc(sequence, line.Kind, line.Text);
    }

    /// <summary>
    /// Whether a player is using the ship's terminal.
    /// </summary>
    private static bool IsShipTerminalInUse()
    {
        // Unity's null check also treats a destroyed terminal as null, so a new scene's terminal
        // is found again.
        if (shipTerminal == null)
        {
            shipTerminal = FindObjectOfType<Terminal>();
        }

        // && binds tighter than ||: the placeable's inUse counts only when it exists.
        return shipTerminal != null
            && (shipTerminal.terminalInUse
                || shipTerminal.placeableObject != null && shipTerminal.placeableObject.inUse);
    }

    /// <summary>
    /// The sender of a command, named after the player's username.
    /// </summary>
    private static CommandSender GetSender(ulong clientId, bool fromCommandStation = false)
    {
        var player = GetPlayer(clientId);
        // A missing player or a blank username falls back to "Player <id>"; either name is then
        // sanitized.
        var name = player != null && !string.IsNullOrWhiteSpace(player.playerUsername)
            ? player.playerUsername
            : $"Player {clientId}";

        return new CommandSender(clientId, DroneCommandRegistry.Sanitize(name), fromCommandStation);
    }

    /// <summary>
    /// The spawned player object of a lobby client.
    /// </summary>
    private static PlayerControllerB? GetPlayer(ulong clientId)
    {
        return DronePlayers.GetPlayer(clientId);
    }

    /// <summary>
    /// Frees the drone if the player holding its lock died.
    /// </summary>
    private void CheckLockHolder()
    {
        if (core == null || !core.Lock.IsLocked)
        {
            return;
        }

        var player = GetPlayer(core.Lock.HolderId);
        // A holder whose player can't be found keeps the lock; only a found, dead player loses it.
        if (player != null && player.isPlayerDead)
        {
            core.EndLock(LockEndReason.Died);
        }
    }

    /// <summary>
    /// Clears a disconnected client's bookkeeping and frees the drone if that client held its lock.
    /// </summary>
    private void OnClientDisconnected(ulong clientId)
    {
        // Nothing to clean up while the network manager shuts down.
        if (disconnectSource != null && disconnectSource.ShutdownInProgress)
        {
            return;
        }

        // Per-client entries are dropped so the tables don't hold on to gone clients.
        lastResyncTimes.Remove(clientId);
        lastCommandTimes.Remove(clientId);
        lastShotgunHitTimes.Remove(clientId);
        historySentTo.Remove(clientId);

        if (core != null && core.Lock.IsHeldBy(clientId))
        {
            core.EndLock(LockEndReason.Left);
        }
    }

    /// <summary>
    /// Pushes the core's lock to the network state.
    /// </summary>
    private void SyncLock()
    {
        if (core == null || !IsServer || !IsSpawned)
        {
            return;
        }

        // ulong.MaxValue marks "no holder", since 0 is the host's own client id.
        var holderId = core.Lock.IsLocked ? core.Lock.HolderId : ulong.MaxValue;
        var name = new FixedString64Bytes();
        // The name is cut to what fits in 64 bytes.
        name.CopyFromTruncated(core.Lock.HolderName);
        if (!lockHolderName.Value.Equals(name))
        {
            // The name is written before the holder, so on the server a holder change already sees
            // the new name.
            lockHolderName.Value = name;
        }

        if (lockHolder.Value != holderId)
        {
            lockHolder.Value = holderId;
        }
    }

    private void LogLineLocally(DroneLogLine line)
    {
    }

    /// <summary>
    /// Pushes the behavior's display name to the clients whenever it changes.
    /// </summary>
    private void SyncActiveBehaviorName()
    {
        if (core == null)
        {
            return;
        }

        var name = core.ActiveBehaviorName;
        // Comparing with the cached string skips building and writing a fixed string on every
        // call.
        if (name == syncedBehaviorName)
        {
            return;
        }

        syncedBehaviorName = name;
        var value = new FixedString64Bytes();
        value.CopyFromTruncated(name);
        activeBehaviorName.Value = value;
    }

    /// <summary>
    /// Reparents the drone after the network state is up: into the ship while parented there,
    /// outside of it otherwise.
    /// </summary>
    private void ApplyInitialShipParenting()
    {
        var ship = GetShip();
        if (parentedToShip.Value && ship == null)
        {
            // Parent then resolves to null, and the server clears the flag below to match.
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't find the ship, the drone stays where it is.");
        }

        var parent = parentedToShip.Value ? ship : null;

        if (transform.parent != parent)
        {
            // worldPositionStays keeps the world pose, so the drone doesn't jump on reparenting.
            transform.SetParent(parent, true);
        }

        if (IsServer)
        {
            if (networkTransform != null)
            {
                // The synced coordinates must be in the parent's space, so local space follows the
                // parent.
                networkTransform.InLocalSpace = parent != null;
            }

            // Keeps the flag true to the actual parent, for example false when the ship was
            // missing.
            if (parentedToShip.Value != (parent != null))
            {
                parentedToShip.Value = parent != null;
            }
        }
    }

    /// <summary>
    /// The ship's elevator transform, if the round has one.
    /// </summary>
    private static Transform? GetShip()
    {
        var round = StartOfRound.Instance;
        return round != null && round.elevatorTransform != null ? round.elevatorTransform : null;
    }

    /// <summary>
    /// Reparents the drone into the ship or outside of it and syncs the change.
    /// </summary>
    internal bool SetParentedToShip(bool value)
    {
        if (!IsServer)
        {
            return false;
        }

        var ship = GetShip();
        if (value && ship == null)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't find the ship, the drone stays outside it.");
            return false;
        }

        var parent = value ? ship : null;

        if (transform.parent != parent)
        {
            transform.SetParent(parent, true);
        }

        // The synced space must switch together with the parent, or clients would read
        // ship-relative values as world values.
        if (networkTransform != null)
        {
            networkTransform.InLocalSpace = value;
        }

        if (parentedToShip.Value != value)
        {
            parentedToShip.Value = value;
        }

        return true;
    }

    /// <summary>
    /// The server marks whether the drone is on the ship.
    /// </summary>
    internal void SetOnShip(bool value)
    {
        if (IsServer && IsSpawned && onShip.Value != value)
        {
            onShip.Value = value;
        }
    }

    /// <summary>
    /// The server marks whether the drone is in the building.
    /// </summary>
    internal void SetInside(bool value)
    {
        if (IsServer && IsSpawned && isInside.Value != value)
        {
            isInside.Value = value;
        }
    }

    /// <summary>
    /// Snaps the client interpolation to the current pose.
    /// </summary>
    internal void SyncTeleport()
    {
        // Only the side that commits the transform may teleport it.
        if (!IsServer || !IsSpawned || networkTransform == null || !networkTransform.CanCommitToTransform)
        {
            return;
        }

        // The pose is passed in the same space the transform syncs in; scale is local in both
        // cases.
        if (networkTransform.InLocalSpace)
        {
            networkTransform.Teleport(
                transform.localPosition,
                transform.localRotation,
                transform.localScale);
        }
        else
        {
            networkTransform.Teleport(
                transform.position,
                transform.rotation,
                transform.localScale);
        }
    }

    /// <summary>
    /// Plays the sounds of both ends of an entrance door for everyone.
    /// </summary>
    internal void PlayEntranceAudio(int entranceId, bool usedOutsideDoor)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        EntranceAudioClientRpc(entranceId, usedOutsideDoor);
    }

    /// <summary>
    /// Puts the movement behavior on the agent; a prefab without one just stays put.
    /// </summary>
    private void CreateNavigator(NavMeshAgent agent)
    {
        if (core == null)
        {
            return;
        }

        // A prefab without an agent leaves the core with no navigator, so the drone stays put.
        if (agent == null)
        {
            Plugin.Logger.LogError("The drone prefab has no NavMeshAgent, the drone can't move.");
            return;
        }

        try
        {
            navigator = new DroneNavigator(this, agent);
            // The navigator serves as both the core's navigator and its steering.
            core.Navigator = navigator;
            core.Steering = navigator;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Failed to set up the navigation, the drone can't move: {e}");
            navigator = null;
        }
    }

    /// <summary>
    /// Detaches the movement behavior from the core and disposes it.
    /// </summary>
    private void DisposeNavigator()
    {
        if (navigator == null)
        {
            return;
        }

        // The core lets go first, so it never holds a disposed navigator.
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

        // Cleared even when Dispose threw, so a second call doesn't dispose it again.
        navigator = null;
    }

    /// <summary>
    /// A navigation error, logged once per message and drone.
    /// </summary>
    private void LogNavigatorError(Exception e)
    {
        LogServerError("Navigation", e);
    }

    private void LogServerError(string part, Exception e)
    {
        // The key is part, exception type and message; a message with changing numbers logs each
        // time.
        if (loggedNavigatorErrors.Add(part + e.GetType().FullName + e.Message))
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] {part} threw an exception: {e}");
        }
    }

    /// <summary>
    /// Drops everything the cargo bay carries.
    /// </summary>
    private void ReleaseCargo()
    {
        // The cargo reference is cleared first, even when there are no anchors or dropping fails.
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

        // Cleared even after a failed drop; later cargo RPCs then change nothing.
        cargoAnchors = null;
    }

    /// <summary>
    /// The host published a different map fingerprint; compares it with ours.
    /// </summary>
    private void OnHostFingerprintChanged(ulong previous, ulong current)
    {
        CheckMapFingerprints();
    }

    /// <summary>
    /// The local map changed; the host publishes its fingerprints, a client compares them with
    /// the host's.
    /// </summary>
    private void OnLocalMapChanged()
    {
        // Any map event, clearing included, makes the host publish again; a cleared map publishes
        // 0.
        if (IsServer)
        {
            PublishMapFingerprints();
        }
        else
        {
            CheckMapFingerprints();
        }
    }

    /// <summary>
    /// Publishes both maps' fingerprints for the clients to compare.
    /// </summary>
    private void PublishMapFingerprints()
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        var interior = MapService.Map;
        // 0 stands for "no map", which the check skips.
        var interiorFingerprint = interior != null ? interior.FingerprintValue : 0UL;
        var outsideFingerprint = MapService.OutsideFingerprint;

        if (hostInteriorFingerprint.Value != interiorFingerprint)
        {
            hostInteriorFingerprint.Value = interiorFingerprint;
        }

        if (hostOutsideFingerprint.Value != outsideFingerprint)
        {
            hostOutsideFingerprint.Value = outsideFingerprint;
        }
    }

    /// <summary>
    /// A client compares the host's map fingerprints with its own and warns when they differ.
    /// </summary>
    private void CheckMapFingerprints()
    {
        // The host's fingerprints are the reference, so only clients compare.
        if (IsServer)
        {
            return;
        }

        var interior = MapService.Map;
        CheckMapFingerprint(ref lastInteriorCheck, "interior", "interior", "room numbers",
            hostInteriorFingerprint.Value, interior != null ? interior.FingerprintValue : 0UL);
        CheckMapFingerprint(ref lastOutsideCheck, "outside", "moon", "outside targets",
            hostOutsideFingerprint.Value, MapService.OutsideFingerprint);
        // The labels refresh after every check, whether or not a warning was logged.
        MapLabels.RefreshVisibility();
    }

    /// <param name="lastCheck">The host and local fingerprints that were compared the last time,
    ///   per map.</param>
    /// <param name="mapName">The map type, in the warning.</param>
    /// <param name="contentName">The content type, in the warning.</param>
    /// <param name="affected">The decisions that depend on the map's content, in the warning.</param>
    /// <param name="host">The host's fingerprint.</param>
    /// <param name="local">This client's fingerprint.</param>
    private static void CheckMapFingerprint(ref (ulong Host, ulong Local) lastCheck, string mapName,
        string contentName, string affected, ulong host, ulong local)
    {
        // With either side unknown the record is reset, so the pair is checked again once both are
        // known.
        if (host == 0UL || local == 0UL)
        {
            lastCheck = default;
            return;
        }

        // Each host/local pair is checked once, so repeated events don't repeat the warning.
        if (lastCheck.Host == host && lastCheck.Local == local)
        {
            return;
        }

        // The pair is recorded before the equality test, so matching pairs aren't rechecked
        // either.
        lastCheck = (host, local);
        if (host == local)
        {
            return;
        }

        Plugin.Logger.LogWarning(
            $"Your {mapName} map differs from the host's (different mod or {contentName} versions?); drone {affected} may not match. Host fingerprint {MapFingerprint.ToHex(host)}, yours {MapFingerprint.ToHex(local)}.");
    }

    /// <summary>
    /// MapService's events are static; a handler left on them would outlive this drone.
    /// </summary>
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
        // One handler serves both name variables.
        activeBehaviorName.OnValueChanged -= OnSyncedNameChanged;
        lockHolder.OnValueChanged -= OnLockHolderChanged;
        lockHolderName.OnValueChanged -= OnSyncedNameChanged;
        // Unsubscribes from the manager it subscribed to, then forgets it, so a second call leaves
        // it alone.
        if (disconnectSource != null)
        {
            disconnectSource.OnClientDisconnectCallback -= OnClientDisconnected;
            disconnectSource = null;
        }
        hostInteriorFingerprint.OnValueChanged -= OnHostFingerprintChanged;
        // Both fingerprints share one handler, which rechecks both maps.
        hostOutsideFingerprint.OnValueChanged -= OnHostFingerprintChanged;
        MapService.MapBuilt -= OnLocalMapChanged;
        MapService.OutsideTargetsBuilt -= OnLocalMapChanged;
        MapService.MapCleared -= OnLocalMapChanged;
    }
}
