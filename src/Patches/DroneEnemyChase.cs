/*
 * Provides shared pieces for enemy overrides that target drones: an activity filter, a
 * nearest-visible-drone search, and the movement step that EnemyAI.Update would otherwise perform.
 */
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// Shared guards and target search for drone-only enemy overrides.
internal static class DroneEnemyChase
{
    // Rejects ship and inactive drones before per-enemy visibility checks.
    internal static bool IsActiveInside(DroneController drone) =>
        drone != null && drone.isActiveAndEnabled && !drone.IsDisabled && drone.IsInside && !drone.OnShip;

    // Closest allowed drone in range that the enemy has line of sight to.
    internal static DroneController FindNearestVisibleDrone(
        EnemyAI enemy,
        float range,
        System.Func<DroneController, bool> allowed,
        float width = 45f)
    {
        DroneController best = null;
        // Starting the bound at range squared excludes a drone exactly at the range. Each accepted
        // drone shrinks the bound, so later candidates must be strictly closer.
        var bestSqr = range * range;
        foreach (var drone in DroneRegistry.Snapshot)
        {
            if (drone == null || !allowed(drone))
            {
                continue;
            }
            var toDrone = drone.transform.position - enemy.transform.position;
            if (toDrone.sqrMagnitude >= bestSqr)
            {
                continue; // Can't beat the best already found; skip LOS.
            }

            // The range is rounded up for the line-of-sight call; for example, 12.5 becomes 13.
            if (!enemy.CheckLineOfSightForPosition(
                    drone.transform.position,
                    width,
                    Mathf.CeilToInt(range),
                    -1f))
            {
                continue;
            }

            best = drone;
            bestSqr = toDrone.sqrMagnitude;
        }
        return best;
    }

    // Movement tail of EnemyAI.Update for overrides that skip it: apply the
    // destination and sync position unless in a special animation.
    internal static void ApplyBaseMovementAndSync(EnemyAI enemy)
    {
        if (enemy.inSpecialAnimation)
        {
            return;
        }

        ApplyDestination(enemy);
        enemy.SyncPositionToClients();
    }

    // Vanilla destination apply: once-per-destination SetDestination,
    // gated on being able to move and on an active navmesh agent.
    internal static void ApplyDestination(EnemyAI enemy)
    {
        // prevDestination is updated only when SetDestination returns true, so a failed call is
        // retried on a later frame, and an unchanged destination is never re-sent.
        if (enemy.moveTowardsDestination &&
            enemy.agent.enabled &&
            enemy.agent.isOnNavMesh &&
            enemy.destination != enemy.prevDestination &&
            enemy.agent.SetDestination(enemy.destination))
        {
            enemy.prevDestination = enemy.destination;
        }
    }
}
