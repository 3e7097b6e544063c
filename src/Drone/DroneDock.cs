/*
 * Tracks the single active dock in the ship and keeps drones in step with it. The first dock to
 * spawn becomes Current, and on the server its spawn, despawn and movement are passed on to every
 * registered drone. Movement is found by comparing the dock's ship-local pose each frame with the
 * last remembered one. Exit and parked points come from optional child transforms, with fixed
 * local offsets when those are unset.
 */
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

public class DroneDock : NetworkBehaviour {
    public const string NoDockText = "no dock is placed in the ship";
    private const float ApproachDistance = 0.8f;
    private const float ParkedHeight = 0.5f;
    private const float FollowDistance = 0.01f;
    private const float FollowAngle = 0.5f;

    [SerializeField] private Transform parkedFloor;
    [SerializeField] private Transform exitFloor;
    private Vector3 lastPosition;
    private Quaternion lastRotation;

    public static DroneDock Current { get; private set; }

    public static string GetUnavailableReason() {
        // Returns null when a dock is usable; a dock that exists but is not network-spawned still
        // counts as no dock.
        return Current == null || !Current.IsSpawned ? NoDockText : null;
    }

    public Vector3 ExitFloor => (exitFloor != null ? exitFloor.position : transform.TransformPoint(new Vector3(0, 0.034f, 0.1f))) + transform.forward * ApproachDistance;

    public Vector3 ParkedPosition => (parkedFloor != null ? parkedFloor.position : transform.TransformPoint(new Vector3(0, 0.034f, -1.145f))) + transform.up * ParkedHeight;

    private void Awake() {
        BorrowPlacementSound();
    }

    public override void OnNetworkSpawn() {
        base.OnNetworkSpawn();

        // A later dock is only logged; Current keeps pointing at the first one.
        if (Current != null && Current != this) {
            Plugin.Logger.LogWarning("A second drone dock spawned; the drones keep using the first one.");
            return;
        }

        Current = this;
        // Storing the pose now keeps the first Update from comparing against a zero pose and
        // treating the spawn as a move.
        RememberPlace();
        if (IsServer) {
            foreach (DroneController drone in DroneRegistry.All) {
                drone.StowRestoredDrone();
            }
        }
    }

    public override void OnNetworkDespawn() {
        if (Current == this) {
            Current = null;
            // During shutdown the drones are not moved out of the dock.
            bool shuttingDown = NetworkManager == null || NetworkManager.ShutdownInProgress;
            if (IsServer && !shuttingDown) {
                foreach (DroneController drone in DroneRegistry.All) {
                    drone.LeaveDockToRestSpot();
                }
            }
        }

        base.OnNetworkDespawn();
    }

    public override void OnDestroy() {
        // Clears Current if the object is destroyed while still registered, so the static never
        // points at a destroyed dock.
        if (Current == this) {
            Current = null;
        }

        base.OnDestroy();
    }

    private void Update() {
        if (!IsServer || Current != this || !TryGetShipPlace(out Vector3 position, out Quaternion rotation)) {
            return;
        }

        // The distance check compares squared lengths against 0.0001, and the angle is in degrees.
        // For example, a shift of 0.02 units gives 0.0004, which triggers, while a 0.3 degree turn
        // alone does not.
        if ((position - lastPosition).sqrMagnitude > FollowDistance * FollowDistance || Quaternion.Angle(rotation, lastRotation) > FollowAngle) {
            RememberPlace();
            foreach (DroneController drone in DroneRegistry.All) {
                drone.FollowDock(this);
            }
        }
    }

    private void RememberPlace() {
        if (TryGetShipPlace(out Vector3 position, out Quaternion rotation)) {
            lastPosition = position;
            lastRotation = rotation;
        }
    }

    private bool TryGetShipPlace(out Vector3 position, out Quaternion rotation) {
        // With no elevator transform there is no ship frame, so tracking is skipped.
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) {
            position = default;
            rotation = default;
            return false;
        }

        // The pose is taken relative to the ship, so the ship moving as a whole does not count as
        // the dock moving.
        position = ship.InverseTransformPoint(transform.position);
        rotation = Quaternion.Inverse(ship.rotation) * transform.rotation;
        return true;
    }

    private void BorrowPlacementSound() {
        PlaceableShipObject target = GetComponentInChildren<PlaceableShipObject>();
        // Acts only when the dock's placeable has no placement sound. It then copies the sound
        // from the first other placeable that has one.
        if (target == null || target.placeObjectSFX != null) {
            return;
        }

        foreach (PlaceableShipObject item in FindObjectsOfType<PlaceableShipObject>()) {
            if (item != target && item.placeObjectSFX != null) {
                target.placeObjectSFX = item.placeObjectSFX;
                return;
            }
        }
    }
}
