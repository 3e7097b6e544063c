/*
 * Handles a networked drone's dock state, ship-monitor entry, registry entry, lock changes, enemy
 * contact damage and its role as a visible threat to monsters. Dock changes happen only on the
 * server through the networked `docked` value, and its change callback hides or restores the
 * drone's renderers and colliders on every peer. A restored save opens a timed wait window
 * (`dockPendingUntil`) during which the drone still counts as docked for saving until it is stowed
 * or the window ends. Enemy contact starts on the client that owns the enemy, is throttled there,
 * then is checked again, distance-limited and throttled separately on the server before damage is
 * applied.
 */
using System;
using BepInEx.Configuration;
using DunGen;
using GameNetcodeStuff;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.TerminalScreen;
using LCDrone.Navigation;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone
{
    public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
    {
        /// <summary>
        /// Runs when the lock holder changes, where NoLockHolder means nobody holds it.
        /// `localPlayerHadLock` changes only while someone holds the lock, so a release leaves it
        /// as it was and a later takeover by another player can still count as losing the lock.
        /// </summary>
        private void OnLockHolderChanged(ulong previous, ulong current)
        {
            // Set before the network-manager check so the change is still flagged if that check
            // returns early.
            stateChanged = true;
            var networkManager = NetworkManager;
            if (networkManager == null)
            {
                return;
            }

            bool locked = current != NoLockHolder;
            bool isLocalPlayer = locked && current == networkManager.LocalClientId;

            // The local selection is dropped only if it points at this drone, so selecting another
            // drone is left alone.
            if (DroneLock.LostToAnotherPlayer(localPlayerHadLock, locked, isLocalPlayer)
                && DroneSelection.SelectedId == DroneId)
            {
                DroneSelection.Clear();
            }

            if (isLocalPlayer)
            {
                localPlayerHadLock = true;
            }
            else if (locked)
            {
                localPlayerHadLock = false;
            }
        }

        /// <summary>
        /// Calls each subscriber separately, so a handler that throws is logged and the remaining
        /// handlers still run.
        /// </summary>
        private void RaiseStateChanged()
        {
            if (StateChanged == null)
            {
                return;
            }

            foreach (Action<DroneController> subscriber in StateChanged.GetInvocationList())
            {
                try
                {
                    subscriber(this);
                }
                catch (Exception error)
                {
                    Plugin.Logger.LogError($"[Drone {DroneId}] StateChanged handler threw an exception: {error}");
                }
            }
        }

        /// <summary>
        /// Built from the networked id, so it follows `droneId.Value` rather than any cached
        /// registration.
        /// </summary>
        private string RadarName => MonitorTargets.GetDroneTargetName(droneId.Value);

        /// <summary>
        /// `onRadar` stops a second add of the same transform, and it is set only after the add
        /// succeeds, so a failed attempt leaves it false and a later call tries again.
        /// </summary>
        private void AddToRadar()
        {
            var startOfRound = StartOfRound.Instance;
            if (onRadar || startOfRound == null || startOfRound.mapScreen == null)
            {
                return;
            }

            try
            {
                string name = startOfRound.mapScreen.AddTransformAsTargetToRadar(
                    transform, RadarName, isNonPlayer: true);

                onRadar = true;
                // Re-syncs the monitor's booster ordering after the target list grows.
                startOfRound.mapScreen.SyncOrderOfRadarBoostersInList();
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't add the drone to the ship monitor: {error}");
            }
        }

        private void RemoveFromRadar()
        {
            if (!onRadar)
            {
                return;
            }
            // Cleared before the remaining checks, so the drone counts as off the monitor even if
            // the map screen is gone or the removal throws.
            onRadar = false;

            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.mapScreen == null)
            {
                return;
            }

            try
            {
                var mapScreen = startOfRound.mapScreen;
                // A negative index means the drone was not found, so the remaining count is not
                // reduced.
                int removedIndex = FindRadarTargetIndex(mapScreen);
                int currentIndex = mapScreen.targetTransformIndex;
                int remainingCount = (mapScreen.radarTargets?.Count ?? 0)
                    - (removedIndex >= 0 ? 1 : 0);

                // Plans how the monitor's selection should move once this target is gone, and
                // reports the index the selection should end on.
                var action = MonitorRemoval.Plan(removedIndex, currentIndex, remainingCount, out int newCurrentIndex);
                if (action == MonitorRemovalAction.KeepSelection)
                {
                    // Set before removal so the selection stays on the same target as the list
                    // shrinks under it.
                    mapScreen.targetTransformIndex = newCurrentIndex;
                }

                mapScreen.RemoveTargetFromRadar(transform);

                int newCount = mapScreen.radarTargets?.Count ?? 0;
                if (action == MonitorRemovalAction.ShowNext)
                {
                    // Sets the index one behind the planned one, wrapping around, then steps
                    // forward once without an RPC; for example, a planned index 0 with 3 targets
                    // left gives 2 before the step.
                    mapScreen.targetTransformIndex = (newCurrentIndex - 1 + newCount) % newCount;
                    mapScreen.SwitchRadarTargetForward(callRPC: false);
                }
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't remove the drone from the ship monitor: {error.Message}");
            }
        }

        /// <summary>
        /// Id 0 means no id has been assigned. On a change the old entry is removed first; for
        /// example, registered 3 and now 5 unregisters 3 and then registers 5, while a change to 0
        /// only unregisters.
        /// </summary>
        private void UpdateRegistration()
        {
            int current = droneId.Value;
            if (current == registeredId)
            {
                return;
            }

            Unregister();

            if (current != 0)
            {
                DroneRegistry.Register(current, this);
                registeredId = current;
            }
        }

        private void Unregister()
        {
            if (registeredId == 0)
            {
                return;
            }
            DroneRegistry.Unregister(registeredId, this);
            registeredId = 0;
        }

        public bool IsDocked => docked.Value;
        /// <summary>
        /// A drone still inside its wait window is saved as docked, so a save taken during the wait
        /// does not lose the docked state.
        /// </summary>
        internal bool DockedForSave => docked.Value || IsWaitingForDock;
        /// <summary>
        /// A value of -1 means no wait is active; the deadline itself still counts as waiting.
        /// </summary>
        private bool IsWaitingForDock => dockPendingUntil >= 0f && Time.time <= dockPendingUntil;

        private void SubscribeToDock()
        {
            docked.OnValueChanged += OnDockedChanged;
            // Applied once at subscribe time so peers that missed the change still match the
            // current docked value.
            ApplyDockedVisibility();
        }

        private void UnsubscribeFromDock()
        {
            docked.OnValueChanged -= OnDockedChanged;
        }

        /// <summary>
        /// Server-only. Checks run in order: server and spawned, not disabled, dock available,
        /// navigator present. The first failure sets the message. Cargo and any towed drone are
        /// dropped before the navigator stows, so they are already dropped even if stowing then
        /// fails.
        /// </summary>
        internal bool TryStowInDock(out string error)
        {
            if (!IsServer || !IsSpawned)
            {
                error = "only the host can do that";
                return false;
            }
            if (IsDisabled)
            {
                error = "the drone is disabled";
                return false;
            }

            var dock = DroneDock.Current;
            string reason = DroneDock.GetUnavailableReason();
            if (dock == null || reason != null)
            {
                error = reason ?? "no dock is placed in the ship";
                return false;
            }
            if (navigator == null)
            {
                error = "the drone can't move";
                return false;
            }

            DropCargo("The drone went into the dock");
            DropTowedDroneFromServer("The drone went into the dock");
            if (!navigator.StowInDock(dock.ParkedPosition, dock.transform.rotation, out error))
            {
                return false;
            }

            // Lamp and turret are switched off only after a successful stow, together with setting
            // docked, clearing the wait and updating the owned-fleet save.
            lampOn.Value = false;
            turretArmed.Value = false;
            docked.Value = true;
            dockPendingUntil = -1f;
            DroneFleetSave.UpdateOwned(this);
            return true;
        }

        internal bool TryLeaveDock(out string error)
        {
            // A non-server caller gets the same message as an undocked drone.
            if (!IsServer || !docked.Value)
            {
                error = "The drone isn't in the dock.";
                return false;
            }

            var dock = DroneDock.Current;
            if (dock != null)
            {
                LeaveDockAt(dock.ExitFloor, dock.transform.rotation);
            }
            else
            {
                LeaveDockToRestSpot();
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Used when the drone must leave the dock but no dock exists. With no ship it leaves in
        /// place. Otherwise it prefers the nav target ship point for this id, with pit walls
        /// excluded, and falls back to the spawner's rest position one unit lower, turned to match
        /// the ship.
        /// </summary>
        internal void LeaveDockToRestSpot()
        {
            if (!IsServer || !docked.Value)
            {
                return;
            }

            var ship = GetShip();
            if (ship == null)
            {
                LeaveDockAt(transform.position, transform.rotation);
                return;
            }

            Vector3 floor = NavTargets.TryGetShipPoint(DroneId, out Vector3 target)
                ? target
                : ship.TransformPoint(DroneSpawner.GetShipRestPosition(DroneId)) - (Vector3.up * 1f);
            LeaveDockAt(floor, ship.rotation);
        }

        /// <summary>
        /// Re-parks a docked drone at the dock's current parking pose and rotation. A stow error
        /// here is ignored.
        /// </summary>
        internal void FollowDock(DroneDock dock)
        {
            if (IsServer && docked.Value && navigator != null)
            {
                navigator.StowInDock(dock.ParkedPosition, dock.transform.rotation, out _);
            }
        }

        /// <summary>
        /// Opens a 20-second wait window. With a dock present it stows at once. Otherwise the
        /// window stays open until StowRestoredDrone succeeds or CheckDockWait sees the deadline
        /// pass.
        /// </summary>
        internal void RestoreDocked()
        {
            if (!IsServer)
            {
                return;
            }

            dockPendingUntil = Time.time + RestoreDockWait;
            if (DroneDock.Current != null)
            {
                StowRestoredDrone();
            }
        }

        /// <summary>
        /// Docks the new drone when a dock is available. The effects RPC then receives whether the
        /// drone ended up undocked after that attempt.
        /// </summary>
        internal void ArriveAsPurchase()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            if (DroneDock.GetUnavailableReason() == null)
            {
                TryStowInDock(out _);
            }
            TeleportEffectsClientRpc(true, !docked.Value);
        }

        internal void StopWaitingForDock()
        {
            dockPendingUntil = -1f;
        }

        /// <summary>
        /// Acts only inside the wait window on a drone that is not yet docked. A failed stow ends
        /// the wait at once, so the save records the drone as undocked.
        /// </summary>
        internal void StowRestoredDrone()
        {
            if (!IsWaitingForDock || docked.Value)
            {
                return;
            }
            if (!TryStowInDock(out _))
            {
                EndDockWait();
            }
        }

        /// <summary>
        /// Once the deadline has passed, the wait ends and the save is updated, so DockedForSave
        /// stops treating the drone as docked.
        /// </summary>
        internal void CheckDockWait()
        {
            if (dockPendingUntil >= 0f && Time.time > dockPendingUntil)
            {
                EndDockWait();
            }
        }

        private void EndDockWait()
        {
            dockPendingUntil = -1f;
            DroneFleetSave.UpdateOwned(this);
        }

        /// <summary>
        /// Docked is cleared even when there is no navigator, in which case the drone stays where
        /// it is but is no longer docked.
        /// </summary>
        private void LeaveDockAt(Vector3 floor, Quaternion rotation)
        {
            docked.Value = false;
            dockPendingUntil = -1f;
            navigator?.LeaveDock(floor, rotation);
            DroneFleetSave.UpdateOwned(this);
        }

        private void OnDockedChanged(bool previous, bool current)
        {
            ApplyDockedVisibility();
        }

        /// <summary>
        /// Hides only the renderers and colliders that are enabled at docking time and remembers
        /// them, so leaving the dock re-enables just those and leaves already-disabled ones off. A
        /// second docked pass finds nothing enabled and adds nothing. Entries destroyed while
        /// docked are skipped. Hover effects, the lamp and the reset trigger are refreshed
        /// afterwards.
        /// </summary>
        private void ApplyDockedVisibility()
        {
            if (docked.Value)
            {
                foreach (var renderer in GetComponentsInChildren<Renderer>(includeInactive: true))
                {
                    if (renderer != null && renderer.enabled)
                    {
                        renderer.enabled = false;
                        renderersHiddenInDock.Add(renderer);
                    }
                }
                foreach (var collider in GetComponentsInChildren<Collider>(includeInactive: true))
                {
                    if (collider != null && collider.enabled)
                    {
                        collider.enabled = false;
                        collidersHiddenInDock.Add(collider);
                    }
                }
            }
            else
            {
                foreach (var renderer in renderersHiddenInDock)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }
                foreach (var collider in collidersHiddenInDock)
                {
                    if (collider != null)
                    {
                        collider.enabled = true;
                    }
                }
                renderersHiddenInDock.Clear();
                collidersHiddenInDock.Clear();
            }

            UpdateHoverEffects();
            ShowLamp();
            UpdateResetTrigger();
            stateChanged = true;
        }

        /// <summary>
        /// Returns, for each contact kind, the damage, the minimum seconds between hits, the config
        /// toggle, and whether this enemy is currently targeting the drone. For example, a Jester
        /// counts only in behaviour state 2, for 10 damage at most once per second. A Butler counts
        /// whenever the enemy is a butler. Unknown kinds return zeros and are never applied.
        /// </summary>
        private (int damage, float interval, bool enabled, bool awareOfMe) ContactRule(DroneContact kind, EnemyAI enemy)
        {
            switch (kind)
            {
                case DroneContact.BaboonHawk:
                    {
                        bool active = enemy is BaboonBirdAI hawk
                            && hawk.currentBehaviourStateIndex == 2
                            && hawk.aggressiveMode == 2
                            && hawk.focusedThreatTransform == transform;
                        return (1, 0.75f, BaboonHawkAttacksDrone, active);
                    }
                case DroneContact.Sapsucker:
                    {
                        bool active = enemy is GiantKiwiAI sapsucker
                            && sapsucker.currentBehaviourStateIndex == 2
                            && ReferenceEquals(sapsucker.attackingThreat, this);
                        return (3, 0.5f, SapsuckerAttacksDrone, active);
                    }
                case DroneContact.BunkerSpider:
                    {
                        bool active = enemy is SandSpiderAI spider && Patches.BunkerSpiderDronePatches.IsChasing(spider, this);
                        return (4, 1f, BunkerSpiderAttacksDrone, active);
                    }
                case DroneContact.Butler:
                    return (2, 1f, ButlerStabsDrone, enemy is ButlerEnemyAI);
                case DroneContact.Jester:
                    {
                        bool active = enemy is JesterAI jester && jester.currentBehaviourStateIndex == 2;
                        return (10, 1f, JesterWindsUpForDrone, active);
                    }
                default:
                    return (0, 0f, false, false);
            }
        }

        /// <summary>
        /// Runs on the client that owns the enemy and throttles per enemy id and kind. For example,
        /// with a 0.75 s baboon hawk interval, reports at 10.0 and 10.5 send only the first, and a
        /// report at 10.8 goes through.
        /// </summary>
        internal void ReportEnemyContact(EnemyAI enemy, DroneContact kind)
        {
            if (!IsSpawned || IsDisabled || OnShip || enemy == null || !enemy.IsOwner || enemy.isEnemyDead || enemy.stunNormalizedTimer > 0f)
            {
                return;
            }

            var rule = ContactRule(kind, enemy);
            float interval = rule.interval;
            bool enabled = rule.enabled;
            bool awareOfMe = rule.awareOfMe;
            if (!enabled || !awareOfMe)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            var key = (enemy.NetworkObjectId, kind);
            if (lastContactReports.TryGetValue(key, out float previous) && now - previous < interval)
            {
                return;
            }
            lastContactReports[key] = now;

            if (IsServer)
            {
                // A server that owns the enemy applies the hit directly, passing 0, the server's
                // client id, so the ownership check on the server matches.
                ApplyEnemyContactFromServer(enemy, kind, 0);
                return;
            }

            EnemyContactServerRpc(enemy.NetworkObjectId, (byte)kind);
        }

        /// <summary>
        /// Any client may call this. The enemy is looked up by network id, and an undefined kind
        /// byte is ignored.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void EnemyContactServerRpc(ulong enemyNetworkObjectId, byte kind, ServerRpcParams rpcParams = default)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(enemyNetworkObjectId, out var networkObject))
            {
                return;
            }

            var enemy = networkObject.GetComponent<EnemyAI>();
            if (enemy != null && Enum.IsDefined(typeof(DroneContact), kind))
            {
                ApplyEnemyContactFromServer(enemy, (DroneContact)kind, rpcParams.Receive.SenderClientId);
            }
        }

        /// <summary>
        /// The server repeats the state checks instead of relying on the client. The reporting
        /// client must own the enemy, and the enemy must be within 4 units.
        /// </summary>
        private void ApplyEnemyContactFromServer(EnemyAI enemy, DroneContact kind, ulong senderId)
        {
            if (!IsServer || !IsSpawned || IsDisabled || OnShip || enemy == null || !enemy.IsSpawned || enemy.isEnemyDead || enemy.stunNormalizedTimer > 0f)
            {
                return;
            }

            if (enemy.OwnerClientId != senderId)
            {
                return;
            }

            float distance = Vector3.Distance(enemy.transform.position, transform.position);
            if (distance > ContactMaxDistance)
            {
                return;
            }

            var rule = ContactRule(kind, enemy);
            int damage = rule.damage;
            float interval = rule.interval;
            bool enabled = rule.enabled;
            bool awareOfMe = rule.awareOfMe;
            if (!enabled || !awareOfMe || damage <= 0)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            var key = (enemy.NetworkObjectId, kind);
            // This throttle is kept apart from the reporting one, so repeated reports from a
            // client still deal at most one hit per interval.
            if (lastContactHits.TryGetValue(key, out float previous) && now - previous < interval)
            {
                return;
            }
            lastContactHits[key] = now;

            ApplyDamageFromServer(damage, kind.ToString());
            PlayContactAttack(enemy, kind);
        }

        /// <summary>
        /// Only the bunker spider and butler play an attack here. The spider's hit timer is reset
        /// to 0 before its hit RPC.
        /// </summary>
        private static void PlayContactAttack(EnemyAI enemy, DroneContact kind)
        {
            switch (enemy)
            {
                case SandSpiderAI spider when kind == DroneContact.BunkerSpider:
                    spider.timeSinceHittingPlayer = 0f;
                    spider.HitPlayerClientRpc(0);
                    break;
                case ButlerEnemyAI butler when kind == DroneContact.Butler:
                    butler.StabPlayerClientRpc(0, false);
                    break;
            }
        }

        ThreatType IVisibleThreat.type => (ThreatType)86;

        /// <summary>
        /// Always level 2, whatever the viewer's position.
        /// </summary>
        int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition)
        {
            return DroneThreat.ThreatLevel;
        }

        int IVisibleThreat.GetInterestLevel()
        {
            return 0;
        }

        Transform IVisibleThreat.GetThreatLookTransform()
        {
            return transform;
        }

        Transform IVisibleThreat.GetThreatTransform()
        {
            return transform;
        }

        /// <summary>
        /// Reported as not moving.
        /// </summary>
        Vector3 IVisibleThreat.GetThreatVelocity()
        {
            return Vector3.zero;
        }

        float IVisibleThreat.GetVisibility()
        {
            // Fully visible or invisible, with nothing in between, based on DroneThreat.IsVisible.
            return DroneThreat.IsVisible(this) ? 1f : 0f;
        }

        int IVisibleThreat.SendSpecialBehaviour(int id)
        {
            return 0;
        }

        GrabbableObject IVisibleThreat.GetHeldObject()
        {
            return null;
        }

        bool IVisibleThreat.IsThreatDead()
        {
            // Monsters treat the drone as dead once it is disabled or despawned.
            return IsDisabled || !IsSpawned;
        }
    }
}
