/*
 * Keeps HoarderBugAI away from items parented to a drone cargo anchor. The shared list of
 * grabbable objects is pruned after each refresh. A target item that sits on a drone is dropped
 * before the bug tries to grab it, and GrabItem itself is skipped for such items. Postfixes on
 * GrabItem and DropItem set the item's isHeldByEnemy flag, and a grabbed item is also taken off
 * the shared list.
 */
using HarmonyLib;
using LCDrone.Cargo;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Patches;

[HarmonyPatch(typeof(HoarderBugAI))]
internal static class HoarderBugPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("RefreshGrabbableObjectsInMapList")]
    private static void RefreshGrabbableObjectsInMapListPostfix()
    {
        // Drop entries that are gone or carried on a drone cargo anchor.
        for (int i = HoarderBugAI.grabbableObjectsInMap.Count - 1; i >= 0; i--)
        {
            // Walking from the end means RemoveAt never shifts an entry that is still to be
            // checked.
            GameObject obj = HoarderBugAI.grabbableObjectsInMap[i];
            // Unity reports destroyed objects as null, so a destroyed GameObject, or one without a
            // GrabbableObject, is pruned here as well.
            GrabbableObject grabbable = obj != null ? obj.GetComponent<GrabbableObject>() : null;
            if (grabbable == null || CargoAnchors.IsDroneCargoAnchor(grabbable.parentObject))
            {
                HoarderBugAI.grabbableObjectsInMap.RemoveAt(i);
            }
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("GrabTargetItemIfClose")]
    private static bool GrabTargetItemIfClosePrefix(HoarderBugAI __instance, ref bool __result)
    {
        GrabbableObject target = __instance.targetItem;
        // Items not on a drone fall through to the vanilla method unchanged.
        if (target == null || !CargoAnchors.IsDroneCargoAnchor(target.parentObject))
        {
            return true;
        }

        // Clearing targetItem and returning false with a false result skips the vanilla grab and
        // stops the bug from targeting the item.
        __instance.targetItem = null;
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("GrabItem", new[] { typeof(NetworkObject) })]
    private static bool GrabItemPrefix(HoarderBugAI __instance, NetworkObject item)
    {
        GrabbableObject grabbable = item != null ? item.GetComponent<GrabbableObject>() : null;
        if (grabbable == null || !CargoAnchors.IsDroneCargoAnchor(grabbable.parentObject))
        {
            return true;
        }

        // While a grab or drop RPC is already in flight, the original runs unchanged.
        if (__instance.sendingGrabOrDropRPC)
        {
            return true;
        }

        if (__instance.targetItem == grabbable)
        {
            __instance.targetItem = null;
        }

        // An owning bug left in state 1 with nothing held is put back into state 0 locally.
        if (__instance.IsOwner && __instance.currentBehaviourStateIndex == 1 && __instance.heldItem == null)
        {
            __instance.SwitchToBehaviourStateOnLocalClient(0);
        }

        // Never pick up cargo parented to a drone.
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch("GrabItem", new[] { typeof(NetworkObject) })]
    private static void GrabItemPostfix(NetworkObject item)
    {
        GrabbableObject grabbable = item != null ? item.GetComponent<GrabbableObject>() : null;
        // Cargo still on a drone anchor was not grabbed, so it is left as it is.
        if (grabbable != null && !CargoAnchors.IsDroneCargoAnchor(grabbable.parentObject))
        {
            grabbable.isHeldByEnemy = true;
            HoarderBugAI.grabbableObjectsInMap.Remove(grabbable.gameObject);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("DropItem", new[] { typeof(NetworkObject), typeof(Vector3), typeof(bool) })]
    private static void DropItemPostfix(NetworkObject item)
    {
        GrabbableObject grabbable = item != null ? item.GetComponent<GrabbableObject>() : null;
        if (grabbable != null)
        {
            grabbable.isHeldByEnemy = false;
        }
    }
}
