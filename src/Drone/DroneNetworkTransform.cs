/*
 * Extends Netcode's NetworkTransform so that, on non-server instances, the drone is reparented to
 * match each replicated state: under the ship's elevatorTransform when the state is in local
 * space, and at the scene root otherwise.
 */
using Unity.Netcode.Components;
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>
/// A network transform that, on clients, moves the drone between the ship and the world when a
/// replicated state switches between ship space and world space, or teleports.
/// </summary>
public class DroneNetworkTransform : NetworkTransform
{
    protected override void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
    {
        base.OnNetworkTransformStateUpdated(ref oldState, ref newState);

        // Read as IsServer || (same space && not teleporting): the server, and updates that
        // neither switch space nor teleport, are left alone.
        if (IsServer || oldState.InLocalSpace == newState.InLocalSpace && !newState.IsTeleportingNextFrame)
            return;

        Transform parent = null;
        if (newState.InLocalSpace)
        {
            parent = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (parent == null)
            {
                Plugin.Logger.LogWarning($"Drone transform: got a ship-space state but the ship can't be found.");
                return;
            }
        }

        if (transform.parent != parent)
            transform.SetParent(parent, !newState.InLocalSpace);
    }
}
