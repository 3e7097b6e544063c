/*
 * Keeps a networked drone's hull, upgrades and modules in step on the server and handles what
 * terminals send it. Repair steps advance only while the repair timer completes, and the static
 * fleet methods apply departure and overnight repair to a copy of the registry. Upgrade and module
 * changes are re-derived from config and written into network variables through SyncHull and
 * SyncModulesFromServer, which also save the owned drone. A disabled, untowed drone probes for
 * ground every half second, falls with capped speed, and returns to its starting height if no
 * ground appears within MaxFallDistance. Terminal RPCs pass a per-client rate check and run on the
 * core, and their confirm, cancel or error cues are merged into one delayed cue for all clients.
 */
using System;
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

namespace LCDrone.Drone;

/// <summary>
/// One networked drone: its hull, upgrades and installed modules, its fall when disabled, its audio cues
/// and noises, and the commands and control locks that terminals send to it.
/// </summary>
public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
{
    private void UpdateRepair()
    {
        // Without a hull there is nothing to repair.
        if (hull == null) return;
        // A non-positive step time resets the timer, so partial progress from an earlier spray
        // doesn't carry into a later repair.
        if (hull.NextRepairStepTime <= 0f)
        {
            repairTimer.Reset();
            return;
        }

        // The timer is fed whether someone is spraying; only when it reports completion does the
        // hull take a step.
        PlayerControllerB sprayer = WeedKillerRepair.GetSprayer(this);
        if (!repairTimer.Update(sprayer != null, Time.time, Time.deltaTime, hull.NextRepairStepTime)) return;

        RepairStepResult step = hull.RepairStep();
        // An unchanged step publishes nothing, plays no cue and writes no report.
        if (!step.Changed) return;
        // Hover is restored before the hull is published, so both land in the same step.
        if (step.Outcome == RepairOutcome.BackOnline) RestoreHoverFromServer();
        SyncHull();
        // Charge steps get their own cue and every other changed outcome uses the health cue;
        // repair sounds are not enemy noise.
        SendAudioCue(step.Outcome == RepairOutcome.ChargeAdded
            ? DroneAudio.Cue.RepairCharge
            : DroneAudio.Cue.RepairHealth,
            audibleToEnemies: false,
            worldSound: true);
        // Only these two outcomes are reported; other changed steps stay out of the drone's log.
        if (step.Outcome == RepairOutcome.BackOnline)
            core?.Report($"Repaired: back online at {hull.Health}/{hull.MaxHealth} HP.");
        else if (step.Outcome == RepairOutcome.ChargeAdded)
            core?.Report($"Repaired: reset charge added ({hull.ResetCharges}/{hull.MaxResetCharges}).");
    }

    /// <summary>
    /// The fleet's overnight maintenance run, for one drone resting in the ship: full health and a
    /// topped-off charge stock, and a drone that died in the field is reactivated where it rests.
    /// </summary>
    internal void OvernightRepairFromServer()
    {
        // Runs only on the server for a spawned drone with a hull.
        if (!IsServer || !IsSpawned || hull == null) return;
        // Read before the repair changes the hull, so the later steps know whether the drone was
        // down.
        bool wasDown = hull.Disabled;
        // False means the hull changed nothing, so no sync, report or log follows.
        if (!hull.OvernightRepair()) return;

        // Clears any partial repair progress left from the day.
        repairTimer.Reset();
        if (wasDown) RestoreHoverFromServer();
        SyncHull();
        core?.Report($"Overnight repair: {hull.Health}/{hull.MaxHealth} HP, reset charges {hull.ResetCharges}/{hull.MaxResetCharges}.");
        Plugin.Logger.LogInfo($"[Drone {DroneId}] Overnight repair ({hull.Health}/{hull.MaxHealth} health, {hull.ResetCharges} reset charges" +
                              (wasDown ? ", back online" : "") + ").");
    }

    /// <summary>
    /// The ship has been launched off the moon. Cancel every drone's pending teleport and let its
    /// navigator handle the departure, telling it whether a query was refunded.
    /// </summary>
    internal static void ShipDepartedAllFromServer()
    {
        // Only the server handles the departure.
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer) return;

        // A copy is iterated so a handler that changes the registry can't break the loop.
        foreach (DroneController drone in DroneRegistry.All.ToArray())
        {
            if (drone == null || !drone.IsSpawned) continue;
            // One drone's failure is logged and the rest are still handled.
            try
            {
                // Cancel tells whether a pending teleport's query was refunded; that flag is
                // passed on to the navigator.
                bool refundedQuery = drone.teleportTimer.Cancel();
                drone.navigator?.OnShipDeparted(refundedQuery);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"[Drone {drone.DroneId}] Handling the ship's departure failed: {exception}");
            }
        }
    }

    /// <summary>
    /// Run the overnight repair on every drone resting in the ship.
    /// </summary>
    internal static void OvernightRepairAllFromServer()
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer) return;

        foreach (DroneController drone in DroneRegistry.All.ToArray())
        {
            // Drones away from the ship are skipped; spawn and server checks happen inside the
            // repair.
            if (drone == null || !drone.IsOnShipNow) continue;
            try
            {
                drone.OvernightRepairFromServer();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"[Drone {drone.DroneId}] Overnight repair failed: {exception}");
            }
        }
    }

    /// <summary>
    /// Any one of the three tests is enough; without a navigator only docking or parenting count.
    /// </summary>
    internal bool IsOnShipNow => IsDocked || IsParentedToShip || (navigator != null && navigator.IsStrictlyInShipRoom());

    private DroneUpgrades EffectiveUpgrades()
    {
        // With upgrades switched off in config, stats fall back to NoUpgrades while the purchased
        // levels stay stored.
        return Plugin.BoundConfig.UpgradesEnabled.Value ? upgrades : NoUpgrades;
    }

    private DroneStats ComputeStats()
    {
        return DroneStats.Compute(Plugin.BoundConfig.MaxHealth.Value, EffectiveUpgrades());
    }

    /// <summary>
    /// Re-derive every upgrade benefit from the purchased upgrades: health capacity and reset charges, the
    /// speed modifier, and the hold's capacity. With <paramref name="grantIncrease"/> the hull is also
    /// granted the increase.
    /// </summary>
    private void ApplyUpgradeStats(bool grantIncrease = false)
    {
        // Clients only read the synced values, so the stats are derived on the server alone.
        if (!IsServer || hull == null) return;
        DroneStats stats = ComputeStats();
        hull.SetStats(stats.MaxHealth, stats.MaxResetCharges, stats.ResetHealthBonus, grantIncrease);
        uint packedUpgrades = EffectiveUpgrades().Pack();
        // The packed levels are written only when they differ, skipping a redundant network write.
        if (upgradeLevels.Value != packedUpgrades) upgradeLevels.Value = packedUpgrades;
        navigator?.SetSpeedModifier(upgradeSpeedSource, stats.SpeedMultiplier);
        if (cargo != null) cargo.Hold.MaxPounds = stats.MaxPounds;
        // Publishes the new health and charge limits set just above.
        SyncHull();
    }

    internal bool ApplyBoughtUpgradeFromServer(UpgradeDefinition definition, int level)
    {
        // Accepts only the next level: a drone at level 2 can take level 3, while a repeat
        // purchase of level 3 or a jump to level 4 returns false, and SetLevel may refuse too.
        if (!IsServer || !IsSpawned || hull == null || upgrades.GetLevel(definition) != level - 1 || !upgrades.SetLevel(definition, level))
            return false;
        // A purchase grants the added capacity to the hull, unlike a plain re-derivation.
        ApplyUpgradeStats(grantIncrease: true);
        Plugin.Logger.LogInfo($"[Drone {DroneId}] Upgraded {definition.Id} to level {level}.");
        return true;
    }

    /// <summary>
    /// Settle the installed modules against the ship's stock, publish the packed layout (empty while
    /// modules are disabled in config), switch off the lamp or turret when its module is gone, and return
    /// the turret's ammo to the stock once no turret is installed.
    /// </summary>
    internal void SyncModulesFromServer()
    {
        if (!IsServer) return;
        bool modulesEnabled = Plugin.BoundConfig.ModulesEnabled.Value;
        // A non-empty result from Settle means the stock was touched, so the saved stock is
        // refreshed.
        if (core != null
            && ModuleActions.Settle(core, moduleLayout, DroneFleetSave.ModuleStock, modulesEnabled).Count > 0)
            DroneFleetSave.UpdateModuleStock();

        // With modules disabled an empty layout is published, but the local layout is kept for
        // when they return.
        ulong packedLayout = modulesEnabled ? moduleLayout.Pack() : 0UL;
        if (installedModules.Value != packedLayout) installedModules.Value = packedLayout;
        // If the core is missing, the lookup yields null and the lamp and turret are switched off
        // as well.
        if (lampOn.Value && core?.Modules.Get("lamp") == null) lampOn.Value = false;
        if (turretArmed.Value && core?.Modules.Get("turret") == null) turretArmed.Value = false;
        // Loaded ammo goes back to the ship's stock only once no turret is in the layout, then the
        // stock is saved.
        if (turretAmmo.Value > 0 && !moduleLayout.Contains(ModuleCatalog.Turret))
        {
            DroneFleetSave.AmmoStock.Return(turretAmmo.Value);
            turretAmmo.Value = 0;
            DroneFleetSave.UpdateModuleStock();
        }

        // Saving the owned drone waits until it is spawned.
        if (IsSpawned) DroneFleetSave.UpdateOwned(this);
    }

    private void ReturnDisplacedModules(List<ModuleDefinition> displaced)
    {
        // A module the stock refuses is dropped and logged as an error; accepted ones are logged
        // as warnings.
        foreach (ModuleDefinition module in displaced)
        {
            if (DroneFleetSave.ModuleStock.Add(module))
                Plugin.Logger.LogWarning(
                    $"[Drone {DroneId}] Saved module '{module.Id}' doesn't fit its slot; it was put back in the ship's stock.");
            else
                Plugin.Logger.LogError(
                    $"[Drone {DroneId}] Saved module '{module.Id}' doesn't fit its slot and the ship's stock of it is full; it is lost.");
        }

        // The stock is saved once after the loop, and not at all when nothing was displaced.
        if (displaced.Count > 0) DroneFleetSave.UpdateModuleStock();
    }

    /// <summary>
    /// Each network variable is written only when its value differs from the hull's.
    /// </summary>
    private void SyncHull()
    {
        if (!IsServer || hull == null) return;
        if (maxHealth.Value != hull.MaxHealth) maxHealth.Value = hull.MaxHealth;
        if (health.Value != hull.Health) health.Value = hull.Health;
        if (resetCharges.Value != hull.ResetCharges) resetCharges.Value = hull.ResetCharges;
        if (disabled.Value != hull.Disabled) disabled.Value = hull.Disabled;
        // A disabled drone can't keep its lamp lit or its turret armed.
        if (hull.Disabled && lampOn.Value) lampOn.Value = false;
        if (hull.Disabled && turretArmed.Value) turretArmed.Value = false;
        if (IsSpawned) DroneFleetSave.UpdateOwned(this);
    }

    /// <summary>
    /// Speed and distance restart at zero, so each fall accelerates from rest and its distance
    /// limit counts from here.
    /// </summary>
    private void StartFall()
    {
        falling = true;
        fallSpeed = 0f;
        fallenDistance = 0f;
    }

    private void UpdateFall()
    {
        // Only a disabled, spawned drone that isn't being towed can fall.
        if (!IsDisabled || !IsSpawned || IsTowed) return;

        if (!falling)
        {
            // While resting, the probe is throttled and paused during an elevator ride or after a
            // fall was given up.
            if (fallGaveUp || Time.time < nextGroundCheck || (navigator != null && navigator.IsRidingElevator)) return;
            nextGroundCheck = Time.time + 0.5f;
            // Resting height within 0.15 m below the drone counts as grounded: at y 10, ground
            // resting at 9.9 keeps it still, while 9.5 or nothing found within reach starts a
            // fall.
            if (FindGroundY(0.75f) >= transform.position.y - GroundTolerance) return;
            StartFall();
        }

        // Speed grows by FallAcceleration each second and is capped at 20.
        fallSpeed = Mathf.Min(MaxFallSpeed, fallSpeed + FallAcceleration * Time.deltaTime);
        float step = fallSpeed * Time.deltaTime;
        // The probe reaches past this frame's step so ground just below the next position is found
        // before passing it.
        float groundY = FindGroundY(step + GroundClearance + CommandInterval);
        Vector3 before = transform.position;

        // Landing: at y 5 with a 0.4 step, a resting height of 4.8 is at or above 4.6, so the
        // drone snaps to 4.8 and stops.
        if (groundY >= before.y - step)
        {
            transform.position = new Vector3(before.x, groundY, before.z);
            falling = false;
            fallSpeed = 0f;
            nextGroundCheck = Time.time + 0.5f;
        }
        else
        {
            fallenDistance += step;
            // The limit is checked before moving, so the drone never goes lower than
            // MaxFallDistance below where it started.
            if (fallenDistance >= MaxFallDistance)
            {
                fallenDistance -= step;
                GiveUpFalling();
                return;
            }

            transform.position += Vector3.down * step;
        }

        // The navigator's elevator offset follows the actual displacement of this frame.
        navigator?.AdjustDisabledElevatorOffset(transform.position - before);
    }

    private void GiveUpFalling()
    {
        Vector3 before = transform.position;
        // Moving up by the distance fallen returns the drone to where the fall began.
        transform.position = before + (Vector3.up * fallenDistance);
        navigator?.AdjustDisabledElevatorOffset(transform.position - before);
        falling = false;
        fallSpeed = 0f;
        // Blocks the idle ground probes in UpdateFall so the drone doesn't start the same fall
        // again.
        fallGaveUp = true;
        // The jump back up is published as a teleport.
        SyncTeleport();
        Plugin.Logger.LogWarning(
            $"[Drone {DroneId}] Found no ground within {MaxFallDistance:0} m below the disabled drone, it stays where the fall began.");
        fallenDistance = 0f;
    }

    /// <summary>Ground height below the drone, searching at most <paramref name="maxDistance"/> down.</summary>
    private float FindGroundY(float maxDistance)
    {
        return FindGroundY(transform.position, maxDistance);
    }

    /// <summary>Highest surface below <paramref name="position"/> that a drone can rest on. Triggers, this
    /// drone's own colliders, other drones, players, enemies, grabbable items and moving rigidbodies are
    /// skipped. Negative infinity when nothing is found.</summary>
    private float FindGroundY(Vector3 position, float maxDistance)
    {
        // The ray starts 0.1 m up so a surface level with the drone is still hit, which means it
        // reaches 0.1 m less below the drone than maxDistance.
        Vector3 origin = position + Vector3.up * 0.1f;
        float bestY = float.NegativeInfinity;
        // All layers are tested with triggers ignored; the hit count can't exceed the fallHits
        // buffer.
        int count = Physics.RaycastNonAlloc(
            origin,
            Vector3.down,
            fallHits,
            maxDistance,
            ~0,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = fallHits[i].collider;
            if (hit == null) continue;
            if (hit.transform.IsChildOf(transform)) continue;
            if (hit.GetComponentInParent<DroneController>() != null) continue;
            if (hit.GetComponentInParent<PlayerControllerB>() != null) continue;
            if (hit.GetComponentInParent<EnemyAI>() != null) continue;
            if (hit.GetComponentInParent<GrabbableObject>() != null) continue;
            // A moving physics body isn't something to rest on; kinematic ones are accepted.
            if (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic) continue;
            // Resting height is the hit plus GroundClearance; anything above the drone by more
            // than SinkTolerance is rejected and the highest remaining one wins.
            float y = fallHits[i].point.y + GroundClearance;
            if (y > position.y + SinkTolerance || y <= bestY) continue;
            bestY = y;
        }
        // Negative infinity compares below every height, so callers treat it as no ground and keep
        // falling.
        return bestY;
    }

    /// <summary>
    /// A terminal sent a line for this drone. The server refuses it while the drone is disabled (unless it
    /// only reads state or answers a waiting upgrade prompt), checks its length and the sender's command
    /// rate, then runs the sanitized line on the drone's core as the sending client and plays a cue.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SubmitCommandServerRpc(string line, bool fromCommandStation, ServerRpcParams serverRpcParams = default)
    {
        // Without a core the line is dropped without a reply.
        if (core == null) return;
        ulong senderId = serverRpcParams.Receive.SenderClientId;

        // A disabled drone still takes read-only lines, and yes or no while an upgrade prompt
        // waits; both checks accept a null line.
        if (IsDisabled && !IsDisabledReadOnlyCommand(line) &&
            (!core.UpgradePrompt.IsWaiting || !IsAnswer(line)))
        {
            SendPrivateLine(senderId, DroneLogKind.Error, $"Drone {DroneId} is disabled.");
            return;
        }
        // Null or overlong lines are only logged; the sender gets no reply.
        if (line == null || line.Length > MaxCommandLength)
        {
            Plugin.Logger.LogWarning($"Ignored an invalid drone command from client {senderId}.");
            return;
        }
        // The rate check comes after validation, so rejected lines don't spend the sender's
        // allowance.
        if (!CheckCommandRate(senderId)) return;

        line = DroneCommandRegistry.Sanitize(line).Trim();
        // The sender counts as at the command station if the flag says so or the station reports
        // it as an operator.
        CommandOutcome outcome = core.SubmitCommand(line, GetSender(senderId, fromCommandStation || CommandStation.HasOperator(senderId)));
        // The hull's status line is appended after whatever the core printed for status.
        if (string.Equals(line, "status", StringComparison.OrdinalIgnoreCase))
            core.Report(HullText.StatusLine(health.Value, maxHealth.Value, resetCharges.Value, IsDisabled, MaxResetCharges));
        DroneAudio.Cue? cue = CueForCommand(outcome);
        if (cue.HasValue)
        {
            // A read-only command plays its cue without world sound and without enemy noise; a
            // null command counts as not read-only.
            bool privateRead = outcome.Command is { ReadOnly: true };
            SendAudioCue(cue.Value, !privateRead, !privateRead);
        }
        // The command may have changed the running behavior, so its name is re-synced.
        SyncActiveBehaviorName();
    }

    /// <summary>
    /// Log lines before the first Command line are ignored; after it, any Failed line means no cue,
    /// and an Interrupted or Stopped line turns an accepted result into Cancel, as in Command then
    /// Stopped.
    /// </summary>
    private static DroneAudio.Cue? CueForCommand(CommandOutcome outcome)
    {
        bool continuedCurrentCommand = false;
        bool stoppedPreviousCommand = false;
        foreach (DroneLogLine line in outcome.Lines)
        {
            if (line.Kind == DroneLogKind.Command)
                continuedCurrentCommand = true;
            else if (continuedCurrentCommand)
            {
                if (line.Kind == DroneLogKind.Failed) return null;
                stoppedPreviousCommand |=
                    line.Kind == DroneLogKind.Interrupted || line.Kind == DroneLogKind.Stopped;
            }
        }

        // A rejected command gives Error unless a Failed line already returned no cue.
        if (!outcome.Accepted) return DroneAudio.Cue.Error;
        return stoppedPreviousCommand ? DroneAudio.Cue.Cancel : DroneAudio.Cue.Confirm;
    }

    /// <summary>
    /// Off the server or before spawning, no cue is sent.
    /// </summary>
    private void SendAudioCue(DroneAudio.Cue cue, bool audibleToEnemies = true, bool worldSound = true)
    {
        if (IsServer && IsSpawned)
        {
            // Command cues are merged over a 0.15 s window: the first sets the deadline, a later
            // cue replaces it only with higher priority and keeps that deadline, so Confirm then
            // Error plays Error once.
            if (cue == DroneAudio.Cue.Confirm || cue == DroneAudio.Cue.Cancel || cue == DroneAudio.Cue.Error)
            {
                if (pendingCommandCue == null)
                    pendingCommandCueDue = Time.time + CommandCueMergeWindow;
                else if (CommandCuePriority(cue) <= CommandCuePriority(pendingCommandCue.Value))
                    return;

                pendingCommandCue = cue;
                pendingCueAudibleToEnemies = audibleToEnemies;
                pendingCueWorldSound = worldSound;
                return;
            }

            // Other cues go to all clients at once.
            AudioCueClientRpc((byte)cue, audibleToEnemies, worldSound);
        }
    }

    private static int CommandCuePriority(DroneAudio.Cue cue)
    {
        // Error outranks Cancel, which outranks every other cue.
        return cue switch
        {
            DroneAudio.Cue.Error => 3,
            DroneAudio.Cue.Cancel => 2,
            _ => 1
        };
    }

    private void FlushPendingCommandCue()
    {
        // Nothing plays before the deadline set by the first cue of the window.
        if (pendingCommandCue == null || Time.time < pendingCommandCueDue) return;
        DroneAudio.Cue cue = pendingCommandCue.Value;
        // The slot is cleared before sending, so a cue that can't be sent is dropped rather than
        // retried.
        pendingCommandCue = null;
        if (IsServer && IsSpawned)
            AudioCueClientRpc((byte)cue, pendingCueAudibleToEnemies, pendingCueWorldSound);
    }

    [ClientRpc]
    private void AudioCueClientRpc(byte cue, bool audibleToEnemies, bool worldSound)
    {
        // Runs on every client; noise is raised only when the cue was meant to reach enemies.
        audio?.Play((DroneAudio.Cue)cue, worldSound);
        if (audibleToEnemies) PlayNoise(DroneNoise.ForCue((DroneAudio.Cue)cue));
    }

    internal void SendNoise(DroneNoise.Event noise)
    {
        // Only the server starts a noise, which every client then plays.
        if (IsServer && IsSpawned) NoiseClientRpc((byte)noise);
    }

    [ClientRpc]
    private void NoiseClientRpc(byte noise)
    {
        PlayNoise((DroneNoise.Event)noise);
    }

    private void PlayNoise(DroneNoise.Event noise)
    {
        PlayNoiseAt(noise, transform.position);
    }

    /// <summary>
    /// Plays an enemy-audible noise at an explicit point.
    /// </summary>
    private void PlayNoiseAt(DroneNoise.Event noise, Vector3 position)
    {
        DroneNoise.Play(noise, position, IsInsideClosedShip(), DroneId);
    }

    private bool IsInsideClosedShip()
    {
        StartOfRound round = StartOfRound.Instance;
        // With the hangar doors open the drone never counts as shut inside the ship.
        if (round == null || !round.hangarDoorsClosed) return false;
        return IsParentedToShip ||
               (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(transform.position));
    }

    private void UpdateHoverNoise()
    {
        // Hover noise needs an active route with the drone moving, and repeats at most every 2
        // seconds.
        if (IsDisabled || navigator == null || !navigator.HasActiveRoute || !navigator.IsMoving ||
            Time.time < nextHoverNoise)
            return;
        nextHoverNoise = Time.time + DroneNoise.HoverInterval;
        SendNoise(DroneNoise.Event.Hover);
    }

    /// <summary>
    /// A terminal asks to take control of this drone. The server tries to lock the drone for the sender,
    /// weighing the other drones' locks, and answers the sender whether it succeeded or who holds it.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SelectServerRpc(bool focusShipMonitor, ServerRpcParams serverRpcParams = default)
    {
        ulong senderId = serverRpcParams.Receive.SenderClientId;
        // Selecting spends the same per-client allowance as commands.
        if (core == null || !CheckCommandRate(senderId)) return;

        List<DroneCore> others = new();
        // The other drones' cores are gathered, excluding this drone and any without a core, so
        // the lock can weigh them.
        foreach (DroneController other in DroneRegistry.Snapshot)
        {
            if (other == null || other == this || other.core == null) continue;
            others.Add(other.core);
        }

        CommandSender sender = GetSender(senderId);
        LockResult lockResult = core.Select(sender, others);
        // Every result except LockedByOther counts as success; the holder's name is sent only on
        // refusal.
        bool locked = lockResult != LockResult.LockedByOther;
        SelectReplyClientRpc(locked, focusShipMonitor,
            locked ? "" : DroneLock.FormatLockedBy(DroneId, core.Lock.HolderName), TargetClient(senderId));
    }

    /// <summary>
    /// The server answered a <see cref="SelectServerRpc"/>: on success the controller selects this drone
    /// and, if asked, focuses its ship monitor on it; on refusal the reason lands in the controller's
    /// terminal log as a private error line.
    /// </summary>
    [ClientRpc]
    private void SelectReplyClientRpc(bool accepted, bool focusShipMonitor, string message,
        ClientRpcParams clientRpcParams = default)
    {
        if (accepted)
        {
            DroneSelection.Select(DroneId);
            if (focusShipMonitor) SwitchShipMonitorToThis();
        }
        else
        {
            // A null message is logged as an empty line.
            DroneLog.AddLocal(DroneLogKind.Error, message ?? "");
            audio?.PlayTerminalError();
        }
    }

    /// <summary>Switches the ship-room monitor to this drone's radar target.</summary>
    private void SwitchShipMonitorToThis()
    {
        StartOfRound startOfRound = StartOfRound.Instance;
        ManualCameraRenderer monitor = startOfRound != null ? startOfRound.mapScreen : null;
        if (monitor == null || monitor.radarTargets == null) return;
        int index = FindRadarTargetIndex(monitor);
        // A drone not among the radar targets leaves the monitor as it is.
        if (index < 0) return;
        monitor.SwitchRadarTargetAndSync(index);
    }

    internal int FindRadarTargetIndex(ManualCameraRenderer monitor)
    {
        Transform droneTransform = transform;
        // Targets are matched by transform; a missing list gives -1.
        return monitor.radarTargets?.FindIndex(target =>
                   target != null && target.transform == droneTransform) ??
               -1;
    }

    /// <summary>
    /// A terminal released its lock on this drone. Only takes effect when the sender holds the lock;
    /// otherwise the sender is told it doesn't control the drone.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReleaseServerRpc(ServerRpcParams serverRpcParams = default)
    {
        ulong senderId = serverRpcParams.Receive.SenderClientId;
        if (core == null || !CheckCommandRate(senderId)) return;
        // Release returns false when the sender doesn't hold the lock, and only then is the sender
        // told.
        if (!core.Release(GetSender(senderId)))
            SendPrivateLine(senderId, DroneLogKind.Info, $"You don't control drone {DroneId}.");
    }

    private void SendPrivateLine(ulong clientId, DroneLogKind kind, string text)
    {
        // An unspawned drone can't send RPCs, so the line is dropped.
        if (IsSpawned) PrivateLineClientRpc(kind, text, TargetClient(clientId));
    }

    private static ClientRpcParams TargetClient(ulong clientId)
    {
        // Addresses the reply to the single given client only.
        return new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = new[] { clientId }
            }
        };
    }

    /// <summary>Caps a client at one command per <see cref="CommandInterval"/>; a refused client is told to slow down.</summary>
    private bool CheckCommandRate(ulong senderId)
    {
        // Times are per sender and shared by commands, selects and releases.
        float now = Time.realtimeSinceStartup;
        if (lastCommandTimes.TryGetValue(senderId, out float last) && now - last < CommandInterval)
        {
            SendPrivateLine(senderId, DroneLogKind.Error, "Too many commands, slow down.");
            return false;
        }

        lastCommandTimes[senderId] = now;
        return true;
    }

    private static bool IsDisabledReadOnlyCommand(string? line)
    {
        // Exact words match whole lines; the module, modules and upgrade forms also match with a
        // space and arguments, and null matches nothing.
        return
            string.Equals(line, "status", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line, "modules", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line, "module", StringComparison.OrdinalIgnoreCase) ||
            line?.StartsWith("module ", StringComparison.OrdinalIgnoreCase) == true ||
            line?.StartsWith("modules ", StringComparison.OrdinalIgnoreCase) == true ||
            string.Equals(line, "cargo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line, "rooms", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(line, "upgrades", StringComparison.OrdinalIgnoreCase) ||
            line?.StartsWith("upgrade ", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>True for a yes/no answer to a pending upgrade prompt.</summary>
    private static bool IsAnswer(string? line)
    {
        // Surrounding spaces are ignored and null becomes empty, which is no answer.
        string text = (line ?? "").Trim();
        return string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
               || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase)
               || string.Equals(text, "y", StringComparison.OrdinalIgnoreCase)
               || string.Equals(text, "n", StringComparison.OrdinalIgnoreCase);
    }
}
