/*
 * On clients, moves the drone under the ship when its network state switches to local space, and
 * out of it when the state returns to world space or a teleport arrives. The server returns early
 * and is never reparented here.
 */
using Unity.Netcode.Components;
using UnityEngine;

namespace LCDrone.Drone;

public class DroneNetworkTransform : NetworkTransform
{
    protected override void OnNetworkTransformStateUpdated(ref NetworkTransformState oldState, ref NetworkTransformState newState)
    {
        base.OnNetworkTransformStateUpdated(ref oldState, ref newState);

        if (IsServer)
            return;

        if (oldState.InLocalSpace == newState.InLocalSpace && !newState.IsTeleportingNextFrame)
            return;

        Transform? desiredParent = null;

        if (newState.InLocalSpace)
        {
            var ship = StartOfRound.Instance;
            desiredParent = ship != null ? ship.elevatorTransform : null;
            if (desiredParent == null)
            {
                Plugin.Logger.LogWarning("Drone transform: got a ship-space state but the ship can't be found.");
                return;
            }
        }

        if (transform.parent == desiredParent)
            return;

        // Going to world space keeps the world pose; entering ship space keeps local values, which
        // is how the local-space state is read.
        transform.SetParent(desiredParent, worldPositionStays: !newState.InLocalSpace);
    }
}
