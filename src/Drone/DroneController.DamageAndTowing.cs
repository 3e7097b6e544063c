/*
 * Runs the server side of this drone's damage, reset, teleport and towing. Hits come in two ways:
 * as server RPCs from clients (thumper collisions, melee, shotgun pellets) or directly on the
 * server (explosions). Each hit is checked for sender, range and rate, then passes through
 * ApplyDamageFromServer, which at zero health stops the drone's work, drops its cargo and starts a
 * fall. A teleport is started by RequestTeleportFromServer, carried out later by UpdateTeleport
 * once its timer is due, and closed by FinishTeleport, which spends a charge. Towing is linked
 * through the networked towedBy value, which holds the towing drone's DroneId, with 0 meaning not
 * towed.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using LCDrone.Core;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Hull;
using LCDrone.Cargo;
using LCDrone.Navigation;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LCDrone.Drone
{
    public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat
    {
        /// <summary>
        /// Any client may send this. The id is looked up among spawned network objects, so an
        /// unknown id or an object without a CrawlerAI ends the call without damage.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ThumperCollisionServerRpc(ulong thumperNetworkObjectId, ServerRpcParams rpcParams = default)
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            if (networkManager == null
                || !networkManager.SpawnManager.SpawnedObjects.TryGetValue(thumperNetworkObjectId,
                    out NetworkObject networkObject))
                return;
            CrawlerAI thumper = networkObject.GetComponent<CrawlerAI>();
            if (thumper != null)
                ApplyThumperCollisionFromServer(thumper, rpcParams.Receive.SenderClientId);
        }

        /// <summary>
        /// The sender must be the thumper's owner, since senderId has to match its OwnerClientId.
        /// The thumper must also be alive, unstunned, in behaviour state 1 and within 3 units. The
        /// drone must be inside, off the ship, not disabled, and the option must be on.
        /// </summary>
        private void ApplyThumperCollisionFromServer(CrawlerAI thumper, ulong senderId)
        {
            if (!IsServer || !IsSpawned || IsDisabled || !thumperAttacksDrone.Value || !isInside.Value || onShip.Value
                || thumper == null || !thumper.IsSpawned || thumper.OwnerClientId != senderId
                || thumper.isEnemyDead || thumper.stunNormalizedTimer > 0f
                || thumper.currentBehaviourStateIndex != 1
                || Vector3.Distance(thumper.transform.position, transform.position) > 3f)
                return;

            // Hits are rate-limited per thumper in real time, and the time is stored only for
            // accepted hits. For example, a hit at 10.0 counts, one at 10.5 is ignored, and one at
            // 10.7 counts because 0.7 ≥ 0.65.
            float now = Time.realtimeSinceStartup;
            if (lastThumperHitTimes.TryGetValue(thumper.NetworkObjectId, out float lastHit) && now - lastHit < 0.65f)
                return;
            lastThumperHitTimes[thumper.NetworkObjectId] = now;
            ApplyDamageFromServer(DroneDamage.Thumper, "Thumper");
        }

        /// <summary>Called locally by a shotgun pellet that may have hit this drone.</summary>
        internal void ReportShotgunHit(Vector3 origin, Vector3 direction, int force)
        {
            // Runs on the firing client. The host applies the shot directly under the server's
            // client id, while other clients send it by RPC, so the same server checks run either
            // way.
            if (!IsSpawned || IsDisabled || force <= 0)
                return;
            if (IsServer)
                ApplyShotgunDamageFromServer(NetworkManager.ServerClientId, origin, direction, force);
            else
                DamageFromShotgunServerRpc(origin, direction, force);
        }

        /// <summary>
        /// Picks the collider point with the smallest squared distance to point, among enabled,
        /// solid colliders of this drone. If none qualify, it falls back to the drone's position.
        /// </summary>
        internal Vector3 GetClosestBodyPoint(Vector3 point)
        {
            Vector3 closestPoint = transform.position;
            float closestSqrDistance = float.MaxValue;
            foreach (var collider in GetComponentsInChildren<Collider>())
            {
                // Unity's Collider.ClosestPoint only works on primitive and convex mesh colliders,
                // so non-convex meshes and triggers are skipped.
                if (collider == null || !collider.enabled || collider.isTrigger
                    || collider is MeshCollider { convex: false })
                    continue;
                // A collider whose nearest NetworkObject is a different one does not belong to
                // this drone's body.
                if (collider.GetComponentInParent<NetworkObject>() != NetworkObject)
                    continue;
                Vector3 colliderPoint = collider.ClosestPoint(point);
                float sqrDistance = (colliderPoint - point).sqrMagnitude;
                if (sqrDistance < closestSqrDistance)
                {
                    closestSqrDistance = sqrDistance;
                    closestPoint = colliderPoint;
                }
            }
            return closestPoint;
        }

        /// <summary>Heavy damage from an explosion.</summary>
        internal void DamageFromExplosion()
        {
            // Server only. An explosion deals 10, against 2 for a melee or thumper hit.
            if (IsServer && IsSpawned && !IsDisabled)
                ApplyDamageFromServer(DroneDamage.Explosion, "explosion");
        }

        [ServerRpc(RequireOwnership = false)]
        private void DamageFromMeleeServerRpc(int force, ServerRpcParams rpcParams = default)
        {
            ulong senderId = rpcParams.Receive.SenderClientId;
            // Melee must come from a living player within 4 units of the drone, with a positive
            // force, and must pass the per-sender rate check.
            if (!IsValidNearbyAttacker(senderId, 4f) || force <= 0 || IsDisabled || !CheckMeleeRate(senderId))
                return;
            ApplyDamageFromServer(DroneDamage.Melee, "melee");
        }

        /// <summary>
        /// Stores the time only when a hit is accepted. A sender hitting faster than
        /// CommandInterval therefore lands about one hit per interval.
        /// </summary>
        private bool CheckMeleeRate(ulong senderId)
        {
            float now = Time.realtimeSinceStartup;
            if (lastMeleeHitTimes.TryGetValue(senderId, out float lastHit) && now - lastHit < CommandInterval)
                return false;
            lastMeleeHitTimes[senderId] = now;
            return true;
        }

        [ServerRpc(RequireOwnership = false)]
        private void DamageFromShotgunServerRpc(Vector3 origin, Vector3 direction, int force,
            ServerRpcParams rpcParams = default)
        {
            // The sender id comes from the RPC parameters, not from the caller's arguments.
            ApplyShotgunDamageFromServer(rpcParams.Receive.SenderClientId, origin, direction, force);
        }

        private void ApplyShotgunDamageFromServer(ulong senderId, Vector3 origin, Vector3 direction, int force)
        {
            // The shooter must be a living player within 20 units. The direction needs a squared
            // length of at least 0.01 so that normalizing it below gives a usable heading.
            if (!IsValidNearbyAttacker(senderId, 20f) || force <= 0 || IsDisabled
                || direction.sqrMagnitude < 0.01f)
                return;

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return;
            // Allows one hit per sender every 0.25 s. The time is stored only when a hit actually
            // lands in the loop below.
            float now = Time.realtimeSinceStartup;
            if (lastShotgunHitTimes.TryGetValue(senderId, out float lastHit) && now - lastHit < 0.25f)
                return;

            PlayerControllerB player = DronePlayers.GetPlayer(senderId);
            // Ties the reported shot to the shooter's own view. The origin must be within 2.5
            // units of their camera, and the direction within 35 degrees of where the camera
            // faces.
            if (player == null || player.gameplayCamera == null
                || Vector3.Distance(player.gameplayCamera.transform.position, origin) > 2.5f
                || Vector3.Angle(player.gameplayCamera.transform.forward, direction) > 35f)
                return;

            Vector3 forward = direction.normalized;
            // The sphere cast starts 10 units behind the origin and travels 15, so with radius 5
            // it sweeps from behind the muzzle to beyond it, and a body right at the muzzle still
            // falls inside the swept volume. Hits are walked nearest first.
            var ray = new Ray(origin - forward * 10f, forward);
            var hits = Physics.SphereCastAll(ray, 5f, 15f, 524288, QueryTriggerInteraction.Collide);
            foreach (var hit in hits.OrderBy(hit => hit.distance))
            {
                // Only colliders of this drone count. The first one inside the cone with a clear
                // line from the origin deals damage once and ends the loop.
                if (hit.collider == null || hit.collider.GetComponentInParent<DroneController>() != this)
                    continue;

                bool intersectsCone = IsInShotgunCone(hit.collider, origin, forward, out Vector3 nearest);
                bool hasShotLine = intersectsCone && HasShotLineOfSight(origin, nearest, round.collidersAndRoomMaskAndDefault);
                if (hasShotLine)
                {
                    lastShotgunHitTimes[senderId] = now;
                    // Damage depends on the reported force through DroneDamage.ShotgunFromForce.
                    ApplyDamageFromServer(DroneDamage.ShotgunFromForce(force), "shotgun");
                    break;
                }
            }
        }

        /// <summary>
        /// Radius-5 spherecasts can graze the body from outside the cone; require the collider's nearest point
        /// to lie within the actual cone.
        /// </summary>
        internal static bool IsInShotgunCone(Collider droneCollider, Vector3 origin, Vector3 forward, out Vector3 nearest)
        {
            // A non-convex mesh cannot answer ClosestPoint, so the nearest point of its bounding
            // box is used instead. That point may lie a little off the real surface.
            nearest = droneCollider is MeshCollider { convex: false }
                ? droneCollider.bounds.ClosestPoint(origin)
                : droneCollider.ClosestPoint(origin);
            Vector3 toPoint = nearest - origin;
            // A nearest point within 0.01 units of the origin (0.0001 squared) counts as inside,
            // since the angle of a near-zero vector has no meaning.
            return toPoint.sqrMagnitude < 0.0001f || DroneDamage.IsInShotgunCone(Vector3.Angle(forward, toPoint));
        }

        /// <summary>A wall stops the shot.</summary>
        internal bool HasShotLineOfSight(Vector3 origin, Vector3 target, int layerMask)
        {
            return HasLineOfSight(origin, target, layerMask, logBlocker: true);
        }

        /// <summary>True while nothing solid stands between origin and target (this drone is ignored).</summary>
        internal bool HasLineOfSight(Vector3 origin, Vector3 target, int layerMask, bool logBlocker = false)
        {
            Vector3 toTarget = target - origin;
            float distance = toTarget.magnitude;
            // Points closer than 0.001 units count as visible, which also keeps the division by
            // distance below away from zero.
            if (distance <= 0.001f)
                return true;

            // RaycastAll returns every hit along the segment, in no set order, so each one is
            // checked. Any non-trigger collider that is not part of this drone blocks the line.
            RaycastHit[] hits = Physics.RaycastAll(origin, toTarget / distance, distance, layerMask,
                QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<DroneController>() == this)
                    continue;
                return false;
            }
            return true;
        }

        private bool IsValidNearbyAttacker(ulong clientId, float maxDistance)
        {
            // A null player, an uncontrolled or dead player, or one farther than maxDistance from
            // the drone gives false.
            PlayerControllerB player = DronePlayers.GetPlayer(clientId);
            return player != null && player.isPlayerControlled && !player.isPlayerDead
                && Vector3.Distance(player.transform.position, transform.position) <= maxDistance;
        }

        /// <summary>Serverside damage entry point shared by every hit source (melee, hazards, enemies).</summary>
        private void ApplyDamageFromServer(int damage, string source)
        {
            // A disabled drone takes no damage, so once health hits zero, later hits cannot run
            // the destroy sequence again. Docked drones are also exempt.
            if (!IsServer || !IsSpawned || IsDisabled || IsDocked || damage <= 0 || hull == null)
                return;
            // The hull reports how much damage it actually took. When nothing was taken, there is
            // no sync, sound or log.
            bool destroyed = hull.ApplyDamage(damage, out int taken);
            if (taken <= 0)
                return;
            SyncHull();
            int health = hull.Health;
            // Damage cues are throttled to one per 0.5 s of game time. The destroyed cue is always
            // audible and does not move the throttle. SendAudioCue is still called on every hit,
            // with the audible flag passed along.
            bool audible = destroyed || Time.time >= nextHitNoise;
            if (!destroyed && audible)
                nextHitNoise = Time.time + DroneNoise.HitCooldown;
            SendAudioCue(destroyed ? DroneAudio.Cue.Destroyed : DroneAudio.Cue.Damage, audible, worldSound: true);

            Plugin.Logger.LogInfo($"[Drone {DroneId}] Took {damage} {source} damage ({health}/{hull.MaxHealth} health).");

            // At zero health the drone stops its task, its route and its navigation, and drops its
            // cargo. Before falling it records its height: local height when parented to the ship,
            // world height otherwise. RestoreHoverFromServer uses this height for a drone on the
            // ship.
            if (destroyed)
            {
                repairTimer.Reset();
                core?.Stop(CancelReason.DroneUnavailable);
                navigator?.StopRoute();
                navigator?.DisableForDamage();
                DropCargo("Disabled by damage");
                preFallParentedToShip = IsParentedToShip;
                preFallHeight = preFallParentedToShip ? transform.localPosition.y : transform.position.y;
                hasPreFallReference = true;
                fallGaveUp = false;
                StartFall();
                core?.Report("Disabled: health depleted.");
                Plugin.Logger.LogWarning($"[Drone {DroneId}] Disabled at 0 health.");
            }
        }

        /// <summary>
        /// Both tables are reached from a static method, so they are shared by every drone and are
        /// cleared here rather than per drone.
        /// </summary>
        internal static void ClearSessionState()
        {
            lastCommandTimes.Clear();
            bonusScrap.Clear();
        }

        [ServerRpc(RequireOwnership = false)]
        private void RequestResetServerRpc(ServerRpcParams serverRpcParams = default)
        {
            // Only a disabled drone can be reset.
            if (!IsServer || !IsSpawned || !IsDisabled || hull == null)
                return;
            ulong senderId = serverRpcParams.Receive.SenderClientId;
            PlayerControllerB player = DronePlayers.GetPlayer(senderId);
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                SendPrivateLine(senderId, DroneLogKind.Error, "Only a living player can reset a drone.");
                return;
            }
            // The player's camera, or their body if there is no camera, must be within 4 units of
            // the reset trigger. If the drone has no reset trigger, the drone itself is used.
            Vector3 resetPoint = resetTrigger != null ? resetTrigger.transform.position : transform.position;
            Vector3 playerPoint = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position;
            if (Vector3.Distance(playerPoint, resetPoint) > ResetDistance)
            {
                SendPrivateLine(senderId, DroneLogKind.Error, $"Move closer to reset Drone {DroneId}.");
                return;
            }
            // The hull's TryReset decides the outcome. NoCharges is reported to the requesting
            // player only, and any other non-success result ends without a message.
            ResetResult result = hull.TryReset();
            if (result == ResetResult.NoCharges)
            {
                SendPrivateLine(senderId, DroneLogKind.Error, HullText.ResetRefusedNoCharges(DroneId));
                return;
            }
            if (result != ResetResult.Done)
                return;
            RestoreHoverFromServer();
            SyncHull();
            core?.Report(HullText.ResetDone(hull.Health, hull.MaxHealth, hull.ResetCharges));
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Reset by client {senderId} ({hull.Health}/{hull.MaxHealth} health, " +
                $"{hull.ResetCharges} reset charges left).");
        }

        /// <summary>
        /// Clears the tow link and all fall state so the drone stops dropping, then picks where it
        /// should hover.
        /// </summary>
        private void RestoreHoverFromServer()
        {
            if (towedBy.Value != 0)
                towedBy.Value = 0;
            falling = false;
            fallSpeed = 0f;
            fallenDistance = 0f;
            fallGaveUp = false;

            StartOfRound round = StartOfRound.Instance;
            // While the ship is not landed or is leaving, a drone parented to the ship goes back
            // to its recorded local height, or to the spawn rest height if nothing was recorded.
            // For example, a recorded height of 1.2 lifts a drone lying at local y 0.3 to 1.2. Any
            // other drone is simply raised 0.65 units.
            if (round == null || !round.shipHasLanded || round.shipIsLeaving)
            {
                if (IsParentedToShip && (preFallParentedToShip || !hasPreFallReference))
                {
                    Vector3 shipPosition = transform.localPosition;
                    shipPosition.y = hasPreFallReference ? preFallHeight : DroneSpawner.GetShipRestPosition(DroneId).y;
                    transform.localPosition = shipPosition;
                }
                else
                    transform.position += Vector3.up * 0.65f;

                SyncTeleport();
                return;
            }

            // When landed, the navigator tries to restore hover in an elevator. SyncTeleport is
            // called only if the navigator reports that it did.
            if (navigator != null && navigator.RestoreHoverInElevator())
                SyncTeleport();
        }

        internal void RequestTeleportFromServer()
        {
            if (!IsServer || !IsSpawned || hull == null || navigator == null)
                return;
            // TryStart checks whether the drone is already on the ship, whether charges are left
            // and whether a required receiver is missing, and returns the reason for refusing, or
            // None when the teleport started. Every client plays the start effect.
            TeleportRefusal refusal = teleportTimer.TryStart(Time.time, IsOnShipNow, hull.ResetCharges,
                TeleportReceiverMissing);
            if (refusal == TeleportRefusal.None)
            {
                core?.Report("Teleporting to the ship.");
                TeleportEffectsClientRpc(false);
                Plugin.Logger.LogInfo($"[Drone {DroneId}] Teleport to the ship started " +
                    $"({hull.ResetCharges} reset charges).");
            }
            else
            {
                // TeleportRefused can return null for a refusal that has no message, and then
                // nothing is reported.
                string lines = HullText.TeleportRefused(refusal);
                if (lines != null)
                    core?.Report(lines);
            }
        }

        private void UpdateTeleport()
        {
            // Proceeds only when TakeDue reports that the started teleport is due.
            if (hull == null || navigator == null || !teleportTimer.TakeDue(Time.time))
                return;

            // Re-check when due: the conditions may have changed during the delay.
            TeleportRefusal refusal = TeleportTimer.Check(IsOnShipNow, hull.ResetCharges, TeleportReceiverMissing);
            if (refusal != TeleportRefusal.None)
            {
                core?.Report(HullText.TeleportRefused(refusal) ?? "Teleport cancelled.");
                return;
            }

            // Before moving, the drone stops its task and route, lets go of any drone it tows and
            // leaves any drone towing it, so no tow link spans the jump.
            core?.Stop(CancelReason.Teleported);
            navigator.StopRoute();
            DropTowedDroneFromServer("Teleporting");
            LeaveTowFromServer("it was teleported");
            // With a teleport receiver the cargo rides along.
            bool receiverHoldsCargo = HasTeleportReceiver;
            if (!receiverHoldsCargo)
                DropCargo("Teleporting");
            // A failed move returns before FinishTeleport, which is where the charge is spent.
            // That keeps the "no reset charge was spent" message true.
            if (!navigator.TeleportToShip(out string failure))
            {
                core?.Report($"Teleport failed: {failure}. No reset charge was spent.");
                Plugin.Logger.LogWarning($"[Drone {DroneId}] Teleport to the ship failed: {failure}");
                return;
            }

            // dropOnShip is false here: the cargo was either dropped before the jump or is kept by
            // the receiver until the player drops it.
            FinishTeleport(dropOnShip: false);
            core?.Report(HullText.TeleportDone(hull.ResetCharges));
            if (receiverHoldsCargo && cargo != null && !cargo.Hold.IsEmpty)
                core?.Report("The receiver kept the cargo. Drop it with drop all.");
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Teleported to the ship " +
                $"({hull.ResetCharges} reset charges left" +
                $"{(hull.Disabled ? ", disabled" : "")}" +
                $"{(receiverHoldsCargo ? ", cargo kept" : "")}).");
        }

        /// <summary>A teleport receiver module gives the drone a ship-wide lifeline.</summary>
        internal bool HasTeleportReceiver => core?.Modules.Get("receiver") != null;

        /// <summary>True when modules are on, teleporting without a receiver is off, and this drone has no receiver.</summary>
        private bool TeleportReceiverMissing =>
            Plugin.BoundConfig.ModulesEnabled.Value && !Plugin.BoundConfig.TeleportWithoutReceiver.Value
            && !HasTeleportReceiver;

        /// <summary>A tow module lets the drone hitch another drone.</summary>
        internal bool HasTow => core?.Modules.Get("tow") != null;

        /// <summary>Where a towing drone hitches: the tow module's point, or the drone itself.</summary>
        internal Transform TowHookPoint
        {
            get
            {
                // Slot 5 of the shown module visuals serves as the hitch. When visuals are not
                // shown or that slot is missing, the drone's own transform is used.
                Transform hitch = moduleVisualsShown?.SlotTransform(5);
                return hitch != null ? hitch : transform;
            }
        }

        internal bool IsTowingDrone(DroneController target) => cargo != null && cargo.IsTowing(target);

        private DroneController FindTowedDrone()
        {
            // towedBy 0 means not towed, so an id of 0 would match every untowed drone. It returns
            // null early instead.
            int id = DroneId;
            if (id == 0)
                return null;
            // Linear scan of the registry. It returns the first spawned drone, other than this
            // one, whose towedBy holds this drone's id.
            foreach (DroneController drone in DroneRegistry.Snapshot)
            {
                if (drone == null || drone == this || !drone.IsSpawned || drone.towedBy.Value != id)
                    continue;
                return drone;
            }
            return null;
        }

        /// <summary>Hooks this drone onto a towing drone: the tower drags it from now on and its fall stops.</summary>
        internal void AttachToTowFromServer(DroneController tower)
        {
            if (!IsServer || !IsSpawned || tower == null)
                return;
            // The link lives on the towed side, as the towing drone's DroneId in the networked
            // towedBy. The fall state is cleared so the drone stops dropping while hitched.
            towedBy.Value = tower.DroneId;
            falling = false;
            fallSpeed = 0f;
            fallenDistance = 0f;
            fallGaveUp = false;
        }

        /// <summary>Lets go of the towing drone; a disabled drone starts falling again.</summary>
        internal bool ReleaseFromTowFromServer(DroneController tower = null)
        {
            if (!IsServer || !IsSpawned)
                return false;
            // Returns whether the drone ends up on the ship, after storing that through SetOnShip.
            bool wasAttached = towedBy.Value != 0;
            if (wasAttached)
                towedBy.Value = 0;

            // If a wall stands between the towing drone and this one, pull it back to the tower's side.
            if (tower != null && tower.IsSpawned)
            {
                // KeepOnTowersSide returns the position unchanged when nothing blocks, so the
                // assignment only runs on a real change.
                Vector3 clear = KeepOnTowersSide(tower, transform.position);
                if (clear != transform.position)
                    transform.position = clear;
            }

            // A drone that is still disabled records its pre-fall height, as at destruction, and
            // falls again from where it was let go.
            if (IsDisabled)
            {
                preFallParentedToShip = IsParentedToShip;
                preFallHeight = preFallParentedToShip ? transform.localPosition.y : transform.position.y;
                hasPreFallReference = true;
                fallGaveUp = false;
                StartFall();
            }
            bool onShip = IsOnShipNow;
            SetOnShip(onShip);
            return onShip;
        }

        /// <summary>
        /// Places a disabled towed drone at its slot behind the towing drone, facing away from the origin
        /// and resting no lower than the floor.
        /// </summary>
        internal void PlaceOnTowFromServer(DroneController tower, Vector3 slot, Vector3 origin)
        {
            // Acts only when both sides agree: this drone's towedBy names the tower, and the
            // tower's cargo is towing this drone.
            if (!IsServer || !IsSpawned || !IsDisabled || tower == null || towedBy.Value != tower.DroneId
                || !tower.IsTowingDrone(this))
                return;

            // The drone faces from origin toward the slot on the horizontal plane. If the two
            // coincide horizontally, it keeps its current facing flattened. If that is vertical
            // too, the rotation is left as it is.
            Vector3 heading = slot - origin;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f)
                heading = new Vector3(transform.forward.x, 0f, transform.forward.z);

            Vector3 previous = transform.position;
            if (heading.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);

            // Line the hitch point up with the slot, keep the drone on the tower's side of any wall,
            // then lift it onto the floor.
            Vector3 desired = KeepOnTowersSide(tower,
                slot - (TowHookPoint.position - transform.position));
            // The floor probe starts 0.5 above the higher of origin and desired height, and
            // reaches past desired by GroundClearance plus 1. For example, origin y 2 and desired
            // y 1 give a probe at y 2.5 with length 1.5 + GroundClearance + 1.
            Vector3 probe = new Vector3(desired.x, Mathf.Max(origin.y, desired.y) + 0.5f, desired.z);
            float floorY = FindGroundY(probe, (probe.y - desired.y) + GroundClearance + TowGroundSearch);
            if (desired.y < floorY)
                desired.y = floorY;

            transform.position = desired;
            SetInside(tower.IsInside);
            SetOnShip(tower.OnShip);
            // Only moves longer than 4 units (16 squared) are passed to SyncTeleport.
            if ((desired - previous).sqrMagnitude > TowTeleportDistance * TowTeleportDistance)
                SyncTeleport();
        }

        /// <summary>
        /// Pulls a position back over the towing drone, keeping its height, when a wall stands between them.
        /// </summary>
        private static Vector3 KeepOnTowersSide(DroneController tower, Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 towerPosition = tower.transform.position;
            // If a linecast from the tower to the position hits something, the position moves onto
            // the tower's x and z and keeps its own height. Without a round, the position is
            // returned unchanged.
            if (round == null || !Physics.Linecast(towerPosition, position, round.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                return position;
            return new Vector3(towerPosition.x, position.y, towerPosition.z);
        }

        /// <summary>Lets go of the drone this one is towing, if any.</summary>
        internal void DropTowedDroneFromServer(string why)
        {
            if (!IsServer || !IsSpawned || cargo == null)
                return;
            // An exception from the cargo is logged and not rethrown, so callers such as
            // UpdateTeleport go on to move the drone anyway.
            try
            {
                cargo.DropTowedDrone(why);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"[Drone {DroneId}] Letting go of the towed drone failed: {exception}");
            }
        }

        /// <summary>Lets go of the towing drone, if there is one.</summary>
        private void LeaveTowFromServer(string reason)
        {
            if (towedBy.Value == 0)
                return;
            DroneController tower = null;
            // The tower's cargo forgets this drone first, and then this side's link is cleared. If
            // the tower is not registered, only this side is released.
            if (DroneRegistry.TryGet(towedBy.Value, out DroneController found) && found != null)
            {
                tower = found;
                tower.cargo?.ForgetTowedDrone(this, reason);
            }
            ReleaseFromTowFromServer(tower);
        }

        /// <summary>
        /// Lets go once the tow is over: this drone is back online, or the towing drone is gone,
        /// disabled or no longer carrying it.
        /// </summary>
        private void CheckTowLink()
        {
            int towerId = towedBy.Value;
            if (towerId == 0)
                return;
            string reason = null;
            DroneRegistry.TryGet(towerId, out DroneController tower);
            // Checked in order, so a drone that is back online always lets go, whatever state its
            // tower is in. A disabled drone lets go when its tower is gone, disabled, or no longer
            // towing it.
            if (!IsDisabled)
                reason = "back online";
            else if (tower == null || !tower.IsSpawned)
                reason = "the towing drone is gone";
            else if (tower.IsDisabled)
                reason = "the towing drone is disabled";
            else if (!tower.IsTowingDrone(this))
                reason = "the towing drone let go";
            if (reason == null)
                return;
            // Only this drone's side is cleared here. The tower's cargo is not told.
            ReleaseFromTowFromServer(tower);
        }

        /// <summary>
        /// A teleport receiver brings the drone to the ship, provided the crew owns the ship teleporter
        /// and a reset charge is left for the trip.
        /// </summary>
        internal bool TryReceiverRescueFromServer(string where, out string failure)
        {
            // Returns false with failure left null when there is nothing to try, such as no
            // receiver. A failure text is set only when a receiver existed but could not bring the
            // drone back.
            failure = null;
            if (!IsServer || !IsSpawned || hull == null || navigator == null || !HasTeleportReceiver)
                return false;
            if (!DroneModuleBay.IsShipTeleporterOwned())
            {
                Plugin.Logger.LogInfo($"[Drone {DroneId}] Has a teleport receiver, but the crew doesn't own the ship teleporter.");
                failure = HullText.ReceiverFailed(noCharges: false);
                return false;
            }
            if (hull.ResetCharges <= 0)
            {
                Plugin.Logger.LogInfo($"[Drone {DroneId}] Has a teleport receiver, but no reset charge to teleport with.");
                // With no charge left, the noCharges: true wording of ReceiverFailed is used.
                // The other failures use false.
                failure = HullText.ReceiverFailed(noCharges: true);
                return false;
            }
            DropTowedDroneFromServer("Teleporting");
            LeaveTowFromServer("it was teleported");
            if (!navigator.TeleportToShip(out string navFailure))
            {
                Plugin.Logger.LogWarning($"[Drone {DroneId}] The teleport receiver couldn't bring the drone to the ship: {navFailure}");
                failure = HullText.ReceiverFailed(noCharges: false);
                return false;
            }

            // dropOnShip is true here: the cargo stays held through the jump and is dropped 0.5 s
            // after arrival by UpdateShipDrop.
            FinishTeleport(dropOnShip: true);
            core?.Report(HullText.ReceiverSaved(where, hull.ResetCharges));
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Was {where} when the ship left; the teleport receiver brought it to the ship " +
                $"({hull.ResetCharges} reset charges left{(hull.Disabled ? ", disabled" : "")}).");
            return true;
        }

        private void FinishTeleport(bool dropOnShip)
        {
            if (hull == null)
                return;
            // The charge is spent only after a successful move. A hull that is still disabled
            // records its height and starts falling at the destination.
            hull.TrySpendCharge();
            if (hull.Disabled)
            {
                preFallParentedToShip = IsParentedToShip;
                preFallHeight = preFallParentedToShip ? transform.localPosition.y : transform.position.y;
                hasPreFallReference = true;
                fallGaveUp = false;
                StartFall();
            }
            SyncHull();
            TeleportEffectsClientRpc(true, dropOnShip);
            if (dropOnShip)
                shipDropAt = Time.time + ShipDropDelay;
        }

        private void UpdateShipDrop()
        {
            // A negative shipDropAt means no drop is pending.
            if (shipDropAt < 0f || Time.time < shipDropAt)
                return;
            // Cleared before dropping, so each scheduled drop happens once.
            shipDropAt = -1f;
            DropCargo("Teleported to the ship");
        }

        [ClientRpc]
        private void TeleportEffectsClientRpc(bool arrived, bool beamOnArrival = false)
        {
            audio?.PlayTeleport(arrived);
            // The effect object is created on first use on each client and reused after that.
            teleportEffect ??= new DroneTeleportEffect(transform);
            if (arrived && beamOnArrival)
                teleportEffect.PlayArrival();
            else if (arrived)
                teleportEffect.OnArrived();
            else
                teleportEffect.PlayStart();
        }
    }
}
