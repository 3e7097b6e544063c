/*
 * Lets hostile creatures damage, target or slow the drone, with the server deciding every outcome.
 * A Report method runs on the client that owns the enemy and screens out cheap cases. It then
 * either calls the server-side method directly when that client is the host, or sends a ServerRpc
 * with the enemy's NetworkObjectId. Each ServerRpc looks the id up again and passes on the RPC
 * sender's client id, so the server can require that the reporter owns that enemy before it
 * rechecks state and distance or overlap. Per-enemy timestamp dictionaries give cooldowns, and
 * hash sets allow one hit per attack until the Prune methods clear them; Nutcracker targeting is
 * mirrored to every client through ClientRpcs.
 */
using LCDrone.Core.Hull;
using LCDrone.Patches;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable, IVisibleThreat {
    /// <summary>
    /// RequireOwnership is false so any client, not only the drone's owner, can report. The sender
    /// comes from rpcParams rather than an argument, and ids that are no longer spawned are dropped
    /// silently.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SnareFleaCollisionServerRpc(ulong fleaNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(fleaNetworkObjectId, out var networkObject)) return;

        var flea = networkObject.GetComponent<CentipedeAI>();
        if (flea != null)
            ApplySnareFleaCollisionFromServer(flea, rpcParams.Receive.SenderClientId);
    }

    private void ApplySnareFleaCollisionFromServer(CentipedeAI flea, ulong senderId) {
        // A hit counts only while the flea is in state 2 and clinging to the ceiling, within 2.15
        // units; the squared compare (about 4.62) skips a square root. Add runs last, so the id is
        // recorded only when every other check passed, and a repeat during the same drop returns
        // false and deals no damage.
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !snareFleaAttacksDrone.Value ||
            flea == null || !flea.IsSpawned || flea.OwnerClientId != senderId || flea.isEnemyDead ||
            flea.currentBehaviourStateIndex != 2 || !flea.clingingToCeiling ||
            (flea.transform.position - transform.position).sqrMagnitude > 2.15f * 2.15f ||
            !snareFleasHitDuringDrop.Add(flea.NetworkObjectId)) return;

        ApplyDamageFromServer(DroneDamage.SnareFlea, "Snare Flea");
    }

    /// <summary>
    /// Frees a flea for future hits once it is despawned, dead, or no longer in state 2 while
    /// clinging. Ids are gathered first and removed afterwards because a HashSet cannot be changed
    /// while it is being enumerated, and the reused collection avoids allocating on each call.
    /// </summary>
    private void PruneSnareFleaDropHits() {
        if (snareFleasHitDuringDrop.Count == 0 || NetworkManager == null) return;

        completedSnareFleaDrops.Clear();
        foreach (var fleaId in snareFleasHitDuringDrop) {
            NetworkObject? networkObject = null;
            var stillDropping = NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(fleaId, out networkObject) &&
                                networkObject.TryGetComponent<CentipedeAI>(out var flea) && !flea.isEnemyDead &&
                                flea.currentBehaviourStateIndex == 2 && flea.clingingToCeiling;
            if (!stillDropping) completedSnareFleaDrops.Add(fleaId);
        }

        foreach (var fleaId in completedSnareFleaDrops) snareFleasHitDuringDrop.Remove(fleaId);
    }

    /// <summary>
    /// Runs where this client owns the barber. On the host, the server client id stands in as
    /// sender, so the ownership check in ApplyBarberCollisionFromServer still passes.
    /// </summary>
    internal void ReportBarberCollision(ClaySurgeonAI barber) {
        if (!IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !barberAttacksDrone.Value ||
            barber == null || !barber.IsOwner || barber.isEnemyDead || barber.stunNormalizedTimer > 0f) return;

        if (IsServer) {
            ApplyBarberCollisionFromServer(barber, NetworkManager.ServerClientId);
            return;
        }

        BarberCollisionServerRpc(barber.NetworkObjectId);
    }

    [ServerRpc(RequireOwnership = false)]
    private void BarberCollisionServerRpc(ulong barberNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(barberNetworkObjectId, out var networkObject)) return;

        var barber = networkObject.GetComponent<ClaySurgeonAI>();
        if (barber != null)
            ApplyBarberCollisionFromServer(barber, rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// The server does not trust the report's position; it runs its own collider overlap test as
    /// the last check before the cooldown.
    /// </summary>
    private void ApplyBarberCollisionFromServer(ClaySurgeonAI barber, ulong senderId) {
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !barberAttacksDrone.Value ||
            barber == null || !barber.IsSpawned || barber.OwnerClientId != senderId || barber.isEnemyDead ||
            barber.stunNormalizedTimer > 0f || !IsInsideBarberTrigger(barber)) return;

        // Cooldown of 1 second per barber on unscaled real time, stored only when damage lands: a
        // hit at 10.0 blocks a report at 10.6 and allows one at 11.0.
        var now = Time.realtimeSinceStartup;
        if (lastBarberHitTimes.TryGetValue(barber.NetworkObjectId, out var lastHitTime) && now - lastHitTime < 1f) return;

        lastBarberHitTimes[barber.NetworkObjectId] = now;
        ApplyDamageFromServer(DroneDamage.Barber, "Barber scissors");
    }

    /// <summary>
    /// Tries every enabled trigger collider on the barber's EnemyAICollisionDetect objects against
    /// every enabled solid collider on the drone at their current poses. It returns true on the
    /// first pair that ComputePenetration finds overlapping, and false if there are no colliders or
    /// none overlap.
    /// </summary>
    private bool IsInsideBarberTrigger(ClaySurgeonAI barber) {
        var droneColliders = GetComponentsInChildren<Collider>();
        var barberTriggers = barber.GetComponentsInChildren<EnemyAICollisionDetect>();
        foreach (var barberTrigger in barberTriggers) {
            var barberCollider = barberTrigger.GetComponent<Collider>();
            if (barberCollider == null || !barberCollider.enabled || !barberCollider.isTrigger) continue;

            foreach (var droneCollider in droneColliders) {
                if (droneCollider == null || !droneCollider.enabled || droneCollider.isTrigger) continue;
                if (Physics.ComputePenetration(
                        barberCollider, barberCollider.transform.position, barberCollider.transform.rotation,
                        droneCollider, droneCollider.transform.position, droneCollider.transform.rotation,
                        out _, out _))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only state 1 is reported; the server repeats this check, adds a loaded-gun check, and also
    /// does its own sight test.
    /// </summary>
    internal void ReportNutcrackerSight(NutcrackerEnemyAI nutcracker) {
        if (!IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !nutcrackerAttacksDrone.Value ||
            nutcracker == null || !nutcracker.IsOwner || nutcracker.isEnemyDead || nutcracker.stunNormalizedTimer > 0f ||
            nutcracker.currentBehaviourStateIndex != 1) return;

        if (IsServer) {
            RegisterNutcrackerTargetFromServer(nutcracker, NetworkManager.ServerClientId);
            return;
        }

        NutcrackerSightServerRpc(nutcracker.NetworkObjectId);
    }

    [ServerRpc(RequireOwnership = false)]
    private void NutcrackerSightServerRpc(ulong nutcrackerNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(nutcrackerNetworkObjectId, out var networkObject)) return;

        var nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
        if (nutcracker != null)
            RegisterNutcrackerTargetFromServer(nutcracker, rpcParams.Receive.SenderClientId);
    }

    private void RegisterNutcrackerTargetFromServer(NutcrackerEnemyAI nutcracker, ulong senderId) {
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !nutcrackerAttacksDrone.Value ||
            nutcracker == null || !nutcracker.IsSpawned || nutcracker.OwnerClientId != senderId ||
            nutcracker.isEnemyDead || nutcracker.stunNormalizedTimer > 0f || nutcracker.currentBehaviourStateIndex != 1 ||
            nutcracker.gun == null || nutcracker.gun.shellsLoaded <= 0) return;

        // Sight is checked before registering, so a failed sight test leaves no target behind;
        // clients are told only when both calls succeed.
        if (!NutcrackerDronePatches.CanServerSeeDrone(nutcracker, this) ||
            !NutcrackerDronePatches.TryRegisterServerTarget(nutcracker, this)) return;

        NutcrackerTargetClientRpc(nutcracker.NetworkObjectId);
    }

    /// <summary>
    /// Unlike the reports, cancelling skips the disabled, inside and on-ship checks, so a target
    /// can still be released after the drone leaves or is disabled.
    /// </summary>
    internal void CancelNutcrackerTarget(NutcrackerEnemyAI nutcracker) {
        if (!IsSpawned || nutcracker == null || !nutcracker.IsOwner) return;

        if (IsServer) {
            CancelNutcrackerTargetFromServer(nutcracker, NetworkManager.ServerClientId);
            return;
        }

        NutcrackerCancelServerRpc(nutcracker.NetworkObjectId);
    }

    [ServerRpc(RequireOwnership = false)]
    private void NutcrackerCancelServerRpc(ulong nutcrackerNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(nutcrackerNetworkObjectId, out var networkObject)) return;

        var nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
        if (nutcracker != null)
            CancelNutcrackerTargetFromServer(nutcracker, rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// The clear is broadcast only when CancelServerTarget returns true; the shot-finished
    /// ClientRpc is reused to drop the target on clients.
    /// </summary>
    private void CancelNutcrackerTargetFromServer(NutcrackerEnemyAI nutcracker, ulong senderId) {
        if (!IsServer || !IsSpawned || nutcracker == null || !nutcracker.IsSpawned ||
            nutcracker.OwnerClientId != senderId || !NutcrackerDronePatches.CancelServerTarget(nutcracker, this)) return;

        NutcrackerShotFinishedClientRpc(nutcracker.NetworkObjectId);
    }

    /// <summary>
    /// Runs on every client, the host included; a client that has no such spawned object ignores
    /// the call.
    /// </summary>
    [ClientRpc]
    private void NutcrackerTargetClientRpc(ulong nutcrackerNetworkObjectId) {
        var singleton = NetworkManager.Singleton;
        if (singleton != null &&
            singleton.SpawnManager.SpawnedObjects.TryGetValue(nutcrackerNetworkObjectId, out var networkObject) &&
            networkObject.TryGetComponent<NutcrackerEnemyAI>(out var nutcracker))
            NutcrackerDronePatches.SetTarget(nutcracker, this);
    }

    /// <summary>
    /// Takes no sender id, so there is no ownership check here; it still requires the drone to be
    /// active, inside and off the ship, and the Nutcracker alive.
    /// </summary>
    internal void ApplyNutcrackerShotDamageFromServer(NutcrackerEnemyAI nutcracker) {
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !nutcrackerAttacksDrone.Value ||
            nutcracker == null || !nutcracker.IsSpawned || nutcracker.isEnemyDead) return;

        ApplyDamageFromServer(DroneDamage.NutcrackerShot, "Nutcracker shotgun");
    }

    /// <summary>
    /// Only broadcasts the clear to clients, with none of the drone state checks, so it works while
    /// the drone is disabled.
    /// </summary>
    internal void FinishNutcrackerShotServer(NutcrackerEnemyAI nutcracker) {
        if (!IsServer || !IsSpawned || nutcracker == null || !nutcracker.IsSpawned) return;

        NutcrackerShotFinishedClientRpc(nutcracker.NetworkObjectId);
    }

    [ClientRpc]
    private void NutcrackerShotFinishedClientRpc(ulong nutcrackerNetworkObjectId) {
        var singleton = NetworkManager.Singleton;
        if (singleton != null &&
            singleton.SpawnManager.SpawnedObjects.TryGetValue(nutcrackerNetworkObjectId, out var networkObject) &&
            networkObject.TryGetComponent<NutcrackerEnemyAI>(out var nutcracker))
            NutcrackerDronePatches.ClearTarget(nutcracker);
    }

    /// <summary>
    /// No inside check here, unlike most of the other creature reports. A client-side throttle of
    /// 0.4 seconds per swarm limits RPC traffic; it is stamped before sending, so it applies even
    /// when the server later rejects the hit.
    /// </summary>
    internal void ReportCircuitBeeCollision(RedLocustBees bees) {
        if (!IsSpawned || IsDisabled || onShip.Value || !circuitBeesAttackDrone.Value || bees == null ||
            !bees.IsOwner || bees.isEnemyDead || bees.stunNormalizedTimer > 0f) return;

        var now = Time.realtimeSinceStartup;
        if (lastCircuitBeeCollisionReportTimes.TryGetValue(bees.NetworkObjectId, out var lastReportTime) && now - lastReportTime < 0.4f) return;

        lastCircuitBeeCollisionReportTimes[bees.NetworkObjectId] = now;
        if (IsServer) {
            ApplyCircuitBeeCollisionFromServer(bees, NetworkManager.ServerClientId);
            return;
        }

        CircuitBeeCollisionServerRpc(bees.NetworkObjectId);
    }

    [ServerRpc(RequireOwnership = false)]
    private void CircuitBeeCollisionServerRpc(ulong beesNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(beesNetworkObjectId, out var networkObject)) return;

        var bees = networkObject.GetComponent<RedLocustBees>();
        if (bees != null)
            ApplyCircuitBeeCollisionFromServer(bees, rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Needs a hive and a swarm within 3 units. It uses a separate server-side 0.4 second cooldown,
    /// so a hit at 5.0 blocks 5.3 and allows 5.4.
    /// </summary>
    private void ApplyCircuitBeeCollisionFromServer(RedLocustBees bees, ulong senderId) {
        if (!IsServer || !IsSpawned || IsDisabled || onShip.Value || !circuitBeesAttackDrone.Value || bees == null ||
            !bees.IsSpawned || bees.OwnerClientId != senderId || bees.isEnemyDead || bees.stunNormalizedTimer > 0f ||
            bees.hive == null || Vector3.Distance(bees.transform.position, transform.position) > 3f) return;

        var now = Time.realtimeSinceStartup;
        if (lastCircuitBeeHitTimes.TryGetValue(bees.NetworkObjectId, out var lastHitTime) && now - lastHitTime < 0.4f) return;

        lastCircuitBeeHitTimes[bees.NetworkObjectId] = now;
        ApplyDamageFromServer(DroneDamage.CircuitBees, "Circuit Bees");
    }

    /// <summary>
    /// Same lookup-and-forward pattern as the other collision RPCs, with the sender id taken from
    /// the RPC.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void MouthDogCollisionServerRpc(ulong dogNetworkObjectId, ServerRpcParams rpcParams = default) {
        var singleton = NetworkManager.Singleton;
        if (singleton == null ||
            !singleton.SpawnManager.SpawnedObjects.TryGetValue(dogNetworkObjectId, out var networkObject)) return;

        var dog = networkObject.GetComponent<MouthDogAI>();
        if (dog != null)
            ApplyMouthDogCollisionFromServer(dog, rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Requires state 3 within 4 units and has no inside check. As with the snare flea, Add comes
    /// last, so each dog deals 4 damage at most once until its id is pruned.
    /// </summary>
    private void ApplyMouthDogCollisionFromServer(MouthDogAI dog, ulong senderId) {
        if (!IsServer || !IsSpawned || IsDisabled || !mouthDogAttacksDrone.Value || onShip.Value ||
            dog == null || !dog.IsSpawned || dog.OwnerClientId != senderId || dog.isEnemyDead ||
            dog.currentBehaviourStateIndex != 3 ||
            Vector3.Distance(dog.transform.position, transform.position) > 4f ||
            !mouthDogsHitDuringLunge.Add(dog.NetworkObjectId)) return;

        ApplyDamageFromServer(DroneDamage.MouthDog, "Mouth Dog");
    }

    /// <summary>
    /// Removes dogs that are despawned, dead, or out of state 3, so their next lunge can hit again;
    /// ids are collected before removal because the set is being enumerated.
    /// </summary>
    private void PruneMouthDogLungeHits() {
        if (mouthDogsHitDuringLunge.Count == 0 || NetworkManager == null) return;

        completedMouthDogLunges.Clear();
        foreach (var dogId in mouthDogsHitDuringLunge) {
            NetworkObject? networkObject = null;
            var stillLunging = NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(dogId, out networkObject) &&
                               networkObject.TryGetComponent<MouthDogAI>(out var dog) && !dog.isEnemyDead &&
                               dog.currentBehaviourStateIndex == 3;
            if (!stillLunging) completedMouthDogLunges.Add(dogId);
        }

        foreach (var dogId in completedMouthDogLunges) mouthDogsHitDuringLunge.Remove(dogId);
    }

    /// <summary>
    /// Counts slow sources by reference, one entry per blob. Example: blob A enters and the
    /// modifier is set to 0.5; B enters, count is 2, nothing changes; A leaves, count is 1, the
    /// slow stays; B leaves and the modifier is removed. Duplicate adds and unknown removes do
    /// nothing.
    /// </summary>
    internal void SetHygrodereSlow(BlobAI blob, bool slowed) {
        if (!IsServer || blob == null || navigator == null) return;

        if (slowed) {
            if (!hygrodereSlowSources.Add(blob) || hygrodereSlowSources.Count != 1) return;
            navigator.SetSpeedModifier(hygrodereSlowModifierSource, 0.5f);
        } else if (hygrodereSlowSources.Remove(blob) && hygrodereSlowSources.Count == 0) {
            navigator.RemoveSpeedModifier(hygrodereSlowModifierSource);
        }
    }

    /// <summary>
    /// The modifier is removed only if a source was active, but the set is emptied even when there
    /// is no navigator.
    /// </summary>
    private void ClearHygrodereSlowSources() {
        if (navigator != null && hygrodereSlowSources.Count > 0)
            navigator.RemoveSpeedModifier(hygrodereSlowModifierSource);
        hygrodereSlowSources.Clear();
    }

    /// <summary>
    /// Reports only in state 1 with no player targeted, and has no inside or on-ship check. A 0.65
    /// second per-thumper throttle is stamped before the host or RPC path runs.
    /// </summary>
    internal void ReportThumperCollision(CrawlerAI thumper) {
        if (!IsSpawned || IsDisabled || !thumperAttacksDrone.Value || thumper == null || !thumper.IsOwner ||
            thumper.isEnemyDead || thumper.stunNormalizedTimer > 0f || thumper.currentBehaviourStateIndex != 1 ||
            thumper.targetPlayer != null) return;

        var now = Time.realtimeSinceStartup;
        if (lastThumperCollisionReportTimes.TryGetValue(thumper.NetworkObjectId, out var lastReportTime) && now - lastReportTime < 0.65f) return;
        lastThumperCollisionReportTimes[thumper.NetworkObjectId] = now;

        // On the host the server client id stands in as sender so the server-side ownership check
        // matches.
        if (IsServer) {
            ApplyThumperCollisionFromServer(thumper, NetworkManager.ServerClientId);
            return;
        }

        ThumperCollisionServerRpc(thumper.NetworkObjectId);
    }
}
