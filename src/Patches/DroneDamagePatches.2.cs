/*
 * The shotgun postfix sweeps a sphere along the shot and keeps hits on live drones that pass the
 * cone and line-of-sight tests. It reports each drone once, with a force based on distance. The
 * landmine postfix and the Butler patch both call ApplyExplosionDamageOnServer. That method tests
 * every registered drone by its closest body point, a range cap and a linecast. The Butler patch
 * rewrites the Butler's coroutine so that the branch skipping the local explosion also runs that
 * routine.
 */
namespace LCDrone.Patches;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Core.Hull;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Drone damage from shotguns, mines and the Butler.
///
/// Shotgun hits are found on the shooter's client and reported to the drone.
/// Explosions are applied on the server with the vanilla landmine range and
/// wall rules.
/// </summary>
[HarmonyPatch]
internal static class DroneDamagePatches
{
    private const float ShotgunHitRadius = 5f;

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
    [HarmonyPostfix]
    private static void ShotgunShootGunPostfix(
        ShotgunItem __instance,
        Vector3 shotgunPosition,
        Vector3 shotgunForward
    )
    {
        PlayerControllerB holder = __instance.playerHeldBy;
        // Only the holder's own client reports, so each shot is reported once.
        if (holder == null || !holder.IsOwner) return;

        Vector3 direction = shotgunForward;
        // A near-zero forward vector gives no usable direction, so the shot is ignored.
        if (direction.sqrMagnitude < 0.01f) return;

        StartOfRound round = StartOfRound.Instance;
        if (round == null) return;

        direction = Vector3.Normalize(direction);

        // The cast starts 10 units behind the muzzle and runs 15, sweeping to 5 units ahead with
        // radius 5. Starting back keeps colliders near the muzzle out of the start sphere, whose
        // hits SphereCastAll returns with zero distance and which are skipped below.
        Ray castRay = new Ray(shotgunPosition - direction * 10f, direction);
        RaycastHit[] hits = Physics.SphereCastAll(
            castRay,
            ShotgunHitRadius,
            15f,
            524288,
            QueryTriggerInteraction.Collide
        );
        HashSet<ulong> hitDrones = new HashSet<ulong>();

        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null
                || hit.distance <= 0f
                || hit.point == castRay.origin
            )
                continue;

            DroneController drone = hit.collider.GetComponentInParent<DroneController>();
            if (drone == null || drone.IsDisabled)
                continue;

            bool inCone = DroneController.IsInShotgunCone(
                hit.collider,
                shotgunPosition,
                direction,
                out Vector3 targetPosition
            );
            // A hit counts only when the collider is inside the shotgun cone and the line from the
            // muzzle to the cone's target point is clear.
            bool credibleHit = inCone && drone.HasShotLineOfSight(
                shotgunPosition,
                targetPosition,
                round.collidersAndRoomMaskAndDefault
            );
            // A drone with several colliders is reported once, because Add returns false for a
            // repeated NetworkObjectId.
            if (!credibleHit || !hitDrones.Add(drone.NetworkObjectId))
                continue;

            float distance = Vector3.Distance(shotgunPosition, targetPosition);
            // Force depends on the distance from the muzzle to the target point found by the cone
            // test.
            int force = DroneDamage.ShotgunForceAt(distance);
            drone.ReportShotgunHit(shotgunPosition, direction, force);
        }
    }

    [
        HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))
    ]
    [
        HarmonyPostfix
    ]
    private static void LandmineSpawnExplosionPostfix(
        Vector3 explosionPosition,
        float damageRange,
        bool goThroughCar
    )
    {
        ApplyExplosionDamageOnServer(explosionPosition, damageRange, goThroughCar);
    }

    internal static void ApplyExplosionDamageOnServer(
        Vector3 explosionPosition,
        float damageRange,
        bool goThroughCar
    )
    {
            NetworkManager networkManager = NetworkManager.Singleton;
            // Only the server applies explosion damage; clients return at once.
            if (
                networkManager == null
                || !networkManager.IsServer
                || StartOfRound.Instance == null
            )
                return;

            foreach (DroneController drone in DroneRegistry.All)
            {
                if (drone == null || drone.IsDisabled)
                    continue;

                Vector3 explosiveTarget = drone.GetClosestBodyPoint(explosionPosition);
                float distance = Vector3.Distance(explosionPosition, explosiveTarget);
                // Reach is the smaller of damageRange and 4.5 units, so a blast with range 6 still
                // only hurts drones closer than 4.5.
                if (distance >= damageRange || distance >= 4.5f)
                    continue;

                // A linecast hit shields the drone only when it is on layer 30 and goThroughCar is
                // false, or when the drone is over 4 units away. At 3.5 units a hit on another
                // layer does not protect it, while any hit at 4.2 units does.
                if (
                    Physics.Linecast(
                        explosionPosition,
                        explosiveTarget,
                        out RaycastHit wallHit,
                        1073742080,
                        QueryTriggerInteraction.Ignore
                    )
                    && (
                        (!goThroughCar && wallHit.collider.gameObject.layer == 30)
                        || distance > 4f
                    )
                )
                    continue;

                drone.DamageFromExplosion();
            }
    }
}

/// <summary>
/// Applies the Butler's pop to drones on the branch where the local
/// proximity check skips the explosion.
/// </summary>
[HarmonyPatch(
    typeof(ButlerEnemyAI),
    "ButlerBlowUpAndPop",
    MethodType.Enumerator
)]
internal static class ButlerPopDroneDamagePatch
{
    // The Butler's proximity check compares against this distance.
    private const float VanillaBlastRange = 8f;

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod
    )
    {
        // Works on the coroutine's MoveNext. It finds the first SpawnExplosion call and then the
        // last unsigned bge before it. That bge must come right after a load of 8, and its label
        // is the path that skips the explosion.
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        MethodInfo spawnExplosion = AccessTools.Method(
            typeof(Landmine),
            nameof(Landmine.SpawnExplosion)
        );
        int spawnIndex = code.FindIndex(instruction => instruction.Calls(spawnExplosion));
        int branchIndex = spawnIndex > 0
            ? code.FindLastIndex(
                spawnIndex - 1,
                instruction => instruction.opcode == OpCodes.Bge_Un
                    || instruction.opcode == OpCodes.Bge_Un_S
            )
            : -1;

        // The state machine's <>4__this field holds the Butler that the inserted code passes on.
        FieldInfo ownerField = AccessTools.Field(
            __originalMethod.DeclaringType,
            "<>4__this"
        );
        // If any pattern check fails, the instructions are returned unchanged with a warning,
        // leaving vanilla behaviour in place.
        if (
            branchIndex < 1
            || !code[branchIndex - 1].LoadsConstant(VanillaBlastRange)
            || code[branchIndex].operand is not Label skippedBlast
            || ownerField?.FieldType != typeof(ButlerEnemyAI)
        )
        {
            Plugin.Logger.LogWarning(
                "Couldn't find the Butler's proximity check. Skipped the Butler drone damage patch."
            );
            return code;
        }

        int damageIndex = code.FindIndex(
            instruction => instruction.labels.Contains(skippedBlast)
        );
        // The skip target must come after the explosion call and follow an unconditional branch.
        // That way the explosion path jumps past the inserted code instead of falling into it.
        if (
            damageIndex <= spawnIndex
            || code[damageIndex - 1].opcode.FlowControl != FlowControl.Branch
        )
        {
            Plugin.Logger.LogWarning(
                "Couldn't find the Butler's skipped explosion branch. Skipped the Butler drone damage patch."
            );
            return code;
        }

        // Moving the label onto the first inserted instruction makes the bge land on the
        // drone-damage call, which then falls through to the original target.
        code[damageIndex].labels.Remove(skippedBlast);
        code.InsertRange(
            damageIndex,
            new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0).WithLabels(skippedBlast),
                new CodeInstruction(OpCodes.Ldfld, ownerField),
                new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(
                        typeof(ButlerPopDroneDamagePatch),
                        nameof(ApplyBlastOutsideHostRange)
                    )
                ),
            }
        );
        return code;
    }

    private static void ApplyBlastOutsideHostRange(ButlerEnemyAI butler)
    {
        // Clients run the coroutine too; only the server applies damage.
        if (!butler.IsServer)
            return;

        // Range 2 is below the 4.5 cap and the 4-unit wall limit, so only a linecast hit on layer
        // 30 shields a drone.
        DroneDamagePatches.ApplyExplosionDamageOnServer(
            butler.transform.position + Vector3.up * 0.15f,
            2f,
            false
        );
    }
}
