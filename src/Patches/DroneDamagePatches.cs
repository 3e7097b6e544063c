/*
 * Adds drones to two kinds of damage. After a shotgun fires, the client that owns the holder
 * sweeps a sphere along the shot. It keeps drones that pass the cone and line-of-sight tests and
 * reports each one once, with a force based on its distance. Landmine explosions and the Butler
 * pop both lead to ApplyExplosionDamageOnServer. On the server only, it tests each drone in the
 * registry snapshot against range and a wall gate. The Butler patch rewrites the pop enumerator's
 * IL so that its out-of-range branch calls that method as well.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LCDrone.Core.Hull;
using LCDrone.Drone;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches;

// Vanilla shotgun and explosion damage only looks for players and enemies,
// so drones are checked here next to them.
[HarmonyPatch]
internal static class DroneDamagePatches
{
    private const float ShotgunSphereRadius = 5f;
    private const float ShotgunCastDistance = 15f;

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun))]
    [HarmonyPostfix]
    private static void ShotgunShootGunPostfix(
        ShotgunItem __instance,
        Vector3 shotgunPosition,
        Vector3 shotgunForward)
    {
        // Only the peer that owns the holding player scans, so each shot is reported from one
        // place.
        var heldBy = __instance.playerHeldBy;
        if (heldBy == null || !heldBy.IsOwner)
        {
            return;
        }

        var direction = shotgunForward;
        // A forward vector shorter than 0.1 (squared length under 0.01) is too short to normalize,
        // so the shot is ignored.
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }

        var start = StartOfRound.Instance;
        if (start == null)
        {
            return;
        }

        direction = Vector3.Normalize(direction);

        // Sphere-cast along the shot, starting 10 m behind the muzzle, against
        // layer 19. Every drone found this way still has to be inside the
        // shotgun cone and in line of sight before it takes damage.
        var shotRay = new Ray(
            shotgunPosition - direction * 10f,
            direction);
        // Starting 10 m back with a 15 m cast, the sweep runs from 10 m behind the muzzle to 5 m
        // past it, widened by the 5 m radius; the cone test removes what lies behind.
        var hits = Physics.SphereCastAll(
            shotRay,
            ShotgunSphereRadius,
            ShotgunCastDistance,
            1 << 19,
            QueryTriggerInteraction.Collide);
        // A drone with several colliders can be hit more than once; keying on NetworkObjectId
        // limits it to one report per shot.
        var damagedDrones = new HashSet<ulong>();

        foreach (var hit in hits)
        {
            // Colliders that already overlap the sphere at the cast origin come back with zero
            // distance and no usable point, so they are skipped.
            if (hit.collider == null || hit.distance <= 0f || hit.point == shotRay.origin)
            {
                continue;
            }

            var drone = hit.collider.GetComponentInParent<DroneController>();
            if (drone == null || drone.IsDisabled)
            {
                continue;
            }

            var inDirectCone = DroneController.IsInShotgunCone(
                hit.collider,
                shotgunPosition,
                direction,
                out var aimPoint);
            // The line-of-sight test runs only when the cone test passed, because aimPoint comes
            // from the cone test.
            var hasShotLineOfSight = inDirectCone &&
                drone.HasShotLineOfSight(
                    shotgunPosition,
                    aimPoint,
                    start.collidersAndRoomMaskAndDefault);

            var key = drone.NetworkObjectId;
            if (hasShotLineOfSight && damagedDrones.Add(key))
            {
                // Force is based on the distance from the muzzle to the cone's aim point, not to
                // the sweep hit point.
                var distance = Vector3.Distance(shotgunPosition, aimPoint);
                var force = DroneDamage.ShotgunForceAt(distance);
                drone.ReportShotgunHit(shotgunPosition, direction, force);
            }
        }
    }

    /// <summary>
    /// Runs after the vanilla explosion on whichever peer spawned it; the server check inside means
    /// only the host applies drone damage.
    /// </summary>
    [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
    [HarmonyPostfix]
    private static void LandmineSpawnExplosionPostfix(
        Vector3 explosionPosition,
        float damageRange,
        bool goThroughCar)
    {
        ApplyExplosionDamageOnServer(explosionPosition, damageRange, goThroughCar);
    }

    /// <summary>
    /// Distance is measured to the drone's closest body point, not to its centre.
    /// </summary>
    internal static void ApplyExplosionDamageOnServer(
        Vector3 explosionPosition,
        float damageRange,
        bool goThroughCar)
    {
        var netManager = NetworkManager.Singleton;
        if (netManager == null || !netManager.IsServer || StartOfRound.Instance == null)
        {
            return;
        }

        foreach (var drone in DroneRegistry.Snapshot)
        {
            if (drone == null || drone.IsDisabled)
            {
                continue;
            }

            var bodyPoint = drone.GetClosestBodyPoint(explosionPosition);
            var distance = Vector3.Distance(explosionPosition, bodyPoint);

            // The effective radius is the smaller of damageRange and 4.5 m. For example, with
            // damageRange 6, a drone 5 m away is skipped; with damageRange 2, a drone 3 m away is
            // skipped.
            if (distance >= damageRange ||
                distance >= 4.5f)
            {
                continue;
            }

            // Same wall gate as the vanilla landmine blast: a blocked line only
            // lets damage through within 4 m, and never through a layer-30
            // collider unless the blast may go through cars.
            if (Physics.Linecast(
                    explosionPosition,
                    bodyPoint,
                    out var hit,
                    (1 << 8) | (1 << 30),
                    QueryTriggerInteraction.Ignore) &&
                (!goThroughCar && hit.collider.gameObject.layer == 30 ||
                 distance > 4f))
            {
                continue;
            }

            drone.DamageFromExplosion();
        }
    }
}

// The Butler's pop only calls SpawnExplosion when the local player is within
// 8 m. The skipped branch is routed to a server-side drone blast so drones are
// hit no matter where the host stands.
[HarmonyPatch(typeof(ButlerEnemyAI), "ButlerBlowUpAndPop", MethodType.Enumerator)]
internal static class ButlerPopDroneDamagePatch
{
    private const float VanillaBlastRange = 8f;

    /// <summary>
    /// Finds the first SpawnExplosion call and the nearest bge.un before it, which must follow a
    /// load of 8f. That branch's label is where control goes when the local player is out of range.
    /// </summary>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        var code = new List<CodeInstruction>(instructions);
        var spawnExplosion = AccessTools.Method(typeof(Landmine), nameof(Landmine.SpawnExplosion));
        var explosionCall = code.FindIndex(instruction => instruction.Calls(spawnExplosion));

        var skipCloseBlast = explosionCall > 0
            ? code.FindLastIndex(explosionCall - 1, instruction =>
                instruction.opcode == OpCodes.Bge_Un ||
                instruction.opcode == OpCodes.Bge_Un_S)
            : -1;

        var butlerField = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
        // If any expected shape is missing, the method body is returned unchanged and only a
        // warning is logged.
        if (skipCloseBlast < 1 ||
            !code[skipCloseBlast - 1].LoadsConstant(VanillaBlastRange) ||
            code[skipCloseBlast].operand is not Label skippedBlast ||
            butlerField?.FieldType != typeof(ButlerEnemyAI))
        {
            Plugin.Logger.LogWarning(
                "Couldn't find the Butler's proximity check. Skipped the Butler drone damage patch.");
            return code;
        }

        var gateTarget = code.FindIndex(instruction =>
            instruction.labels.Contains(skippedBlast));
        // The skipped target must come after the explosion call, and the instruction before it
        // must be an unconditional branch. That way the in-range path jumps over the inserted
        // call, and only the out-of-range jump reaches it.
        if (gateTarget <= explosionCall || code[gateTarget - 1].opcode.FlowControl != FlowControl.Branch)
        {
            Plugin.Logger.LogWarning(
                "Couldn't find the Butler's skipped explosion branch. Skipped the Butler drone damage patch.");
            return code;
        }

        // The label moves to the first inserted instruction, so the out-of-range jump runs the
        // drone blast and then falls into the original target.
        code[gateTarget].labels.Remove(skippedBlast);
        code.InsertRange(gateTarget,
        [
            new CodeInstruction(OpCodes.Ldarg_0).WithLabels(skippedBlast),
            new CodeInstruction(OpCodes.Ldfld, butlerField),
            new CodeInstruction(
                OpCodes.Call,
                AccessTools.Method(typeof(ButlerPopDroneDamagePatch),
                    nameof(ApplyBlastOutsideHostRange)))
        ]);
        return code;
    }

    /// <summary>
    /// The blast is centred 0.15 m above the butler with a 2 m range. Because every hit is within 4
    /// m, only a layer-30 collider on the line can block it.
    /// </summary>
    private static void ApplyBlastOutsideHostRange(ButlerEnemyAI butler)
    {
        if (!butler.IsServer)
        {
            return;
        }

        DroneDamagePatches.ApplyExplosionDamageOnServer(
            butler.transform.position + Vector3.up * 0.15f,
            2f,
            false);
    }
}
