/*
 * Makes the DoublewingAI react to drones after each AI interval, on its owner only. In state 0, on
 * odd intervals, a visible drone within 8 units makes it call AlertBirdServerRpc. In state 1, a
 * visible drone within 10 units sends it to a far AI node and starts a 10 to 20 second avoidance
 * timer. FindVisibleDrone supplies the nearest qualifying drone for both cases.
 */
using HarmonyLib;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(DoublewingAI), nameof(DoublewingAI.DoAIInterval))]
internal static class ManticoilDronePatches
{
    [HarmonyPostfix]
    private static void DoAIIntervalPostfix(DoublewingAI __instance)
    {
        if (!__instance.IsOwner ||
            __instance.isEnemyDead ||
            __instance.daytimeEnemyLeaving ||
            StartOfRound.Instance.allPlayersDead ||
            __instance.stunNormalizedTimer > 0f)
            return;

        // oddInterval is private, so it is read by reflection; the alert only runs on intervals
        // where it is true.
        bool oddInterval = Traverse.Create(__instance)
            .Field<bool>("oddInterval")
            .Value;
        if (__instance.currentBehaviourStateIndex == 0 &&
            oddInterval &&
            !Traverse.Create(__instance).Field<bool>("alertingBird").Value)
        {
            DroneController alert = FindVisibleDrone(
                __instance,
                8,
                4f);
            if (alert != null)
            {
                // Setting alertingBird before the RPC keeps later intervals from sending a second
                // alert.
                Traverse.Create(__instance).Field<bool>("alertingBird").Value = true;
                __instance.AlertBirdServerRpc();
            }
            // State 0 never reaches the avoidance branch, whether or not a drone was found.
            return;
        }

        // A positive avoidingPlayer means an avoidance run is still going, so no new destination
        // is picked.
        if (__instance.currentBehaviourStateIndex != 1 ||
            Traverse.Create(__instance).Field<float>("avoidingPlayer").Value > 0f)
            return;

        DroneController fear = FindVisibleDrone(
            __instance,
            10,
            8f);
        if (fear == null) return;

        // The int Random.Range excludes its upper bound, so with 20 nodes this argument is 0 to 9.
        Transform node = __instance.ChooseFarthestNodeFromPosition(
            fear.transform.position,
            false,
            UnityEngine.Random.Range(0, __instance.allAINodes.Length / 2),
            false,
            50);
        if (node != null && __instance.SetDestinationToPosition(node.position))
        {
            // The timer is only set when a path was accepted, so a failed destination is retried
            // next interval.
            Traverse.Create(__instance).Field<float>("avoidingPlayer").Value =
                UnityEngine.Random.Range(10f, 20f);
            __instance.StopSearch(__instance.roamGlide, true);
        }
    }

    private static DroneController FindVisibleDrone(
        DoublewingAI bird,
        int range,
        float proximityAwareness)
    {
        DroneController nearest = null;
        float nearestDistance = float.MaxValue;
        foreach (DroneController drone in DroneRegistry.All)
        {
            // Disabled drones, drones inside or on the ship, and drones with
            // ManticoilEvadesFromDrone off are never chosen.
            if (drone == null ||
                !drone.isActiveAndEnabled ||
                drone.IsDisabled ||
                drone.IsInside ||
                drone.OnShip ||
                !drone.ManticoilEvadesFromDrone)
                continue;

            Vector3 target = drone.transform.position + Vector3.up * 0.3f;
            float distance = Vector3.Distance(
                bird.eye.position,
                target);
            if (distance >= range ||
                !bird.CheckLineOfSightForPosition(
                    target,
                    80f,
                    range,
                    proximityAwareness))
                continue;

            // Keeps the closest drone in sight; null when none qualify.
            if (distance < nearestDistance)
            {
                nearest = drone;
                nearestDistance = distance;
            }
        }
        return nearest;
    }
}
