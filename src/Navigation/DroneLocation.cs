using LCDrone.Core.Mapping;
using LCDrone.Mapping;
using UnityEngine;
using MapService = LCDrone.Mapping.MapService;

namespace LCDrone.Navigation {
    // knows where the drone is
    internal sealed class DroneLocation {
        // The location is refreshed a few times a second rather than every frame.
        private const float UpdateInterval = 0.25f;
        // How far from a room the drone may be after using an entrance for that room to count.
        private const float EntranceRoomDistance = 2f;
        private float nextUpdate;

        /// <summary>
        /// 0 means no room is known.
        /// </summary>
        internal int Room { get; private set; }
        /// <summary>
        /// 0 means none; only OutsidePoint targets count.
        /// </summary>
        internal int NearestOutsidePoint { get; private set; }

        internal void Update(Vector3 navPosition, bool onShip, bool inside) {
            float now = Time.time;
            if (now < nextUpdate) {
                return;
            }
            nextUpdate = now + UpdateInterval;

            if (inside) {
                NearestOutsidePoint = 0;
                int room;
                if (MapService.TryGetRoomAt(navPosition, out room)) {
                    Room = room;
                }
                // Otherwise the drone is between rooms - on a foyer stair or in a door
                // gap - and the last known room stays in force.
                return;
            }
            // Outside the building there is no room; on the ship no outside point is looked up.
            Room = 0;
            NearestOutsidePoint = onShip ? 0 : FindNearestOutsidePoint(navPosition);
        }

        // After an entrance the drone is somewhere else at once: the location is looked up
        // again right away and on the next update.
        internal void OnEntranceUsed(bool nowInside, Vector3 navPosition) {
            // A stale room or outside point would otherwise be reported until the next update.
            Room = 0;
            NearestOutsidePoint = 0;
            int room;
            // If no room lies within range, Room stays 0 until Update finds one.
            if (nowInside && MapService.TryGetNearestRoom(navPosition, EntranceRoomDistance, out room)) {
                Room = room;
            }
            nextUpdate = 0f;
        }

        internal void Reset() {
            Room = 0;
            NearestOutsidePoint = 0;
            nextUpdate = 0f;
        }

        internal string GetPhrase(bool onShip, bool inside) {
            if (onShip) {
                return "on the ship";
            }
            if (inside) {
                return Room > 0 ? $"in room {Room}" : "inside the building";
            }
            return NearestOutsidePoint > 0 ? $"outside (near outside {NearestOutsidePoint})" : "outside";
        }

        private static int FindNearestOutsidePoint(Vector3 position) {
            int number = 0;
            float bestDistance = float.MaxValue;
            System.Collections.Generic.IReadOnlyList<OutsideTarget> targets = MapService.OutsideTargets;
            for (int i = 0; i < targets.Count; i++) {
                OutsideTarget target = targets[i];
                if (target.Kind != OutsideTargetKind.OutsidePoint) {
                    continue;
                }
                // Squared distance suffices to compare; on a tie the first target is kept, and an
                // empty list gives 0.
                float distance = (target.Position - position).sqrMagnitude;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    number = target.Number;
                }
            }
            return number;
        }
    }
}
