using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.Hull;
using LCDrone.Core.Modules;
using LCDrone.Core.Upgrades;
using LCDrone.TerminalScreen;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone
{
    public partial class DroneController : NetworkBehaviour, IHittable
    {
        /// <summary>
        /// Runs the module side effects once a drone's save has been restored and
        /// pulls the restored values onto the network variables.
        /// The dock is also the place that catches a save written before a module
        /// left the catalog: whatever the new catalog rejects is put back in the
        /// stock instead of silently disappearing.
        /// </summary>
        internal void SyncModulesFromServer()
        {
            if (!IsServer) // clients only ever observe the synced values below
            {
                return;
            }

            bool enabled = Plugin.BoundConfig.ModulesEnabled.Value;
            if (core != null && ModuleActions.Settle(core, moduleLayout, DroneFleetSave.ModuleStock, enabled).Count > 0)
            {
                DroneFleetSave.UpdateModuleStock(); // a saved module left the catalog: its refund went back into the stock
            }

            // With modules off in the config, clients are sent 0, whatever moduleLayout holds.
            ulong packed = enabled ? moduleLayout.Pack() : 0UL;
            if (installedModules.Value != packed)
            {
                installedModules.Value = packed;
            }

            // Retired save flags must not keep the lamp on or the turret armed.
            if (lampOn.Value && core?.Modules.Get("lamp") == null)
            {
                lampOn.Value = false;
            }

            if (turretArmed.Value && core?.Modules.Get("turret") == null)
            {
                turretArmed.Value = false;
            }

            // Likewise a saved turret load without the turret module: its rounds
            // go back into the ship's stock.
            if (turretAmmo.Value > 0 && !moduleLayout.Contains(ModuleCatalog.Turret))
            {
                // The rounds are returned before the count is zeroed; otherwise they would be
                // lost.
                DroneFleetSave.AmmoStock.Return(turretAmmo.Value);
                turretAmmo.Value = 0;
                DroneFleetSave.UpdateModuleStock();
            }

            // Before spawn, during a restore, the fleet save isn't written back.
            if (IsSpawned)
            {
                DroneFleetSave.UpdateOwned(this);
            }
        }

        private void ReturnDisplacedModules(List<ModuleDefinition> displaced)
        {
            foreach (ModuleDefinition module in displaced)
            {
                // Add fails when the ship's stock of that module is full, and the module is then
                // gone.
                if (DroneFleetSave.ModuleStock.Add(module))
                {
                    Plugin.Logger.LogWarning($"[Drone {DroneId}] Saved module '{module.Id}' doesn't fit its slot; it was put back in the ship's stock.");
                }
                else
                {
                    Plugin.Logger.LogError($"[Drone {DroneId}] Saved module '{module.Id}' doesn't fit its slot and the ship's stock of it is full; it is lost.");
                }
            }

            // The stock is updated once after the loop and only when something was displaced, even
            // if every Add failed.
            if (displaced.Count > 0)
            {
                DroneFleetSave.UpdateModuleStock();
            }
        }

        /// <summary>
        /// Server only. Copies the hull onto the network variables, writing each only when it
        /// differs. A disabled hull also forces the lamp off and the turret disarmed.
        /// </summary>
        private void SyncHull()
        {
            if (!IsServer || hull == null)
            {
                return;
            }

            if (maxHealth.Value != hull.MaxHealth)
            {
                maxHealth.Value = hull.MaxHealth;
            }

            if (health.Value != hull.Health)
            {
                health.Value = hull.Health;
            }

            if (resetCharges.Value != hull.ResetCharges)
            {
                resetCharges.Value = hull.ResetCharges;
            }

            if (disabled.Value != hull.Disabled)
            {
                disabled.Value = hull.Disabled;
            }

            // A disabled drone keeps no light on.
            if (hull.Disabled && lampOn.Value)
            {
                lampOn.Value = false;
            }

            if (hull.Disabled && turretArmed.Value)
            {
                turretArmed.Value = false; // a disabled drone doesn't engage
            }

            if (IsSpawned)
            {
                DroneFleetSave.UpdateOwned(this);
            }
        }

        internal bool ApplyBoughtUpgradeFromServer(UpgradeDefinition definition, int level)
        {
            // The requested level must be exactly one above the current one. At level 2, only
            // level 3 is accepted, and a repeated request for 3 fails because the level is then
            // already 3. This returns false on clients, before spawn, or without a hull.
            if (!IsServer || !IsSpawned || hull == null || upgrades.GetLevel(definition) != level - 1 || !upgrades.SetLevel(definition, level))
            {
                return false;
            }

            ApplyUpgradeStats(true);
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Upgraded {definition.Id} to level {level}.");
            return true;
        }

        /// <summary>Start a fall from the drone's current spot.</summary>
        private void StartFall()
        {
            falling = true;
            fallSpeed = 0f;
            fallenDistance = 0f;
        }

        /// <summary>
        /// Ground check, fall start and the per-frame descent of a disabled drone.
        /// </summary>
        private void UpdateFall()
        {
            // A towed drone is carried, so it never falls on its own.
            if (!IsDisabled || !IsSpawned || IsTowed)
            {
                return;
            }

            if (!falling)
            {
                // After a give-up, no new fall is tried. While riding an elevator, the elevator
                // moves the drone instead.
                if (fallGaveUp || Time.time < nextGroundCheck || (navigator != null && navigator.IsRidingElevator))
                {
                    return;
                }

                // While resting, the ground is probed at most twice a second.
                nextGroundCheck = Time.time + 0.5f;
                // FindGroundY already includes GroundClearance. A result within 0.15 of the
                // current height counts as resting. When nothing lies within 0.75 below, the
                // result is negative infinity and a fall starts.
                if (FindGroundY(0.75f) >= transform.position.y - 0.15f)
                {
                    return; // down on the floor already
                }

                StartFall();
            }

            // Speed is capped at 20 m/s. At 60 frames per second that is about 0.33 m per frame.
            fallSpeed = Mathf.Min(20f, fallSpeed + FallAcceleration * Time.deltaTime);
            float drop = fallSpeed * Time.deltaTime;
            float ground = FindGroundY(drop + GroundClearance + CommandInterval);
            Vector3 position = transform.position;

            // If this frame's drop would pass the ground, the drone snaps onto it instead of
            // sinking through. A negative-infinity ground never passes this test, so the fall
            // simply continues.
            if (ground >= position.y - drop)
            {
                transform.position = new Vector3(position.x, ground, position.z);
                falling = false;
                fallSpeed = 0f;
                nextGroundCheck = Time.time + 0.5f;
            }
            else
            {
                fallenDistance += drop;
                // MaxFallDistance bounds the whole fall, not a single frame.
                if (fallenDistance >= MaxFallDistance)
                {
                    fallenDistance -= drop;
                    GiveUpFalling();
                    return;
                }

                transform.position += Vector3.down * drop;
            }

            // This runs after either branch. The give-up path returns early, but GiveUpFalling
            // applies its own offset.
            navigator?.AdjustDisabledElevatorOffset(transform.position - position); // keep the elevator offset in step with the move
        }

        /// <summary>
        /// Nothing answered within <see cref="MaxFallDistance"/>: the drone gives up
        /// dropping instead of falling forever. The height already fallen is put
        /// back, so the drone stays where the fall began.
        /// </summary>
        private void GiveUpFalling()
        {
            Vector3 before = transform.position;
            transform.position += Vector3.up * fallenDistance;
            navigator?.AdjustDisabledElevatorOffset(transform.position - before);
            falling = false;
            fallSpeed = 0f;
            fallGaveUp = true; // no new fall is started after giving up
            SyncTeleport();
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Found no ground within {MaxFallDistance:0} m below the disabled drone, it stays where the fall began.");
            fallenDistance = 0f;
        }

        /// <summary>World height of whatever normal game object is beneath the drone,
        /// or negative infinity; callers treat that as "nothing to land on".</summary>
        private float FindGroundY(float maxDistance) => FindGroundY(transform.position, maxDistance);

        /// <summary>
        /// Height of the highest surface under <paramref name="position"/> within
        /// <paramref name="maxDistance"/> that is no more than
        /// <see cref="SinkTolerance"/> above it, or negative infinity for "none".
        /// Triggers, the drone itself, players, enemies, items and non-kinematic
        /// rigidbodies don't count as ground.
        /// </summary>
        private float FindGroundY(Vector3 position, float maxDistance)
        {
            // Cast from just above the drone, not its root, which can be set a
            // little below the floor by the transform sync.
            Vector3 from = position + (Vector3.up * 0.1f);
            // RaycastNonAlloc returns at most fallHits.Length hits and in no set order, so the
            // loop below keeps the highest qualifying hit rather than the first one.
            int count = Physics.RaycastNonAlloc(from, Vector3.down, fallHits, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;

            for (int i = 0; i < count; i++)
            {
                Collider collider = fallHits[i].collider;
                if (collider == null || collider.transform.IsChildOf(transform) ||
                    collider.GetComponentInParent<DroneController>() != null ||
                    collider.GetComponentInParent<PlayerControllerB>() != null ||
                    collider.GetComponentInParent<EnemyAI>() != null ||
                    collider.GetComponentInParent<GrabbableObject>() != null)
                {
                    continue; // never stand on itself, or on a player / enemy / held item that happens to be underfoot
                }

                // Something pushed around by physics isn't a floor to land on.
                if (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic)
                {
                    continue;
                }

                float groundY = fallHits[i].point.y + GroundClearance;
                // A hit can sit up to 0.1 above the drone (the cast start), and GroundClearance
                // lifts it further. SinkTolerance caps how far above the drone a landing height
                // may be. The result stays negative infinity when nothing qualifies.
                if (groundY <= position.y + SinkTolerance && groundY > best)
                {
                    best = groundY;
                }
            }

            return best;
        }

        /// <summary>
        /// A drone command submitted by any player. <paramref name="fromCommandStation"/>
        /// says whether it came from an operator's interface at the command station.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SubmitCommandServerRpc(string line, bool fromCommandStation, ServerRpcParams serverRpcParams = default)
        {
            if (core == null)
            {
                return;
            }

            ulong senderId = serverRpcParams.Receive.SenderClientId;

            // A disabled drone refuses everything but read-only commands and the
            // answer to a pending confirmation question.
            if (IsDisabled && !IsDisabledReadOnlyCommand(line) &&
                !(core.UpgradePrompt.IsWaiting && IsAnswer(line)))
            {
                SendPrivateLine(senderId, DroneLogKind.Error, $"Drone {DroneId} is disabled.");
                return;
            }

            // Over-long or null lines are dropped with only a server log. The sender gets no
            // reply.
            if (line == null || line.Length > MaxCommandLength)
            {
                Plugin.Logger.LogWarning($"Ignored an invalid drone command from client {senderId}.");
                return;
            }

            // The rate check comes after validation, so a dropped invalid line doesn't use up the
            // sender's slot.
            if (!CheckCommandRate(senderId))
            {
                return;
            }

            line = DroneCommandRegistry.Sanitize(line).Trim();
            // A sender counts as at the command station if the request says so or if
            // CommandStation lists them as an operator.
            CommandOutcome outcome = core.SubmitCommand(line, GetSender(senderId, fromCommandStation || CommandStation.HasOperator(senderId)));
            // The hull part of "status" comes from the synced values here, after the core's own
            // answer.
            if (string.Equals(line, "status", System.StringComparison.OrdinalIgnoreCase))
            {
                core.Report(HullText.StatusLine(health.Value, maxHealth.Value, resetCharges.Value, IsDisabled, MaxResetCharges));
            }
            // A read-only command's cue is neither heard by enemies nor in the world.
            DroneAudio.Cue? cue = CueForCommand(outcome);
            if (cue.HasValue)
            {
                bool readOnly = outcome.Command != null && outcome.Command.ReadOnly;
                SendAudioCue(cue.Value, audibleToEnemies: !readOnly, worldSound: !readOnly);
            }
            // A command may have started or ended a behavior, so its name is re-synced.
            SyncActiveBehaviorName();
        }

        /// <summary>
        /// How a finished command sounds: the refusal buzz when the drone didn't
        /// take it, the cancel cue when it interrupted or stopped something, the
        /// confirmation beep otherwise. No cue when a line after the command failed.
        /// </summary>
        private static DroneAudio.Cue? CueForCommand(CommandOutcome outcome)
        {
            bool sentByPlayer = false;
            bool canceled = false;
            foreach (DroneLogLine line in outcome.Lines)
            {
                if (line.Kind == DroneLogKind.Command)
                {
                    sentByPlayer = true; // only lines after the command's own echo count
                    continue;
                }

                if (!sentByPlayer)
                {
                    continue;
                }

                if (line.Kind == DroneLogKind.Failed)
                {
                    // A Failed line after the echo mutes the cue entirely, even for a command that
                    // wasn't accepted.
                    return null;
                }

                canceled |= line.Kind == DroneLogKind.Interrupted || line.Kind == DroneLogKind.Stopped;
            }

            // A refusal takes precedence over any interrupt or stop seen in the lines.
            return !outcome.Accepted ? DroneAudio.Cue.Error
                : canceled ? DroneAudio.Cue.Cancel
                : DroneAudio.Cue.Confirm;
        }

        /// <summary>
        /// Sends a feedback cue from the drone, server-side, to every client.
        /// Confirmation, cancel and error cues are held briefly; of those queued
        /// meanwhile only the most final one (error above cancel above
        /// confirmation) goes out.
        /// </summary>
        private void SendAudioCue(DroneAudio.Cue cue, bool audibleToEnemies = true, bool worldSound = true)
        {
            if (IsServer && IsSpawned)
            {
                // Other cues are not held and go straight to every client.
                if (cue == DroneAudio.Cue.Confirm || cue == DroneAudio.Cue.Cancel || cue == DroneAudio.Cue.Error)
                {
                    if (pendingCommandCue.HasValue)
                    {
                        // A cue of equal or lower priority is dropped. The due time is set only by
                        // the first held cue, so a stronger cue arriving later replaces the held
                        // one without delaying it. Example: Confirm at t = 10.00 is due at 10.15;
                        // an Error at 10.05 replaces it and still goes out at 10.15.
                        if (CommandCuePriority(cue) <= CommandCuePriority(pendingCommandCue.Value))
                        {
                            return;
                        }
                    }
                    else
                    {
                        pendingCommandCueDue = Time.time + 0.15f;
                    }

                    pendingCommandCue = cue;
                    // The enemy and world flags travel with the winning cue, not with the first
                    // one held.
                    pendingCueAudibleToEnemies = audibleToEnemies;
                    pendingCueWorldSound = worldSound;
                    return;
                }

                AudioCueClientRpc((byte)cue, audibleToEnemies, worldSound);
            }
        }

        private static int CommandCuePriority(DroneAudio.Cue cue)
        {
            switch (cue)
            {
                case DroneAudio.Cue.Error: return 3;
                case DroneAudio.Cue.Cancel: return 2;
                default: return 1;
            }
        }

        /// <summary>Sends a held command cue once it is due.</summary>
        private void FlushPendingCommandCue()
        {
            if (!pendingCommandCue.HasValue || Time.time < pendingCommandCueDue)
            {
                return;
            }

            DroneAudio.Cue cue = pendingCommandCue.Value;
            // The held cue is cleared before the spawn check, so a cue held while the drone
            // despawns is discarded, not sent later.
            pendingCommandCue = null;
            if (IsServer && IsSpawned)
            {
                AudioCueClientRpc((byte)cue, pendingCueAudibleToEnemies, pendingCueWorldSound);
            }
        }

        [ClientRpc]
        private void AudioCueClientRpc(byte cue, bool audibleToEnemies, bool worldSound)
        {
            audio?.Play((DroneAudio.Cue)cue, worldSound);
            // Played on every client, the host included, at that client's view of the drone's
            // position.
            if (audibleToEnemies)
            {
                PlayNoise(DroneNoise.ForCue((DroneAudio.Cue)cue));
            }
        }

        /// <summary>
        /// Sends a situational noise from the drone's position to every client.
        /// </summary>
        internal void SendNoise(DroneNoise.Event noise)
        {
            if (IsServer && IsSpawned)
            {
                NoiseClientRpc((byte)noise);
            }
        }

        [ClientRpc]
        private void NoiseClientRpc(byte noise)
        {
            // Where the noise is heard is decided here, not on the sending end,
            // so each client carries the drone's position at the time it hears
            // the cue rather than where the drone was on the server.
            PlayNoise((DroneNoise.Event)noise);
        }

        private void PlayNoise(DroneNoise.Event noise)
        {
            PlayNoiseAt(noise, transform.position);
        }

        private void PlayNoiseAt(DroneNoise.Event noise, Vector3 position)
        {
            DroneNoise.Play(noise, position, IsInsideClosedShip(), DroneId);
        }

        /// <summary>
        /// True when the hangar doors are closed and this drone is parented to the
        /// ship or sits inside the ship room's bounds.
        /// </summary>
        private bool IsInsideClosedShip()
        {
            StartOfRound round = StartOfRound.Instance;
            // Open doors, or no round at all, count as outside.
            if (round == null || !round.hangarDoorsClosed)
            {
                return false;
            }

            if (IsParentedToShip)
            {
                return true; // docked aboard: the bay doors are shut
            }

            // Otherwise, inside the ship room's bounds.
            if (round.shipInnerRoomBounds != null)
            {
                // Collider.bounds is the world-space box of the room's collider.
                return round.shipInnerRoomBounds.bounds.Contains(transform.position);
            }
            return false;
        }

        /// <summary>A "hover" noise every two seconds while an enabled drone is
        /// moving along an active route.</summary>
        private void UpdateHoverNoise()
        {
            if (IsDisabled || navigator == null || !navigator.HasActiveRoute || !navigator.IsMoving ||
                Time.time < nextHoverNoise)
            {
                return;
            }

            // At most one hover noise per 2 s. A drone moving for 7 s makes about four.
            nextHoverNoise = Time.time + 2f;
            SendNoise(DroneNoise.Event.Hover);
        }

        // === Lock and current terminal ==========================================

        /// <summary>
        /// A terminal takes this drone: the lock moves over and the drone is
        /// current there.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SelectServerRpc(bool focusShipMonitor, ServerRpcParams serverRpcParams = default)
        {
            ulong senderId = serverRpcParams.Receive.SenderClientId;
            if (core == null || !CheckCommandRate(senderId))
            {
                return;
            }

            // Every other spawned drone's core, for the lock rules.
            var others = new List<DroneCore>();
            foreach (DroneController drone in DroneRegistry.All)
            {
                if (drone != null && drone != this && drone.core != null)
                {
                    others.Add(drone.core);
                }
            }

            // Selection is never treated as coming from the command station.
            CommandSender sender = GetSender(senderId, false);
            LockResult result = core.Select(sender, others);
            // Every result other than LockedByOther counts as taking the drone.
            bool accepted = result != LockResult.LockedByOther;
            SelectReplyClientRpc(accepted, focusShipMonitor,
                accepted ? "" : DroneLock.FormatLockedBy(DroneId, core.Lock.HolderName),
                TargetClient(senderId));
        }

        /// <summary>
        /// The answer to a selection: this client makes the drone current, or gets
        /// the reason it couldn't. On request the ship monitor also switches to the
        /// drone's blip.
        /// </summary>
        [ClientRpc]
        private void SelectReplyClientRpc(bool accepted, bool focusShipMonitor, string message, ClientRpcParams clientRpcParams = default)
        {
            if (accepted)
            {
                DroneSelection.Select(DroneId);
                if (focusShipMonitor)
                {
                    SwitchShipMonitorToThis();
                }
            }
            else
            {
                DroneLog.AddLocal(DroneLogKind.Error, message ?? "");
                audio?.PlayTerminalError();
            }
        }

        /// <summary>
        /// Points the ship monitor's camera at this drone's blip.
        /// </summary>
        private void SwitchShipMonitorToThis()
        {
            StartOfRound round = StartOfRound.Instance;
            ManualCameraRenderer monitor = round != null ? round.mapScreen : null;
            if (monitor == null || monitor.radarTargets == null)
            {
                return;
            }

            int index = FindRadarTargetIndex(monitor);
            if (index < 0)
            {
                return;
            }

            monitor.SwitchRadarTargetAndSync(index);
        }

        internal int FindRadarTargetIndex(ManualCameraRenderer monitor)
        {
            Transform droneTransform = transform;
            // Returns -1 when the monitor has no target list or this drone's transform isn't in
            // it.
            return monitor.radarTargets?.FindIndex(target => (target != null ? target.transform : null) == droneTransform) ?? -1;
        }

        /// <summary>
        /// A terminal releases its lock on this drone.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ReleaseServerRpc(ServerRpcParams serverRpcParams = default)
        {
            ulong senderId = serverRpcParams.Receive.SenderClientId;
            if (core == null || !CheckCommandRate(senderId))
            {
                return;
            }

            // Release returns false when the sender doesn't hold the lock.
            if (!core.Release(GetSender(senderId, false)))
            {
                SendPrivateLine(senderId, DroneLogKind.Info, $"You don't control drone {DroneId}.");
            }
        }

        /// <summary>
        /// Sends one log line to a single client. A drone that despawned between
        /// a request arriving and the reply wouldn't have a connection to send
        /// through, so a stale request is just dropped.
        /// </summary>
        private void SendPrivateLine(ulong clientId, DroneLogKind kind, string text)
        {
            if (!IsSpawned)
            {
                // Skipping here avoids sending through a despawned object.
                return;
            }

            PrivateLineClientRpc(kind, text, TargetClient(clientId));
        }

        /// <summary>Targets a ClientRpc at one client, not at every observer.</summary>
        private static ClientRpcParams TargetClient(ulong clientId)
        {
            // A fresh array each call, naming only this client.
            return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } } };
        }

        /// <summary>
        /// Per-client rate limit on requests; a sender that is too fast is told so.
        /// </summary>
        private bool CheckCommandRate(ulong senderId)
        {
            // Real time since startup is unaffected by Time.timeScale. One timestamp per sender is
            // shared by submit, select and release on this drone.
            float now = Time.realtimeSinceStartup;
            if (lastCommandTimes.TryGetValue(senderId, out float lastTime) && now - lastTime < CommandInterval)
            {
                SendPrivateLine(senderId, DroneLogKind.Error, "Too many commands, slow down.");
                // A rejected request doesn't refresh the timestamp, so the wait counts from the
                // last accepted one.
                return false;
            }

            lastCommandTimes[senderId] = now;
            return true;
        }

        /// <summary>
        /// What a disabled drone still answers: status, module, cargo and room
        /// listings, and upgrades.
        /// </summary>
        private static bool IsDisabledReadOnlyCommand(string line)
        {
            // Compared against the raw line. The "upgrade " prefix also covers buying, which the
            // pending yes/no then confirms.
            return string.Equals(line, "status", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(line, "modules", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(line, "module", System.StringComparison.OrdinalIgnoreCase)
                || (line != null && line.StartsWith("module ", System.StringComparison.OrdinalIgnoreCase))
                || (line != null && line.StartsWith("modules ", System.StringComparison.OrdinalIgnoreCase))
                || string.Equals(line, "cargo", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(line, "rooms", System.StringComparison.OrdinalIgnoreCase)
                // Upgrade info, and buying upgrades, stay possible on a disabled drone.
                || string.Equals(line, "upgrades", System.StringComparison.OrdinalIgnoreCase)
                || (line != null && line.StartsWith("upgrade ", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The yes/no a cost-gated command asks with (upgrades), recognized
        /// anywhere a pending question is answered, disabled drone included.
        /// </summary>
        private static bool IsAnswer(string line)
        {
            // Null counts as empty. Surrounding spaces are ignored, unlike the read-only check.
            string trimmed = (line ?? "").Trim();
            return string.Equals(trimmed, "yes", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "no", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "y", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "n", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A joining client's request for the log history, answered with this
        /// drone's buffered entries in batches. Sent once per client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestLogHistoryServerRpc(ServerRpcParams serverRpcParams = default)
        {
            ulong senderId = serverRpcParams.Receive.SenderClientId;

            // Client 0 is the server itself, which already holds the log. A second request from
            // the same client is ignored because Add returns false.
            if (!IsSpawned || senderId == 0 || !historySentTo.Add(senderId))
            {
                return;
            }

            ClientRpcParams target = TargetClient(senderId);
            // Each batch is bounded by HistoryBatchCharacters, so the history goes out as several
            // messages rather than one.
            IReadOnlyList<DroneLogEntry[]> batches = DroneLogBuffer.SplitIntoBatches(logHistory.Entries, HistoryBatchCharacters);
            foreach (DroneLogEntry[] batch in batches)
            {
                LogHistoryClientRpc(batch.Select(entry => new DroneLogEntryMessage(entry)).ToArray(), target);
            }
        }

        [ClientRpc]
        private void LogHistoryClientRpc(DroneLogEntryMessage[] entries, ClientRpcParams clientRpcParams = default)
        {
            // On a host the entries are already local.
            if (IsServer || entries == null)
            {
                return;
            }

            DroneLog.AddHistory(DroneId, entries.Select(entry => entry.ToEntry()));
        }

        /// <summary>
        /// A client's request to re-seat its snapshot of this drone's movement.
        /// The server teleport-syncs its transform; rate-limited per client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestTransformResyncServerRpc(ServerRpcParams serverRpcParams = default)
        {
            // The resync applies only where this side can commit the transform and it is synced in
            // local space.
            if (!IsSpawned || networkTransform == null || !networkTransform.CanCommitToTransform || !networkTransform.InLocalSpace)
            {
                return;
            }

            ulong senderId = serverRpcParams.Receive.SenderClientId;
            float now = Time.realtimeSinceStartup;
            // A separate 1 s limit per client, independent of the command rate. Early requests are
            // dropped without a reply.
            if (lastResyncTimes.TryGetValue(senderId, out float last) && now - last < 1f)
            {
                return;
            }

            lastResyncTimes[senderId] = now;
            SyncTeleport();
        }
    }
}
