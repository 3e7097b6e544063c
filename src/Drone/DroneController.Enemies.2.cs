/*
 * Handles how enemies damage or slow the drone. Most damage paths follow the same steps: the
 * client that owns the enemy reports the contact, and a host handles it directly while a client
 * sends the enemy's network id through a ServerRpc. The server looks that id up again and repeats
 * the checks, adding a check that the sender owns the enemy, before it calls
 * ApplyDamageFromServer. The per-enemy cooldown tables, keyed by NetworkObjectId, are shared
 * across calls and keep one contact from landing many hits. Nutcracker targeting instead registers
 * a target on the server and broadcasts set and clear ClientRpcs, and Hygrodere contact changes
 * navigator speed rather than health.
 */
using System.Collections.Generic;

using LCDrone.Navigation;
using LCDrone.Patches;

using Unity.Netcode;

using UnityEngine;

namespace LCDrone.Drone;

public partial class DroneController : NetworkBehaviour, IHittable
{
    /// <summary>
    /// Reports a direct barber melee hit. Only the barber's owner reports the
    /// trigger; the server then applies any damage through ApplyDamageFromServer.
    /// </summary>
    internal void ReportBarberCollision(ClaySurgeonAI barber)
    {
        // The IsOwner test means only the peer that simulates this barber reports the contact, so
        // a touch is not reported once by every client. Stunned or dead barbers, and a drone that
        // is outside or on the ship, produce no report.
        if (!IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !barberAttacksDrone.Value ||
            barber == null || !barber.IsOwner || barber.isEnemyDead || barber.stunNormalizedTimer > 0f)
        {
            return;
        }

        // On a host the IsOwner check above passed, so the barber's OwnerClientId equals
        // ServerClientId and the server-side sender check accepts it.
        if (IsServer)
        {
            ApplyBarberCollisionFromServer(barber, senderId: NetworkManager.ServerClientId);
        }
        else
        {
            // Only the id is sent; the server resolves the barber and its colliders from its own
            // state.
            BarberCollisionServerRpc(barber.NetworkObjectId);
        }
    }

    /// <summary>
    /// RequireOwnership is false because the caller owns the barber, not this drone.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void BarberCollisionServerRpc(ulong barberNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // An id that was despawned while the RPC was in flight is dropped silently.
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                barberNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        ClaySurgeonAI barber = networkObject.GetComponent<ClaySurgeonAI>();
        if (barber != null)
        {
            // The sender id comes from the RPC transport, so a client cannot report a hit for a
            // barber it does not own.
            ApplyBarberCollisionFromServer(barber, rpcParams.Receive.SenderClientId);
        }
    }

    private void ApplyBarberCollisionFromServer(ClaySurgeonAI barber, ulong senderId)
    {
        // Every owner-side condition is checked again because state may have changed in transit.
        // The sender must also match the barber's current owner.
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !barberAttacksDrone.Value ||
            barber == null || !barber.IsSpawned || barber.OwnerClientId != senderId || barber.isEnemyDead ||
            barber.stunNormalizedTimer > 0f)
        {
            return;
        }

        // The server confirms the overlap itself rather than relying on the reporting client.
        if (!IsInsideBarberTrigger(barber))
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // This is a per-barber cooldown of 1 second of real time. For example, a hit at 10.0 means
        // a report at 10.6 is ignored and one at 11.0 applies. Rejected reports do not refresh the
        // timestamp.
        if (lastBarberHitTimes.TryGetValue(barber.NetworkObjectId, out float lastHit) && now - lastHit < 1f)
        {
            return;
        }
        lastBarberHitTimes[barber.NetworkObjectId] = now;

        ApplyDamageFromServer(3, "Barber scissors");
    }

    private bool IsInsideBarberTrigger(ClaySurgeonAI barber)
    {
        // Both collider lists are fetched on every call. Each enabled trigger on the barber's
        // EnemyAICollisionDetect children is tested against each enabled solid collider on the
        // drone, at their current poses.
        Collider[] droneColliders = GetComponentsInChildren<Collider>();
        EnemyAICollisionDetect[] triggers = barber.GetComponentsInChildren<EnemyAICollisionDetect>();
        foreach (EnemyAICollisionDetect trigger in triggers)
        {
            Collider triggerCollider = trigger.GetComponent<Collider>();
            // Only trigger colliders count on the barber side, and only non-trigger colliders
            // count on the drone side.
            if (triggerCollider == null || !triggerCollider.enabled || !triggerCollider.isTrigger) continue;

            foreach (Collider droneCollider in droneColliders)
            {
                if (droneCollider == null || !droneCollider.enabled || droneCollider.isTrigger) continue;
                // ComputePenetration returns true when the two shapes overlap at the given poses.
                // The separation direction and distance are discarded.
                if (Physics.ComputePenetration(
                        triggerCollider, triggerCollider.transform.position, triggerCollider.transform.rotation,
                        droneCollider, droneCollider.transform.position, droneCollider.transform.rotation,
                        out Vector3 _, out float __))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Reports that a Nutcracker's muzzle sees the drone. Damage remains server
    /// authoritative so hosts and clients cannot disagree about vehicle condition.
    /// </summary>
    internal void ReportNutcrackerSight(NutcrackerEnemyAI nutcracker)
    {
        // A report is sent only while the nutcracker is in behaviour state 1 and the drone is
        // inside and not on the ship.
        if (!IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !nutcrackerAttacksDrone.Value ||
            nutcracker == null || !nutcracker.IsOwner || nutcracker.isEnemyDead ||
            nutcracker.stunNormalizedTimer > 0f || nutcracker.currentBehaviourStateIndex != 1)
        {
            return;
        }

        if (IsServer)
        {
            // A host registers the target directly, using ServerClientId as the sender just as the
            // barber path does.
            RegisterNutcrackerTargetFromServer(nutcracker, NetworkManager.ServerClientId);
        }
        else
        {
            NutcrackerSightServerRpc(nutcracker.NetworkObjectId);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void NutcrackerSightServerRpc(ulong nutcrackerNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                nutcrackerNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        NutcrackerEnemyAI nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
        if (nutcracker != null)
        {
            // The sender id is passed on so that only the nutcracker's owner can register it as
            // targeting this drone.
            RegisterNutcrackerTargetFromServer(nutcracker, rpcParams.Receive.SenderClientId);
        }
    }

    private void RegisterNutcrackerTargetFromServer(NutcrackerEnemyAI nutcracker, ulong senderId)
    {
        // On top of the owner-side checks, the server requires a gun with at least one shell
        // loaded and its own line-of-sight test from NutcrackerDronePatches.
        if (!IsServer || !IsSpawned || IsDisabled || !isInside.Value || onShip.Value || !nutcrackerAttacksDrone.Value ||
            nutcracker == null || !nutcracker.IsSpawned || nutcracker.OwnerClientId != senderId ||
            nutcracker.isEnemyDead || nutcracker.stunNormalizedTimer > 0f ||
            nutcracker.currentBehaviourStateIndex != 1 ||
            nutcracker.gun == null || nutcracker.gun.shellsLoaded <= 0 ||
            !NutcrackerDronePatches.CanServerSeeDrone(nutcracker, this))
        {
            return;
        }

        // Clients are told about the target only when the server registration succeeds. A failed
        // registration sends no RPC.
        if (!NutcrackerDronePatches.TryRegisterServerTarget(nutcracker, this)) return;
        NutcrackerTargetClientRpc(nutcracker.NetworkObjectId);
    }

    /// <summary>
    /// Releases a server target when the nutcracker's owner loses sight of the drone.
    /// </summary>
    internal void CancelNutcrackerTarget(NutcrackerEnemyAI nutcracker)
    {
        // This check does not test IsDisabled or the attack setting, so a target can still be
        // released after either changes.
        if (!IsSpawned || nutcracker == null || !nutcracker.IsOwner) return;
        if (IsServer)
        {
            CancelNutcrackerTargetFromServer(nutcracker, NetworkManager.ServerClientId);
        }
        else
        {
            NutcrackerCancelServerRpc(nutcracker.NetworkObjectId);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void NutcrackerCancelServerRpc(ulong nutcrackerNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                nutcrackerNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        NutcrackerEnemyAI nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
        if (nutcracker != null)
        {
            CancelNutcrackerTargetFromServer(nutcracker, rpcParams.Receive.SenderClientId);
        }
    }

    private void CancelNutcrackerTargetFromServer(NutcrackerEnemyAI nutcracker, ulong senderId)
    {
        // Because of short-circuit evaluation, CancelServerTarget runs only after the ownership
        // checks pass. Clients are notified only when it reports that it removed a target.
        if (!IsServer || !IsSpawned || nutcracker == null || !nutcracker.IsSpawned ||
            nutcracker.OwnerClientId != senderId ||
            !NutcrackerDronePatches.CancelServerTarget(nutcracker, this))
        {
            return;
        }

        // The same ClientRpc used for a finished shot clears the target on every client.
        NutcrackerShotFinishedClientRpc(nutcracker.NetworkObjectId);
    }

    [ClientRpc]
    private void NutcrackerTargetClientRpc(ulong nutcrackerNetworkObjectId)
    {
        // This runs on every client, including the host, and sets the patch-side target for the
        // nutcracker with the given id if it is still spawned.
        NetworkManager manager = NetworkManager.Singleton;
        if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(
                nutcrackerNetworkObjectId, out NetworkObject networkObject))
        {
            NutcrackerEnemyAI nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
            if (nutcracker is not null) NutcrackerDronePatches.SetTarget(nutcracker, this);
        }
    }

    /// <summary>
    /// There is no cooldown here, so each call that passes the gate applies 5 damage. Pacing is
    /// left to the caller.
    /// </summary>
    internal void ApplyNutcrackerShotDamageFromServer(NutcrackerEnemyAI nutcracker)
    {
        if (IsServer && IsSpawned && !IsDisabled && isInside.Value && !onShip.Value &&
            nutcrackerAttacksDrone.Value && nutcracker != null && nutcracker.IsSpawned &&
            !nutcracker.isEnemyDead)
        {
            ApplyDamageFromServer(5, "Nutcracker shotgun");
        }
    }

    internal void FinishNutcrackerShotServer(NutcrackerEnemyAI nutcracker)
    {
        // Clearing happens even when the drone is disabled, so clients never keep a stale target.
        if (!IsServer || !IsSpawned || nutcracker == null || !nutcracker.IsSpawned) return;
        NutcrackerShotFinishedClientRpc(nutcracker.NetworkObjectId);
    }

    [ClientRpc]
    private void NutcrackerShotFinishedClientRpc(ulong nutcrackerNetworkObjectId)
    {
        // This mirrors NutcrackerTargetClientRpc and clears the target on every client for a
        // spawned nutcracker.
        NetworkManager manager = NetworkManager.Singleton;
        if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(
                nutcrackerNetworkObjectId, out NetworkObject networkObject))
        {
            NutcrackerEnemyAI nutcracker = networkObject.GetComponent<NutcrackerEnemyAI>();
            if (nutcracker is not null) NutcrackerDronePatches.ClearTarget(nutcracker);
        }
    }

    /// <summary>
    /// Reports an owner-observed Circuit Bee collision for authoritative server
    /// damage. The remote server also verifies proximity to this exact drone.
    /// </summary>
    internal void ReportCircuitBeeCollision(RedLocustBees bees)
    {
        // Unlike the barber and nutcracker paths, bees do not require the drone to be inside.
        if (!IsSpawned || IsDisabled || onShip.Value || !circuitBeesAttackDrone.Value ||
            bees == null || !bees.IsOwner || bees.isEnemyDead || bees.stunNormalizedTimer > 0f)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // The owner-side throttle is 0.4 seconds per swarm and limits RPC traffic. For example,
        // reports at 5.0, 5.2 and 5.4 send only the first and the last.
        if (lastCircuitBeeCollisionReportTimes.TryGetValue(bees.NetworkObjectId, out float lastReport) &&
            now - lastReport < 0.4f)
        {
            return;
        }
        lastCircuitBeeCollisionReportTimes[bees.NetworkObjectId] = now;

        if (IsServer)
        {
            ApplyCircuitBeeCollisionFromServer(bees, NetworkManager.ServerClientId);
        }
        else
        {
            CircuitBeeCollisionServerRpc(bees.NetworkObjectId);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void CircuitBeeCollisionServerRpc(ulong beesNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                beesNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        RedLocustBees bees = networkObject.GetComponent<RedLocustBees>();
        if (bees != null)
        {
            ApplyCircuitBeeCollisionFromServer(bees, rpcParams.Receive.SenderClientId);
        }
    }

    private void ApplyCircuitBeeCollisionFromServer(RedLocustBees bees, ulong senderId)
    {
        // The server requires the swarm to have a hive and to be within 3 units of the drone's
        // root position. This check is independent of the client's collision report.
        if (!IsServer || !IsSpawned || IsDisabled || onShip.Value || !circuitBeesAttackDrone.Value ||
            bees == null || !bees.IsSpawned || bees.OwnerClientId != senderId || bees.isEnemyDead ||
            bees.stunNormalizedTimer > 0f || bees.hive == null ||
            Vector3.Distance(bees.transform.position, transform.position) > 3f)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // The server keeps its own 0.4 second cooldown table, apart from the report throttle, so
        // damage stays paced however the reports arrive.
        if (lastCircuitBeeHitTimes.TryGetValue(bees.NetworkObjectId, out float lastHit) &&
            now - lastHit < 0.4f)
        {
            return;
        }
        lastCircuitBeeHitTimes[bees.NetworkObjectId] = now;

        // At 1 damage per accepted hit, one swarm deals at most about 2.5 damage per second.
        ApplyDamageFromServer(1, "Circuit Bees");
    }

    /// <summary>
    /// Reports an owner-observed Mouth Dog collision for authoritative server damage.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void MouthDogCollisionServerRpc(ulong dogNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                dogNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        MouthDogAI dog = networkObject.GetComponent<MouthDogAI>();
        if (dog != null)
        {
            // As with the other enemies, the transport sender id is checked against the dog's
            // owner.
            ApplyMouthDogCollisionFromServer(dog, rpcParams.Receive.SenderClientId);
        }
    }

    private void ApplyMouthDogCollisionFromServer(MouthDogAI dog, ulong senderId)
    {
        // The dog must be in behaviour state 3 and within 4 units of the drone. HashSet.Add is
        // evaluated last and returns false for an id already recorded, so each dog damages the
        // drone at most once until its entry is pruned.
        if (!IsServer || !IsSpawned || IsDisabled || !mouthDogAttacksDrone.Value || onShip.Value ||
            dog == null || !dog.IsSpawned || dog.OwnerClientId != senderId || dog.isEnemyDead ||
            dog.currentBehaviourStateIndex != 3 ||
            Vector3.Distance(dog.transform.position, transform.position) > 4f ||
            !mouthDogsHitDuringLunge.Add(dog.NetworkObjectId))
        {
            return;
        }

        ApplyDamageFromServer(4, "Mouth Dog");
    }

    /// <summary>
    /// Ids are removed for dogs that are despawned, dead or no longer in state 3, so a dog's next
    /// state-3 period can hit again. Ids are first gathered into completedMouthDogLunges because a
    /// set cannot be changed while it is being enumerated.
    /// </summary>
    private void PruneMouthDogLungeHits()
    {
        // This skips all work when nothing is recorded, or when there is no NetworkManager to look
        // ids up in.
        if (mouthDogsHitDuringLunge.Count == 0 || NetworkManager == null) return;

        completedMouthDogLunges.Clear();
        foreach (ulong dogId in mouthDogsHitDuringLunge)
        {
            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(dogId, out NetworkObject networkObject))
            {
                completedMouthDogLunges.Add(dogId);
                continue;
            }

            MouthDogAI dog = networkObject.GetComponent<MouthDogAI>();
            if (dog is null || dog.isEnemyDead ||
                dog.currentBehaviourStateIndex != 3)
            {
                completedMouthDogLunges.Add(dogId);
            }
        }

        foreach (ulong dogId in completedMouthDogLunges)
        {
            mouthDogsHitDuringLunge.Remove(dogId);
        }
    }

    /// <summary>
    /// Touching blobs are reference counted, and only the server changes the speed modifier. The
    /// modifier is applied once for the first blob and removed after the last. For example, A on
    /// sets 0.5, B on changes nothing, A off changes nothing, and B off removes it. A repeated add
    /// or remove is ignored because Add and Remove return false.
    /// </summary>
    internal void SetHygrodereSlow(BlobAI blob, bool slowed)
    {
        if (!IsServer || blob == null || navigator == null) return;

        if (slowed)
        {
            if (hygrodereSlowSources.Add(blob) && hygrodereSlowSources.Count == 1)
            {
                navigator.SetSpeedModifier(hygrodereSlowModifierSource, 0.5f);
            }
        }
        else if (hygrodereSlowSources.Remove(blob) && hygrodereSlowSources.Count == 0)
        {
            navigator.RemoveSpeedModifier(hygrodereSlowModifierSource);
        }
    }

    private void ClearHygrodereSlowSources()
    {
        // The modifier is removed only if some source was active, but the set is emptied even when
        // there is no navigator.
        if (navigator != null && hygrodereSlowSources.Count > 0)
        {
            navigator.RemoveSpeedModifier(hygrodereSlowModifierSource);
        }
        hygrodereSlowSources.Clear();
    }

    internal void ReportThumperCollision(CrawlerAI thumper)
    {
        // The owner reports only while the thumper is in behaviour state 1 and has no
        // targetPlayer.
        if (!IsSpawned || IsDisabled || !thumperAttacksDrone.Value || thumper == null ||
            !thumper.IsOwner || thumper.isEnemyDead || thumper.stunNormalizedTimer > 0f ||
            thumper.currentBehaviourStateIndex != 1 || thumper.targetPlayer != null)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // There is an owner-side throttle of 0.65 seconds per thumper, matching the server's hit
        // cooldown.
        if (lastThumperCollisionReportTimes.TryGetValue(thumper.NetworkObjectId, out float lastReport) &&
            now - lastReport < 0.65f)
        {
            return;
        }
        lastThumperCollisionReportTimes[thumper.NetworkObjectId] = now;

        if (IsServer)
        {
            ApplyThumperCollisionFromServer(thumper, NetworkManager.ServerClientId);
        }
        else
        {
            ThumperCollisionServerRpc(thumper.NetworkObjectId);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void ThumperCollisionServerRpc(ulong thumperNetworkObjectId, ServerRpcParams rpcParams = default)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(
                thumperNetworkObjectId, out NetworkObject networkObject))
        {
            return;
        }

        CrawlerAI thumper = networkObject.GetComponent<CrawlerAI>();
        if (thumper != null)
        {
            ApplyThumperCollisionFromServer(thumper, rpcParams.Receive.SenderClientId);
        }
    }

    private void ApplyThumperCollisionFromServer(CrawlerAI thumper, ulong senderId)
    {
        // The server requires the drone to be inside and the thumper to be within 3 units before
        // it applies damage.
        if (!IsServer || !IsSpawned || IsDisabled || !thumperAttacksDrone.Value || !isInside.Value || onShip.Value ||
            thumper == null || !thumper.IsSpawned || thumper.OwnerClientId != senderId ||
            thumper.isEnemyDead || thumper.stunNormalizedTimer > 0f ||
            thumper.currentBehaviourStateIndex != 1 ||
            Vector3.Distance(thumper.transform.position, transform.position) > 3f)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // This separate server cooldown allows at most one 2-damage hit per thumper every 0.65
        // seconds.
        if (lastThumperHitTimes.TryGetValue(thumper.NetworkObjectId, out float lastHit) && now - lastHit < 0.65f)
        {
            return;
        }
        lastThumperHitTimes[thumper.NetworkObjectId] = now;

        ApplyDamageFromServer(2, "Thumper");
    }

    /// <summary>Reports one shotgun pellet hit so the server can apply its damage.</summary>
    internal void ReportShotgunHit(Vector3 origin, Vector3 direction, int force)
    {
        // Zero or negative force is ignored. Each pellet is reported separately, with its force
        // passed along to the server.
        if (!IsSpawned || IsDisabled || force <= 0) return;

        if (IsServer)
        {
            ApplyShotgunDamageFromServer(NetworkManager.ServerClientId, origin, direction, force);
        }
        else
        {
            DamageFromShotgunServerRpc(origin, direction, force);
        }
    }

    /// <summary>
    /// Finds the nearest point on the drone's own solid colliders to the given point. If no
    /// collider qualifies, it falls back to transform.position.
    /// </summary>
    internal Vector3 GetClosestBodyPoint(Vector3 point)
    {
        Vector3 closest = transform.position;
        float closestSqrDistance = float.MaxValue;

        Collider[] colliders = GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            // Collider.ClosestPoint supports only convex mesh colliders, so non-convex meshes are
            // skipped.
            if (collider is MeshCollider meshCollider && !meshCollider.convex) continue;
            // Colliders that belong to a different NetworkObject parented under the drone are
            // excluded.
            if (collider.GetComponentInParent<NetworkObject>() != NetworkObject) continue;

            Vector3 candidate = collider.ClosestPoint(point);
            float sqrDistance = (candidate - point).sqrMagnitude;
            if (sqrDistance >= closestSqrDistance) continue;

            closestSqrDistance = sqrDistance;
            closest = candidate;
        }

        return closest;
    }

    internal void DamageFromExplosion()
    {
        // Only the server applies the flat 10 damage. Calls on clients do nothing.
        if (IsServer && IsSpawned && !IsDisabled) ApplyDamageFromServer(10, "explosion");
    }
}
