/*
 * Keeps HoarderBugAI from taking items that are parented to a drone cargo anchor. The map item
 * list is pruned after each refresh. A current target on an anchor is dropped before the grab
 * check. GrabItem is skipped for anchored cargo unless a grab or drop RPC is already in flight.
 * The GrabItem and DropItem postfixes set isHeldByEnemy to match whether the bug holds the item.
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
        // Iterates backwards so RemoveAt does not shift entries still to be visited; null or
        // non-grabbable entries are removed too.
        for (int i = HoarderBugAI.grabbableObjectsInMap.Count - 1; i >= 0; i--)
        {
            GameObject obj = HoarderBugAI.grabbableObjectsInMap[i];
            GrabbableObject grabbable = obj != null ? obj.GetComponent<GrabbableObject>() : null;
            if (grabbable == null || CargoAnchors.IsDroneCargoAnchor(grabbable.parentObject))
                HoarderBugAI.grabbableObjectsInMap.RemoveAt(i);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("GrabTargetItemIfClose")]
    private static bool GrabTargetItemIfClosePrefix(HoarderBugAI __instance, ref bool __result)
    {
        GrabbableObject target = __instance.targetItem;
        if (target == null || !CargoAnchors.IsDroneCargoAnchor(target.parentObject))
            return true;

        // Clears the target, then returning false with __result false skips the original check and
        // reports no grab.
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
            return true;

        // sendingGrabOrDropRPC is private, hence the reflective read; while it is set, the
        // original runs unchanged.
        if (Traverse.Create(__instance).Field<bool>("sendingGrabOrDropRPC").Value)
            return true;

        if (__instance.targetItem == grabbable)
            __instance.targetItem = null;
        // An owner in state 1 with empty hands goes back to state 0, on the local client only.
        if (__instance.IsOwner
            && __instance.currentBehaviourStateIndex == 1
            && __instance.heldItem == null)
        {
            __instance.SwitchToBehaviourStateOnLocalClient(0);
        }
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch("GrabItem", new[] { typeof(NetworkObject) })]
    private static void GrabItemPostfix(NetworkObject item)
    {
        // Match vanilla pickup state and drop the held item from the map list.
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
            grabbable.isHeldByEnemy = false;
    }
}
