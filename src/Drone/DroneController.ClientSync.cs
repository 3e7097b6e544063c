/*
 * Keeps each player's view of the drone in step through Netcode RPCs. In the request-reply pairs,
 * a client calls a ServerRpc and the server answers only that sender with a targeted ClientRpc.
 * The server-side Send methods instead broadcast a ClientRpc that each client applies to its local
 * objects. The server tracks per-client state in historySentTo and lastResyncTimes, keeps the
 * bonusScrap list for replays, and mirrors the lock and active behaviour into network variables.
 * OnClientDisconnected clears the per-client entries.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.StatusLight;
using LCDrone.Cargo;

namespace LCDrone.Drone;

/// <summary>
/// The state machine of the drone. It handles the network synchronization of the lock and the
/// transform, and the commands of the terminal.
/// </summary>
public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
{
    /// <summary>
    /// Sent by a client to learn which target the ship monitor shows. The server replies to the
    /// sender alone through <see cref="MonitorTargetClientRpc"/>.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestMonitorTargetServerRpc(ServerRpcParams serverRpcParams = default)
    {
        // The sender's id picks the one client the reply is addressed to.
        ulong senderClientId = serverRpcParams.Receive.SenderClientId;
        ManualCameraRenderer? screen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;

        // Requests from the server's own client are ignored. An index outside radarTargets is also
        // dropped, so the lookup below cannot go out of range.
        if (!IsSpawned || senderClientId == NetworkManager.ServerClientId || screen == null ||
            screen.radarTargets == null || screen.targetTransformIndex < 0 ||
            screen.targetTransformIndex >= screen.radarTargets.Count)
        {
            return;
        }

        // Only the target's NetworkObjectId crosses the network, so a target without a
        // NetworkObject cannot be described to the client and is skipped.
        Transform? target = screen.radarTargets[screen.targetTransformIndex]?.transform;
        if (target == null || !target.TryGetComponent(out NetworkObject targetObject))
        {
            return;
        }

        MonitorTargetClientRpc(targetObject.NetworkObjectId, TargetClient(senderClientId));
    }

    [ClientRpc]
    private void MonitorTargetClientRpc(
        ulong targetObjectId,
        ClientRpcParams clientRpcParams = default)
    {
        ManualCameraRenderer? monitorScreen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        // The host is skipped because its screen already shows the target. An empty list is
        // rejected here, which also keeps targetCount below from being zero in the modulo.
        if (IsServer || monitorScreen == null || monitorScreen.radarTargets == null ||
            monitorScreen.radarTargets.Count == 0)
        {
            return;
        }

        // The client searches its own radarTargets for the matching NetworkObjectId rather than
        // reusing the server's index.
        int targetIndex = monitorScreen.radarTargets.FindIndex(entry => entry?.transform != null &&
            entry.transform.TryGetComponent(out NetworkObject networkObject) &&
            networkObject.NetworkObjectId == targetObjectId);

        // A negative index means this client has no such target; an equal index means the screen
        // already shows it.
        if (targetIndex < 0 || targetIndex == monitorScreen.targetTransformIndex)
        {
            return;
        }

        // Step one back so that switching forward lands on the target.
        int targetCount = monitorScreen.radarTargets.Count;
        // For example, with 5 targets and targetIndex 0 this gives (0 - 1 + 5) % 5 = 4, so the
        // forward switch wraps to 0. Adding targetCount keeps the left operand non-negative,
        // because C# % returns a negative result for a negative left operand.
        monitorScreen.targetTransformIndex = (targetIndex - 1 + targetCount) % targetCount;
        monitorScreen.SwitchRadarTargetForward(false);
    }

    /// <summary>
    /// Sent by a client to receive the mission log. The server replies with the log
    /// to the sender alone through <see cref="LogHistoryClientRpc"/>.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestLogHistoryServerRpc(ServerRpcParams serverRpcParams = default)
    {
        ulong senderClientId = serverRpcParams.Receive.SenderClientId;
        // HashSet.Add returns false for a client already served, so each connected client receives
        // the history once until OnClientDisconnected removes its id.
        if (!IsSpawned || senderClientId == NetworkManager.ServerClientId || !historySentTo.Add(senderClientId))
        {
            return;
        }

        ClientRpcParams target = TargetClient(senderClientId);
        // Splitting by HistoryBatchCharacters bounds the size of each RPC. The batches go out as
        // separate RPCs, in the order the splitter yields them.
        IEnumerable<DroneLogEntry[]> batches = DroneLogBuffer.SplitIntoBatches(
            logHistory.Entries,
            HistoryBatchCharacters);

        foreach (DroneLogEntry[] batch in batches)
        {
            DroneLogEntryMessage[] messages = batch.Select(
                entry => new DroneLogEntryMessage(entry)).ToArray();
            LogHistoryClientRpc(messages, target);
        }
    }

    [ClientRpc]
    private void LogHistoryClientRpc(
        DroneLogEntryMessage[]? entries,
        ClientRpcParams clientRpcParams = default)
    {
        // The server owns logHistory, so the host ignores the reply; a null array is also ignored.
        if (IsServer || entries == null)
        {
            return;
        }
        DroneLog.AddHistory(DroneId, entries.Select(entry => entry.ToEntry()));
    }

    /// <summary>
    /// Sent when a client learns that its drone may have stalled out of view.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestTransformResyncServerRpc(ServerRpcParams serverRpcParams = default)
    {
        // The resync only runs when this instance can commit the transform and it is in local
        // space; otherwise the request is silently dropped.
        if (!IsSpawned ||
            networkTransform == null ||
            !networkTransform.CanCommitToTransform ||
            !networkTransform.InLocalSpace)
        {
            return;
        }

        ulong senderClientId = serverRpcParams.Receive.SenderClientId;
        float now = Time.realtimeSinceStartup;
        // This allows one resync per sender per second. For example, a request at 10.0 s runs, one
        // at 10.6 s is ignored, and one at 11.1 s runs again.
        if (lastResyncTimes.TryGetValue(senderClientId, out float lastResyncTime) &&
            now - lastResyncTime < ResyncInterval)
        {
            return;
        }

        // The time is stored only when a resync actually runs, so ignored requests do not push
        // back the next allowed one.
        lastResyncTimes[senderClientId] = now;
        SyncTeleport();
    }

    [ClientRpc]
    private void EntranceAudioClientRpc(int entranceId, bool usedOutsideDoor)
    {
        NetworkManager? manager = NetworkManager;
        // The same guard opens each ClientRpc below: nothing runs unless the network is listening
        // and this process is a client or host.
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        try
        {
            EntranceTeleport? entrance = null;
            // The loop matches both the id and the side flag, because an id alone can match more
            // than one teleport. Each call scans every EntranceTeleport in the scene.
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (candidate.entranceId != entranceId || candidate.isEntranceToBuilding != usedOutsideDoor)
                {
                    continue;
                }
                entrance = candidate;
                break;
            }

            if (entrance == null) return;
            // The exit link is resolved on demand when it has not been set yet.
            if (entrance.exitScript == null) entrance.FindExitPoint();

            EntranceTeleport? exit = entrance.exitScript;

            // Noise is played at each end whose point exists, independently of the other end.
            if (entrance.entrancePoint != null)
            {
                PlayNoiseAt(DroneNoise.Event.Entrance, entrance.entrancePoint.position);
            }

            if (exit != null && exit.entrancePoint != null)
            {
                PlayNoiseAt(DroneNoise.Event.Entrance, exit.entrancePoint.position);
            }

            // The game's teleport audio plays only when both ends have an audio source.
            if (entrance.entrancePointAudio == null || exit == null || exit.entrancePointAudio == null)
            {
                return;
            }

            entrance.PlayAudioAtTeleportPositions();
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failing sound does not propagate out of
            // the RPC handler.
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't play the entrance sound: {ex.Message}");
        }
    }

    internal void SendCargoGrab(GrabbableObject item, int slot)
    {
        // Like the other Send methods, this does nothing unless this instance is the server and
        // the object is spawned.
        if (IsServer && IsSpawned)
        {
            CargoGrabClientRpc(item.NetworkObject, slot);
        }
    }

    internal void SendCargoDrop(GrabbableObject item, Vector3 target, bool inShip, bool inFactory)
    {
        if (IsServer && IsSpawned)
        {
            CargoDropClientRpc(item.NetworkObject, target, inShip, inFactory);
        }
    }

    internal void SendCargoRelease(GrabbableObject item)
    {
        if (IsServer && IsSpawned)
        {
            CargoReleaseClientRpc(item.NetworkObject);
        }
    }

    [ClientRpc]
    private void CargoGrabClientRpc(NetworkObjectReference item, int slot)
    {
        NetworkManager? manager = NetworkManager;
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        // The grab noise plays even when the item cannot be resolved; only the attach step is
        // skipped.
        if (TryGetCargoItem(item, "grab", out var grabbable))
        {
            cargoAnchors?.Attach(grabbable, slot);
        }
        PlayNoise(DroneNoise.Event.CargoGrab);
    }

    [ClientRpc]
    private void CargoDropClientRpc(
        NetworkObjectReference item,
        Vector3 target,
        bool inShip,
        bool inFactory)
    {
        NetworkManager? manager = NetworkManager;
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        if (TryGetCargoItem(item, "drop", out var grabbable))
        {
            cargoAnchors?.Detach(grabbable, target, inShip, inFactory);
        }
    }

    [ClientRpc]
    private void CargoReleaseClientRpc(NetworkObjectReference item)
    {
        NetworkManager? manager = NetworkManager;
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        if (TryGetCargoItem(item, "release", out var grabbable))
        {
            cargoAnchors?.Release(grabbable);
        }
    }

    private void SendScanPulse()
    {
        if (IsServer && IsSpawned)
        {
            // The position is read on the server when the pulse is sent, so every client plays it
            // at the same origin.
            ScanPulseClientRpc(transform.position);
        }
    }

    [ClientRpc]
    private void ScanPulseClientRpc(Vector3 origin)
    {
        NetworkManager? manager = NetworkManager;
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        SonarEffect.Play(origin, sonarMaterial, sonarHighlightMaterial);
    }

    internal void SendBonusScrap(GrabbableObject item, int value, int meshVariant, int materialVariant)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        // Entries whose object no longer resolves are pruned first, so the list keeps only live
        // items.
        bonusScrap.RemoveAll(entry => !entry.Item1.TryGet(out NetworkObject itemObject) || itemObject == null);
        bonusScrap.Add((item.NetworkObject, value, meshVariant, materialVariant));
        // The broadcast has no target, so it reaches every client. With addToLevelTotal true, each
        // receiver, host included, adds the value to its level total once.
        BonusScrapClientRpc(item.NetworkObject, value, meshVariant, materialVariant, true, default);
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestBonusScrapServerRpc(ServerRpcParams serverRpcParams = default)
    {
        ulong senderClientId = serverRpcParams.Receive.SenderClientId;
        if (!IsSpawned || senderClientId == NetworkManager.ServerClientId)
        {
            return;
        }

        // Pruning again drops items that despawned after they were added.
        bonusScrap.RemoveAll(entry => !entry.Item1.TryGet(out NetworkObject itemObject) || itemObject == null);
        ClientRpcParams target = TargetClient(senderClientId);
        foreach ((NetworkObjectReference item, int value, int meshVariant, int materialVariant) in bonusScrap)
        {
            // Replays pass false, so the asker updates only the item's value and looks, not its
            // level total.
            BonusScrapClientRpc(item, value, meshVariant, materialVariant, false, target);
        }
    }

    [ClientRpc]
    private void BonusScrapClientRpc(
        NetworkObjectReference item,
        int value,
        int meshVariant,
        int materialVariant,
        bool addToLevelTotal,
        ClientRpcParams clientRpcParams = default)
    {
        NetworkManager? manager = NetworkManager;
        if (manager is null || !manager.IsListening || (!manager.IsClient && !manager.IsHost))
        {
            return;
        }

        if (!TryGetCargoItem(item, "bonus scrap", out GrabbableObject? grabbable))
        {
            return;
        }
        // The value is set before the variants, so it still applies if the variant step throws.
        grabbable.SetScrapValue(value);

        Item? properties = grabbable.itemProperties;
        try
        {
            // A mesh or material index outside its variant array is skipped without a warning.
            if (properties != null && properties.meshVariants != null &&
                meshVariant >= 0 && meshVariant < properties.meshVariants.Length)
            {
                var meshFilter = grabbable.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    meshFilter.mesh = properties.meshVariants[meshVariant];
                }
            }

            if (properties != null && properties.materialVariants != null &&
                materialVariant >= 0 && materialVariant < properties.materialVariants.Length)
            {
                var meshRenderer = grabbable.GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    meshRenderer.sharedMaterial = properties.materialVariants[materialVariant];
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"[Drone {DroneId}] Couldn't apply the variant of bonus scrap {grabbable.name}: {ex}");
        }

        if (addToLevelTotal && RoundManager.Instance != null)
        {
            RoundManager.Instance.totalScrapValueInLevel += value;
        }
    }

    /// <summary>
    /// This returns false and logs a warning, labelled with what, when the reference does not
    /// resolve or the object has no GrabbableObject.
    /// </summary>
    private bool TryGetCargoItem(
        NetworkObjectReference reference,
        string what,
        [NotNullWhen(true)] out GrabbableObject? item)
    {
        item = null;
        if (reference.TryGet(out NetworkObject networkObject) && networkObject != null)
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

    private void SendLogLine(DroneLogLine line)
    {
        // When the drone is not spawned, the line goes only to LogLineLocally, and none of the
        // light, sound or history steps below run.
        if (!IsSpawned)
        {
            LogLineLocally(line);
            return;
        }

        // The tracker is advanced to the current time before it records the new line's kind.
        lightTracker.Advance(Time.time);
        lightTracker.OnLine(line.Kind);
        // Failed and Warning lines play the Error cue. So does a Done line whose text exactly
        // matches "No scrap to collect.", compared case-sensitively.
        if (line.Kind == DroneLogKind.Failed)
        {
            SendAudioCue(DroneAudio.Cue.Error, true, true);
        }
        else if (line.Kind == DroneLogKind.Warning ||
            (line.Kind == DroneLogKind.Done && line.Text == "No scrap to collect."))
        {
            SendAudioCue(DroneAudio.Cue.Error, true, true);
        }

        // A null text becomes an empty string before it is stored and sent.
        line = new DroneLogLine(line.Kind, line.Text ?? "");
        // The sequence number assigned by the history is sent along with the line.
        uint sequence = logHistory.Append(line);
        DroneLogClientRpc(sequence, line.Kind, line.Text);
    }

    /// <summary>
    /// Whether a player is using the ship terminal right now.
    /// </summary>
    private static bool IsShipTerminalInUse()
    {
        // Look the terminal up again only when the cached reference is gone.
        if (shipTerminal == null)
        {
            // Unity's == treats a destroyed object as null, so a destroyed terminal also triggers
            // a fresh search.
            shipTerminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        }

        // The terminal counts as in use if either its own flag or its placeable object's flag is
        // set.
        return shipTerminal != null && (shipTerminal.terminalInUse ||
            (shipTerminal.placeableObject != null && shipTerminal.placeableObject.inUse));
    }

    private static CommandSender GetSender(
        ulong clientId,
        bool fromCommandStation = false)
    {
        PlayerControllerB? player = GetPlayer(clientId);
        // A missing player or a blank username falls back to an id-based name, for example "Player
        // 3" for client 3. The name is then passed through the registry's Sanitize.
        string name = player != null && !string.IsNullOrWhiteSpace(player.playerUsername)
            ? player.playerUsername
            : $"Player {clientId}";
        return new CommandSender(
            clientId,
            DroneCommandRegistry.Sanitize(name),
            fromCommandStation);
    }

    private static PlayerControllerB? GetPlayer(ulong clientId)
    {
        return DronePlayers.GetPlayer(clientId);
    }

    private void CheckLockHolder()
    {
        if (core == null || !core.Lock.IsLocked)
        {
            return;
        }

        PlayerControllerB? holder = GetPlayer(core.Lock.HolderId);
        // A holder that cannot be found keeps the lock; only a holder found dead ends it, with
        // reason Died.
        if (holder != null && holder.isPlayerDead)
        {
            core.EndLock(LockEndReason.Died);
        }
    }

    private void OnClientDisconnected(ulong clientId)
    {
        // Nothing is cleaned up while the network is shutting down.
        if (disconnectSource != null && disconnectSource.ShutdownInProgress)
        {
            return;
        }

        // With its entries removed, a later request from the same id gets the history again and
        // starts with fresh rate limits.
        lastResyncTimes.Remove(clientId);
        lastCommandTimes.Remove(clientId);
        lastShotgunHitTimes.Remove(clientId);
        historySentTo.Remove(clientId);

        // The lock ends only when the departing client holds it.
        if (core != null && core.Lock.IsHeldBy(clientId))
        {
            core.EndLock(LockEndReason.Left);
        }
    }

    private void SyncLock()
    {
        if (core == null || !IsServer || !IsSpawned)
        {
            return;
        }

        // ulong.MaxValue stands for no holder.
        ulong holder = core.Lock.IsLocked ? core.Lock.HolderId : ulong.MaxValue;
        var name = new FixedString64Bytes();
        // The holder name is truncated so that it fits the fixed 64-byte string.
        name.CopyFromTruncated(core.Lock.HolderName);
        // Both network variables are written only when their value differs, so an unchanged lock
        // is not sent again.
        if (!lockHolderName.Value.Equals(name))
        {
            lockHolderName.Value = name;
        }

        if (lockHolder.Value != holder)
        {
            lockHolder.Value = holder;
        }
    }

    private void LogLineLocally(DroneLogLine line)
    {
        DroneLog.AddLocal(line.Kind, line.Text);
    }

    [ClientRpc]
    private void DroneLogClientRpc(uint sequence, DroneLogKind kind, string text) => DroneLog.AddShared(DroneId, sequence, kind, text);

    [ClientRpc]
    private void PrivateLineClientRpc(DroneLogKind kind, string text, ClientRpcParams clientRpcParams = default) => DroneLog.AddLocal(kind, text);

    private void SyncActiveBehaviorName()
    {
        if (core == null)
        {
            return;
        }

        string activeName = core.ActiveBehaviorName;
        // The comparison uses the full name cached in syncedBehaviorName, so the network variable
        // is written only when the behaviour changes, even if its truncated form would be the
        // same.
        if (activeName == syncedBehaviorName)
        {
            return;
        }

        syncedBehaviorName = activeName;
        var replicated = new FixedString64Bytes();
        replicated.CopyFromTruncated(activeName);
        activeBehaviorName.Value = replicated;
    }
}
