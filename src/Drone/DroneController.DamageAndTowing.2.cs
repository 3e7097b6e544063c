/*
 * Handles server-side damage, reset, teleport, repair and towing for one drone. Melee and shotgun
 * hits arrive as server RPCs and are checked against the sender's living player, distance and rate
 * limits, and for shotguns also aim and line of sight. They then feed ApplyDamageFromServer, which
 * updates the hull, syncs it and, when health runs out, stops the drone and starts its fall.
 * Resets, teleports, receiver rescues and repair steps spend or restore hull charges and health,
 * and call RestoreHoverFromServer or StartFall to move the drone to match. Towing links a disabled
 * drone to another drone through the networked towedBy id, and CheckTowLink releases that link
 * once it no longer holds.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Core;
using LCDrone.Core.Behaviors;
using LCDrone.Core.DroneComms;
using LCDrone.Core.Hull;
using LCDrone.Core.Upgrades;
using LCDrone.Patches;
using LCDrone.Terminal;
using LCDrone.Unity;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable
{
    /// <summary>
    /// Any client may send this. The sender must be a living, controlled player within 4 units who
    /// sends a positive force and passes the per-sender rate limit, and the drone must not be
    /// disabled. A valid hit always deals 2 damage, whatever force is sent.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void DamageFromMeleeServerRpc(int force, ServerRpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;
        if (!IsValidNearbyAttacker(senderClientId, 4f) || force <= 0 || IsDisabled || !CheckMeleeRate(senderClientId))
        {
            return;
        }

        ApplyDamageFromServer(2, "melee");
    }

    /// <summary>
    /// Per-sender throttle: a hit is refused if the same client's last accepted melee hit was less
    /// than CommandInterval seconds ago in real time. Refused hits leave the stored time unchanged,
    /// so repeated attempts do not extend the wait.
    /// </summary>
    private bool CheckMeleeRate(ulong senderId)
    {
        float realtimeSinceStartup = Time.realtimeSinceStartup;
        if (lastMeleeHitTimes.TryGetValue(senderId, out var value) && realtimeSinceStartup - value < CommandInterval)
        {
            return false;
        }

        lastMeleeHitTimes[senderId] = realtimeSinceStartup;
        return true;
    }

    /// <summary>
    /// Only forwards the sender id; all checks on the claimed shot happen in
    /// ApplyShotgunDamageFromServer.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void DamageFromShotgunServerRpc(Vector3 origin, Vector3 direction, int force, ServerRpcParams rpcParams = default)
    {
        ApplyShotgunDamageFromServer(rpcParams.Receive.SenderClientId, origin, direction, force);
    }

    private void ApplyShotgunDamageFromServer(ulong senderId, Vector3 origin, Vector3 direction, int force)
    {
        // The shooter must be within 20 units. A direction shorter than 0.1 units is rejected
        // before it is normalized.
        if (!IsValidNearbyAttacker(senderId, 20f) || force <= 0 || IsDisabled || direction.sqrMagnitude < 0.01f)
        {
            return;
        }

        StartOfRound instance = StartOfRound.Instance;
        if (instance == null)
        {
            return;
        }

        float realtimeSinceStartup = Time.realtimeSinceStartup;
        // Per-sender 0.25 s cooldown. The time is stored only when a hit lands, so misses never
        // start it.
        if (lastShotgunHitTimes.TryGetValue(senderId, out var value) && realtimeSinceStartup - value < 0.25f)
        {
            return;
        }

        PlayerControllerB player = DronePlayers.GetPlayer(senderId);
        // The claimed origin must lie within 2.5 units of the shooter's camera, and the direction
        // within 35 degrees of where that camera faces.
        if (player == null || player.gameplayCamera == null || Vector3.Distance(player.gameplayCamera.transform.position, origin) > 2.5f || Vector3.Angle(player.gameplayCamera.transform.forward, direction) > 35f)
        {
            return;
        }

        Vector3 normalized = direction.normalized;
        // The cast starts 10 units behind the claimed origin and runs 15 units, so a drone
        // overlapping the muzzle is still swept. For an origin at z=0 facing +z, the sphere
        // travels from z=-10 to z=5 with radius 5.
        Vector3 origin2 = origin - normalized * 10f;
        Ray ray = new Ray(origin2, normalized);
        RaycastHit[] array = Physics.SphereCastAll(ray, 5f, 15f, 524288, QueryTriggerInteraction.Collide);
        // Hits are taken nearest first, and only colliders belonging to this drone count. The
        // first one that passes the cone and line-of-sight checks applies damage once, and the
        // loop stops there.
        foreach (RaycastHit raycastHit in array.OrderBy((RaycastHit hit) => hit.distance))
        {
            if (raycastHit.collider == null || raycastHit.collider.GetComponentInParent<DroneController>() != this)
            {
                continue;
            }

            bool flag = IsInShotgunCone(raycastHit.collider, origin, normalized, out var nearest);
            bool flag2 = flag && HasShotLineOfSight(origin, nearest, instance.collidersAndRoomMaskAndDefault);
            if (flag2)
            {
                lastShotgunHitTimes[senderId] = realtimeSinceStartup;
                ApplyDamageFromServer(DroneDamage.ShotgunFromForce(force), "shotgun");
                break;
            }
        }
    }

    /// <summary>
    /// Uses the collider point nearest the muzzle. Collider.ClosestPoint does not support
    /// non-convex mesh colliders, so those fall back to their bounding box. A point within 0.01
    /// units of the origin counts as inside the cone. Otherwise the angle between the aim and that
    /// point decides, through DroneDamage.IsInShotgunCone.
    /// </summary>
    internal static bool IsInShotgunCone(Collider droneCollider, Vector3 origin, Vector3 forward, out Vector3 nearest)
    {
        nearest = ((droneCollider is MeshCollider { convex: false }) ? droneCollider.bounds.ClosestPoint(origin) : droneCollider.ClosestPoint(origin));
        Vector3 vector = nearest - origin;
        return vector.sqrMagnitude < 0.0001f || DroneDamage.IsInShotgunCone(Vector3.Angle(forward, vector));
    }

    internal bool HasShotLineOfSight(Vector3 origin, Vector3 target, int layerMask)
    {
        return HasLineOfSight(origin, target, layerMask, logBlocker: true);
    }

    /// <summary>
    /// Casts from origin to target, ignoring triggers. Any hit on a collider that is not part of
    /// this drone, including another drone, blocks the shot, while this drone's own colliders never
    /// do. Points closer than 0.001 units count as visible.
    /// </summary>
    internal bool HasLineOfSight(Vector3 origin, Vector3 target, int layerMask, bool logBlocker = false)
    {
        Vector3 vector = target - origin;
        float magnitude = vector.magnitude;
        if (magnitude <= 0.001f)
        {
            return true;
        }

        RaycastHit[] array = Physics.RaycastAll(origin, vector / magnitude, magnitude, layerMask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit raycastHit in array)
        {
            if (raycastHit.collider != null)
            {
                DroneController componentInParent = raycastHit.collider.GetComponentInParent<DroneController>();
                if (componentInParent != this)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private bool IsValidNearbyAttacker(ulong clientId, float maxDistance)
    {
        PlayerControllerB player = DronePlayers.GetPlayer(clientId);
        // Distance is measured from the player's body, not the camera, to the drone's root.
        return player != null && player.isPlayerControlled && !player.isPlayerDead && Vector3.Distance(player.transform.position, base.transform.position) <= maxDistance;
    }

    /// <summary>
    /// Server-only. Docked or already disabled drones, non-positive damage and a missing hull are
    /// ignored. hull.ApplyDamage reports whether this hit disabled the drone and how much it took.
    /// If nothing was taken, there is no sync, cue or log.
    /// </summary>
    private void ApplyDamageFromServer(int damage, string source)
    {
        if (!base.IsServer || !base.IsSpawned || IsDisabled || IsDocked || damage <= 0 || hull == null)
        {
            return;
        }

        bool justDisabled = hull.ApplyDamage(damage, out var applied);
        if (applied <= 0)
        {
            return;
        }

        SyncHull();
        int health = hull.Health;
        // Hit noise is throttled to once per 0.5 s, and the disabling hit always plays without
        // moving the timer. Hits at t=1.0 and t=1.3: the first plays and sets nextHitNoise to 1.5,
        // and the second still sends a cue with playNoise false.
        bool playNoise = justDisabled || Time.time >= nextHitNoise;
        if (!justDisabled && playNoise)
        {
            nextHitNoise = Time.time + 0.5f;
        }
        SendAudioCue(justDisabled ? DroneAudio.Cue.Destroyed : DroneAudio.Cue.Damage, playNoise, true);

        Plugin.Logger.LogInfo($"[Drone {DroneId}] Took {damage} {source} damage ({health}/{hull.MaxHealth} health).");
        if (justDisabled)
        {
            // On disabling, repair progress is reset, commands and routes stop, and cargo drops.
            // The pre-fall height is then recorded, ship-local if the drone is parented to the
            // ship and world height otherwise, before the fall starts. RestoreHoverFromServer uses
            // that reference later.
            repairTimer.Reset();
            core?.Stop(CancelReason.DroneUnavailable);
            navigator?.StopRoute();
            navigator?.DisableForDamage();
            DropCargo("Disabled by damage");
            preFallParentedToShip = IsParentedToShip;
            preFallHeight = (preFallParentedToShip ? base.transform.localPosition.y : base.transform.position.y);
            hasPreFallReference = true;
            fallGaveUp = false;
            StartFall();
            core?.Report("Disabled: health depleted.");
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Disabled at 0 health.");
        }
    }

    internal static void ClearSessionState()
    {
        lastCommandTimes.Clear();
        bonusScrap.Clear();
    }

    /// <summary>
    /// Works only on a disabled drone. The sender must be a living player whose camera, or body if
    /// there is no camera, is within 4 units of the reset trigger, or of the drone if there is
    /// none. Failures of those checks are told to that client alone.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestResetServerRpc(ServerRpcParams serverRpcParams = default)
    {
        if (!base.IsServer || !base.IsSpawned || !IsDisabled || hull == null)
        {
            return;
        }

        ulong clientId = serverRpcParams.Receive.SenderClientId;
        PlayerControllerB player = DronePlayers.GetPlayer(clientId);
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
        {
            SendPrivateLine(clientId, DroneLogKind.Error, "Only a living player can reset a drone.");
            return;
        }

        Vector3 vector = ((resetTrigger != null) ? resetTrigger.transform.position : base.transform.position);
        Vector3 vector2 = ((player.gameplayCamera != null) ? player.gameplayCamera.transform.position : player.transform.position);
        if (Vector3.Distance(vector2, vector) > 4f)
        {
            SendPrivateLine(clientId, DroneLogKind.Error, $"Move closer to reset Drone {DroneId}.");
            return;
        }

        // A lack of charges is reported privately to the sender. Any other non-success result ends
        // the request with no message.
        ResetResult resetResult = hull.TryReset();
        switch (resetResult)
        {
            case ResetResult.NoCharges:
                SendPrivateLine(clientId, DroneLogKind.Error, HullText.ResetRefusedNoCharges(DroneId));
                return;
            case ResetResult.Success:
                break;
            default:
                return;
        }

        // The drone is lifted back to hover before the new hull values are synced and announced.
        RestoreHoverFromServer();
        SyncHull();
        core?.Report(HullText.ResetDone(hull.Health, hull.MaxHealth, hull.ResetCharges));
        Plugin.Logger.LogInfo($"[Drone {DroneId}] Reset by client {clientId} ({hull.Health}/{hull.MaxHealth} health, " + $"{hull.ResetCharges} reset charges left).");
    }

    /// <summary>
    /// Clears the tow link and all fall state. If the ship has not landed, is leaving, or
    /// StartOfRound is missing, the drone is moved directly and a teleport sync is sent. With the
    /// ship landed, only a successful elevator restore by the navigator moves and syncs it.
    /// </summary>
    private void RestoreHoverFromServer()
    {
        if (towedBy.Value != 0)
        {
            towedBy.Value = 0;
        }

        falling = false;
        fallSpeed = 0f;
        fallenDistance = 0f;
        fallGaveUp = false;
        StartOfRound instance = StartOfRound.Instance;
        if (instance == null || !instance.shipHasLanded || instance.shipIsLeaving)
        {
            // A ship-parented drone that fell while parented, or that has no reference, gets back
            // its recorded local height, or the rest height for its id. Any other case rises 0.65
            // units from where it lies.
            if (IsParentedToShip && (preFallParentedToShip || !hasPreFallReference))
            {
                Vector3 localPosition = base.transform.localPosition;
                localPosition.y = (hasPreFallReference ? preFallHeight : DroneSpawner.GetShipRestPosition(DroneId).y);
                base.transform.localPosition = localPosition;
            }
            else
            {
                base.transform.position += Vector3.up * 0.65f;
            }

            SyncTeleport();
        }
        else if (navigator != null && navigator.RestoreHoverInElevator())
        {
            SyncTeleport();
        }
    }

    /// <summary>
    /// Only starts a countdown in teleportTimer, which checks whether the drone is on the ship, its
    /// reset charges and whether a receiver is required. The actual move happens later in
    /// UpdateTeleport. A refusal with no text is silent.
    /// </summary>
    internal void RequestTeleportFromServer()
    {
        if (!base.IsServer || !base.IsSpawned || hull == null || navigator == null)
        {
            return;
        }
        TeleportRefusal teleportRefusal = teleportTimer.TryStart(Time.time, IsOnShipNow, hull.ResetCharges, TeleportReceiverMissing);
        if (teleportRefusal == TeleportRefusal.None)
        {
            core?.Report("Teleporting to the ship.");
            TeleportEffectsClientRpc(arrived: false);
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Teleport to the ship started ({hull.ResetCharges} reset charges).");
        }
        else
        {
            string text = HullText.TeleportRefused(teleportRefusal);
            if (text != null)
            {
                core?.Report(text);
            }
        }
    }

    /// <summary>
    /// Polled on the server. It proceeds only once TakeDue reports the countdown due, and the
    /// conditions are checked again because they may have changed while waiting.
    /// </summary>
    private void UpdateTeleport()
    {
        if (hull == null || navigator == null) { return; }
        if (!teleportTimer.TakeDue(Time.time))
        {
            return;
        }

        TeleportRefusal teleportRefusal = TeleportTimer.Check(IsOnShipNow, hull.ResetCharges, TeleportReceiverMissing);
        if (teleportRefusal != 0)
        {
            core?.Report(HullText.TeleportRefused(teleportRefusal) ?? "Teleport cancelled.");
            return;
        }

        // Order: stop commands and route, let go of any towed drone, leave any tow, then drop
        // cargo unless a receiver keeps it. All of this happens before the move.
        core?.Stop(CancelReason.Teleported);
        navigator.StopRoute();
        DropTowedDroneFromServer("Teleporting");
        LeaveTowFromServer("it was teleported");
        bool flag = HasTeleportReceiver;
        if (!flag)
        {
            DropCargo("Teleporting");
        }

        // A failed move returns before FinishTeleport, which is where the charge is spent, so
        // nothing is used up.
        if (!navigator.TeleportToShip(out var failure))
        {
            core?.Report("Teleport failed: " + failure + ". No reset charge was spent.");
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Teleport to the ship failed: {failure}");
            return;
        }

        // dropOnShip is false here because cargo was either dropped already or deliberately kept
        // by the receiver.
        FinishTeleport(dropOnShip: false);
        core?.Report(HullText.TeleportDone(hull.ResetCharges));
        if (flag && cargo != null && !cargo.Hold.IsEmpty)
        {
            core?.Report("The receiver kept the cargo. Drop it with drop all.");
        }

        Plugin.Logger.LogInfo($"[Drone {DroneId}] Teleported to the ship ({hull.ResetCharges} reset charges left" + (hull.Disabled ? ", disabled" : "") + (flag ? ", cargo kept" : "") + ").");
    }

    /// <summary>
    /// True when a module named "receiver" is installed; false when there is no core.
    /// </summary>
    internal bool HasTeleportReceiver => core?.Modules.Get("receiver") != null;

    /// <summary>
    /// Blocks teleports only when modules are enabled, the config does not allow teleporting
    /// without a receiver, and none is installed. With modules disabled it never blocks.
    /// </summary>
    private bool TeleportReceiverMissing
    {
        get
        {
            if (Plugin.BoundConfig.ModulesEnabled.Value)
            {
                return !Plugin.BoundConfig.TeleportWithoutReceiver.Value && !HasTeleportReceiver;
            }

            return false;
        }
    }

    internal bool HasTow => core?.Modules.Get("tow") != null;

    /// <summary>
    /// Uses module visual slot 5 when module visuals are shown and that slot exists, otherwise the
    /// drone's own root.
    /// </summary>
    internal Transform TowHookPoint
    {
        get
        {
            Transform slot = moduleVisualsShown?.SlotTransform(5);
            return slot != null ? slot : base.transform;
        }
    }

    internal bool IsTowingDrone(DroneController target)
    {
        return cargo != null && cargo.IsTowing(target);
    }

    /// <summary>
    /// Returns the first other spawned drone whose towedBy holds this drone's id. An id of 0
    /// returns null at once, since 0 also means "not towed" and would match every untowed drone.
    /// </summary>
    private DroneController FindTowedDrone()
    {
        int droneId = DroneId;
        if (droneId == 0)
        {
            return null;
        }

        foreach (DroneController item in DroneRegistry.Snapshot)
        {
            if (item != null && item != this && item.IsSpawned && item.towedBy.Value == droneId)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Stores the tower's id in the networked towedBy and cancels any fall, so the drone stops
    /// falling once linked.
    /// </summary>
    internal void AttachToTowFromServer(DroneController tower)
    {
        if (!base.IsServer || !base.IsSpawned || tower == null)
        {
            return;
        }

        towedBy.Value = tower.DroneId;
        falling = false;
        fallSpeed = 0f;
        fallenDistance = 0f;
        fallGaveUp = false;
    }

    /// <summary>
    /// Clears the link. When a spawned tower is given, the drone is pulled back to the tower's side
    /// of any wall. A disabled drone then starts falling from where it is. Returns the updated
    /// on-ship state, which is also applied.
    /// </summary>
    internal bool ReleaseFromTowFromServer(DroneController tower = null)
    {
        if (!base.IsServer || !base.IsSpawned)
        {
            return false;
        }

        if (towedBy.Value != 0)
        {
            towedBy.Value = 0;
        }

        if (tower != null && tower.IsSpawned)
        {
            Vector3 vector = KeepOnTowersSide(tower, base.transform.position);
            if (vector != base.transform.position)
            {
                base.transform.position = vector;
            }
        }

        if (IsDisabled)
        {
            preFallParentedToShip = IsParentedToShip;
            preFallHeight = (preFallParentedToShip ? base.transform.localPosition.y : base.transform.position.y);
            hasPreFallReference = true;
            fallGaveUp = false;
            StartFall();
        }

        bool isOnShipNow = IsOnShipNow;
        SetOnShip(isOnShipNow);
        return isOnShipNow;
    }

    /// <summary>
    /// Acts only while this drone is disabled, linked to this tower, and the tower's cargo also
    /// reports towing it. The drone faces the horizontal direction from origin to slot, or keeps
    /// its own forward when that direction is zero. It is then placed so its hook point sits on the
    /// slot.
    /// </summary>
    internal void PlaceOnTowFromServer(DroneController tower, Vector3 slot, Vector3 origin)
    {
        if (!base.IsServer || !base.IsSpawned || !IsDisabled || tower == null || towedBy.Value != tower.DroneId || !tower.IsTowingDrone(this))
        {
            return;
        }

        Vector3 vector = slot - origin;
        vector.y = 0f;
        if (vector.sqrMagnitude < 0.0001f)
        {
            vector = new Vector3(base.transform.forward.x, 0f, base.transform.forward.z);
        }

        Vector3 position = base.transform.position;
        if (vector.sqrMagnitude > 0.0001f)
        {
            base.transform.rotation = Quaternion.LookRotation(vector.normalized, Vector3.up);
        }

        // If the hook point is 0.3 units above the drone's root, the root is placed 0.3 units
        // below the slot. The result is kept on the tower's side of walls.
        Vector3 vector2 = KeepOnTowersSide(tower, slot - (TowHookPoint.position - base.transform.position));
        // The ground probe starts 0.5 units above the higher of origin and target, and its length
        // reaches GroundClearance plus 1 below the target. Origin y=2 and target y=1 give a start
        // at 2.5 and a length of 2.5 plus GroundClearance. A ground height above the target lifts
        // the drone to it.
        Vector3 from = new Vector3(vector2.x, Mathf.Max(origin.y, vector2.y) + 0.5f, vector2.z);
        float num = FindGroundY(from, from.y - vector2.y + GroundClearance + 1f);
        if (vector2.y < num)
        {
            vector2.y = num;
        }

        base.transform.position = vector2;
        // Inside and on-ship flags follow the tower, so the towed drone shares its location state.
        SetInside(tower.IsInside);
        SetOnShip(tower.OnShip);
        // Only jumps longer than 4 units (16 squared) call SyncTeleport.
        if ((vector2 - position).sqrMagnitude > 16f)
        {
            SyncTeleport();
        }
    }

    /// <summary>
    /// If the straight line from the tower to the position hits level geometry, the position is
    /// pulled to the tower's x and z while keeping its height. Without StartOfRound no check is
    /// made.
    /// </summary>
    private static Vector3 KeepOnTowersSide(DroneController tower, Vector3 position)
    {
        StartOfRound instance = StartOfRound.Instance;
        Vector3 position2 = tower.transform.position;
        if (instance == null || !Physics.Linecast(position2, position, instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            return position;
        }

        return new Vector3(position2.x, position.y, position2.z);
    }

    internal void DropTowedDroneFromServer(string why)
    {
        if (!base.IsServer || !base.IsSpawned || cargo == null)
        {
            return;
        }

        try
        {
            // Exceptions are logged and not rethrown, so teleports and rescues that call this
            // carry on.
            cargo.DropTowedDrone(why);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Letting go of the towed drone failed: {ex}");
        }
    }

    /// <summary>
    /// The tower's cargo forgets this drone first so it stops towing. The drone is released even
    /// when the tower id is not in the registry, with no wall correction in that case.
    /// </summary>
    private void LeaveTowFromServer(string reason)
    {
        if (towedBy.Value == 0)
        {
            return;
        }

        DroneController tower = null;
        if (DroneRegistry.TryGet(towedBy.Value, out var drone) && drone != null)
        {
            tower = drone;
            tower.cargo?.ForgetTowedDrone(this, reason);
        }

        ReleaseFromTowFromServer(tower);
    }

    /// <summary>
    /// Releases the link when this drone is back online, the tower is missing or unspawned, the
    /// tower is disabled, or the tower no longer reports towing it. Checks run in that order, and
    /// an intact link is left as is.
    /// </summary>
    private void CheckTowLink()
    {
        int tower = towedBy.Value;
        if (tower == 0)
        {
            return;
        }

        string reason = null;
        DroneController towingDrone;
        DroneRegistry.TryGet(tower, out towingDrone);
        if (!IsDisabled)
        {
            reason = "back online";
        }
        else if (towingDrone == null || !towingDrone.IsSpawned)
        {
            reason = "the towing drone is gone";
        }
        else if (towingDrone.IsDisabled)
        {
            reason = "the towing drone is disabled";
        }
        else if (!towingDrone.IsTowingDrone(this))
        {
            reason = "the towing drone let go";
        }

        if (reason != null)
        {
            ReleaseFromTowFromServer(towingDrone);
        }
    }

    /// <summary>
    /// Rescue used when the ship leaves while the drone is elsewhere, with where naming the place.
    /// It needs a receiver, an owned ship teleporter and at least one reset charge. On failure it
    /// returns false with text for the caller. Cargo is not dropped before the move; instead it is
    /// dropped 0.5 s after arrival.
    /// </summary>
    internal bool TryReceiverRescueFromServer(string where, out string failure)
    {
        failure = null;
        if (!base.IsServer || !base.IsSpawned || hull == null || navigator == null || !HasTeleportReceiver)
        {
            return false;
        }

        if (!DroneModuleBay.IsShipTeleporterOwned())
        {
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Has a teleport receiver, but the crew doesn't own the ship teleporter.");
            failure = HullText.ReceiverFailed(false);
            return false;
        }
        if (hull.ResetCharges <= 0)
        {
            Plugin.Logger.LogInfo($"[Drone {DroneId}] Has a teleport receiver, but no reset charge to teleport with.");
            failure = HullText.ReceiverFailed(true);
            return false;
        }
        DropTowedDroneFromServer("Teleporting");
        LeaveTowFromServer("it was teleported");
        if (!navigator.TeleportToShip(out var failure2))
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] The teleport receiver couldn't bring the drone to the ship: {failure2}");
            failure = HullText.ReceiverFailed(false);
            return false;
        }
        FinishTeleport(dropOnShip: true);
        core?.Report(HullText.ReceiverSaved(where, hull.ResetCharges));
        Plugin.Logger.LogInfo($"[Drone {DroneId}] Was {where} when the ship left; the teleport receiver brought it to the ship " + $"({hull.ResetCharges} reset charges left" + (hull.Disabled ? ", disabled" : "") + ").");
        return true;
    }

    /// <summary>
    /// Spends a charge. If the hull is disabled at that point, the drone falls from where it
    /// arrived, using the same pre-fall reference as a damage disable. Clients are then told it
    /// arrived.
    /// </summary>
    private void FinishTeleport(bool dropOnShip)
    {
        if (hull != null)
        {
            hull.TrySpendCharge();
            if (hull.Disabled)
            {
                preFallParentedToShip = IsParentedToShip;
                preFallHeight = (preFallParentedToShip ? base.transform.localPosition.y : base.transform.position.y);
                hasPreFallReference = true;
                fallGaveUp = false;
                StartFall();
            }

            SyncHull();
            TeleportEffectsClientRpc(arrived: true, dropOnShip);
            if (dropOnShip)
            {
                // UpdateShipDrop drops the cargo once this time passes. A negative value means no
                // drop is pending.
                shipDropAt = Time.time + 0.5f;
            }
        }
    }

    /// <summary>
    /// Fires once per scheduled drop, clearing shipDropAt to -1 before dropping.
    /// </summary>
    private void UpdateShipDrop()
    {
        if (!(shipDropAt < 0f) && !(Time.time < shipDropAt))
        {
            shipDropAt = -1f;
            DropCargo("Teleported to the ship");
        }
    }

    /// <summary>
    /// Runs on every client and creates the effect on first use. Three cases: departure, arrival
    /// with a beam for receiver rescues, and plain arrival after a normal teleport.
    /// </summary>
    [ClientRpc]
    private void TeleportEffectsClientRpc(bool arrived, bool beamOnArrival = false)
    {
        audio?.PlayTeleport(arrived);
        if (teleportEffect == null)
        {
            teleportEffect = new DroneTeleportEffect(base.transform);
        }
        if (arrived && beamOnArrival)
        {
            teleportEffect.PlayArrival();
        }
        else if (arrived)
        {
            teleportEffect.OnArrived();
        }
        else
        {
            teleportEffect.PlayStart();
        }
    }

    private void UpdateRepair()
    {
        if (hull == null)
        {
            return;
        }
        // A NextRepairStepTime of zero or less means no repair step is pending, so progress is
        // discarded.
        if (hull.NextRepairStepTime <= 0f)
        {
            repairTimer.Reset();
            return;
        }
        PlayerControllerB sprayer = WeedKillerRepair.GetSprayer(this);
        // The timer advances while a player sprays weed killer on the drone, and it reports true
        // when a repair step is due.
        if (!repairTimer.Update(sprayer != null, Time.time, Time.deltaTime, hull.NextRepairStepTime))
        {
            return;
        }
        RepairStepResult repairStepResult = hull.RepairStep();
        if (!repairStepResult.Changed)
        {
            return;
        }

        // A step that brings the drone back online also lifts it back to hover before the sync.
        if (repairStepResult.Outcome == RepairOutcome.BackOnline)
        {
            RestoreHoverFromServer();
        }
        SyncHull();
        SendAudioCue(repairStepResult.Outcome == RepairOutcome.ChargeAdded ? DroneAudio.Cue.RepairCharge : DroneAudio.Cue.RepairHealth, false, true);
        if (repairStepResult.Outcome == RepairOutcome.BackOnline)
        {
            core?.Report($"Repaired: back online at {hull.Health}/{hull.MaxHealth} HP.");
        }
        else if (repairStepResult.Outcome == RepairOutcome.ChargeAdded)
        {
            core?.Report($"Repaired: reset charge added ({hull.ResetCharges}/{hull.MaxResetCharges}).");
        }
    }

    internal void OvernightRepairFromServer()
    {
        if (base.IsServer && base.IsSpawned && hull != null)
        {
            // Disabled state is read before the repair, so the drone knows afterwards whether it
            // came back online and needs to be lifted to hover.
            bool disabled = hull.Disabled;
            if (hull.OvernightRepair())
            {
                repairTimer.Reset();
                if (disabled)
                {
                    RestoreHoverFromServer();
                }
                SyncHull();
                core?.Report($"Overnight repair: {hull.Health}/{hull.MaxHealth} HP, reset charges {hull.ResetCharges}/{hull.MaxResetCharges}.");
                Plugin.Logger.LogInfo($"[Drone {DroneId}] Overnight repair ({hull.Health}/{hull.MaxHealth} health, {hull.ResetCharges} reset charges" + (disabled ? ", back online" : "") + ").");
            }
        }
    }

    /// <summary>
    /// Server-only. It iterates over a copy of the registry. Each drone's pending teleport is
    /// cancelled, and the navigator is told whether one was aborted. A failure on one drone is
    /// logged so the rest are still handled.
    /// </summary>
    internal static void ShipDepartedAllFromServer()
    {
        NetworkManager singleton = NetworkManager.Singleton;
        if (singleton == null || !singleton.IsServer)
        {
            return;
        }

        foreach (DroneController item in DroneRegistry.All.ToArray())
        {
            if (!(item == null) && item.IsSpawned)
            {
                try
                {
                    bool teleportAborted = item.teleportTimer.Cancel();
                    item.navigator?.OnShipDeparted(teleportAborted);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"[Drone {item.DroneId}] Handling the ship's departure failed: {ex}");
                }
            }
        }
    }

    /// <summary>
    /// Only drones on the ship at that moment are repaired, and each failure is logged separately.
    /// </summary>
    internal static void OvernightRepairAllFromServer()
    {
        NetworkManager singleton = NetworkManager.Singleton;
        if (singleton == null || !singleton.IsServer)
        {
            return;
        }

        foreach (DroneController item in DroneRegistry.All.ToArray())
        {
            if (!(item == null) && item.IsOnShipNow)
            {
                try
                {
                    item.OvernightRepairFromServer();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"[Drone {item.DroneId}] Overnight repair failed: {ex}");
                }
            }
        }
    }

    /// <summary>
    /// Counts as on the ship when docked, parented to the ship, or strictly inside the ship room
    /// according to the navigator.
    /// </summary>
    internal bool IsOnShipNow => IsDocked || IsParentedToShip || (navigator != null && navigator.IsStrictlyInShipRoom());

    /// <summary>
    /// With upgrades disabled in the config, NoUpgrades is used both for stats and for the synced
    /// upgrade levels.
    /// </summary>
    private DroneUpgrades EffectiveUpgrades()
    {
        if (!Plugin.BoundConfig.UpgradesEnabled.Value)
        {
            return NoUpgrades;
        }
        return upgrades;
    }

    private DroneStats ComputeStats()
    {
        return DroneStats.Compute(Plugin.BoundConfig.MaxHealth.Value, EffectiveUpgrades());
    }

    /// <summary>
    /// Server-only. It recomputes stats from the configured max health and the effective upgrades,
    /// and passes them to the hull along with grantIncrease. It then syncs the packed levels when
    /// they changed, sets the speed modifier under upgradeSpeedSource, sets cargo capacity, and
    /// syncs the hull.
    /// </summary>
    private void ApplyUpgradeStats(bool grantIncrease = false)
    {
        if (!base.IsServer || hull == null)
        {
            return;
        }

        DroneStats droneStats = ComputeStats();
        hull.SetStats(droneStats.MaxHealth, droneStats.MaxResetCharges, droneStats.ResetHealthBonus, grantIncrease);
        uint value = EffectiveUpgrades().Pack();
        if (upgradeLevels.Value != value)
        {
            upgradeLevels.Value = value;
        }
        navigator?.SetSpeedModifier(upgradeSpeedSource, droneStats.SpeedMultiplier);
        if (cargo != null)
        {
            cargo.Hold.MaxPounds = droneStats.MaxPounds;
        }
        SyncHull();
    }
}
