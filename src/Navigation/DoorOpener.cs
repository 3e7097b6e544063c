using LCDrone.Core.Mapping;
using LCDrone.Core.Navigation;
using LCDrone.Mapping;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MapService = LCDrone.Mapping.MapService;
using AI = UnityEngine.AI;

namespace LCDrone.Navigation {

    // Opens the doors in the drone's way the same way an enemy does: the door's own trigger
    // animation, then OpenDoorAsEnemyServerRpc.
    internal sealed class DoorOpener {
        /// <summary>
        /// Flat distance in metres from the drone to the nearest point of the door's box.
        /// </summary>
        private const float OpenRange = 1.5f;
        /// <summary>
        /// The door must lie this far ahead along the direction of travel; doors level with or
        /// behind the drone are skipped.
        /// </summary>
        private const float AheadMargin = 0.05f;
        /// <summary>
        /// Ignores doors on the floor above or below.
        /// </summary>
        private const float MaxHeightDifference = 2f;
        // Margin around the way ahead when testing whether it enters a door's box.
        private static readonly Vec3 PathMargin = new Vec3(0.3f, 1f, 0.3f);
        private const float PathCheckDistance = 3f;
        private const float DiagnoseRange = 2.5f;
        /// <summary>
        /// Checks run at most five times a second.
        /// </summary>
        private const float CheckInterval = 0.2f;
        private const float EmptyRetryInterval = 5f;

        private sealed class DoorInfo {
            internal readonly DoorLock Door;
            internal readonly AnimatedObjectTrigger Trigger;
            internal readonly AI.NavMeshObstacle Obstacle;
            internal bool Broken;
            /// <summary>
            /// Negative infinity means a door never opened has no recent open on record.
            /// </summary>
            internal float LastOpened = float.NegativeInfinity;
            // How long the door's open clip takes to play; fixed for the door's life, so it is
            // read once instead of scanning the animator's clips on every approach.
            private float openWait = -1f;

            private DoorInfo(DoorLock door, AnimatedObjectTrigger trigger) {
                Door = door;
                Trigger = trigger;
                Obstacle = door.GetComponent<AI.NavMeshObstacle>();
            }

            // Only doors with an animated trigger and its animator are handled; any other
            // door is left alone.
            internal static DoorInfo TryCreate(DoorLock door) {
                AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
                if (trigger == null || trigger.triggerAnimator == null) {
                    return null;
                }
                return new DoorInfo(door, trigger);
            }

            // The obstacle is the door's footprint: its centre is the door's centre.
            internal Vector3 Center {
                get { return Obstacle != null ? Obstacle.transform.TransformPoint(Obstacle.center) : Door.transform.position; }
            }

            internal float OpenWait {
                get {
                    // A negative value marks the wait as not read yet.
                    if (openWait < 0f) {
                        openWait = DoorWork.GetOpenWait(GetOpenClipLength(Trigger));
                    }
                    return openWait;
                }
            }

            internal Vector3 ClosestPoint(Vector3 point) {
                if (Obstacle == null || Obstacle.shape != AI.NavMeshObstacleShape.Box) {
                    return Center;
                }
                // The obstacle is a box in object space: clamp the point into it there.
                Transform t = Obstacle.transform;
                Vector3 local = t.InverseTransformPoint(point);
                // Centre and size are in object space: centre (0,1,0), size (2,2,0.2) gives min
                // (-1,0,-0.1), max (1,2,0.1).
                Vector3 min = Obstacle.center - Obstacle.size * 0.5f;
                Vector3 max = Obstacle.center + Obstacle.size * 0.5f;
                local = new Vector3(
                    Mathf.Clamp(local.x, min.x, max.x),
                    Mathf.Clamp(local.y, min.y, max.y),
                    Mathf.Clamp(local.z, min.z, max.z));
                return t.TransformPoint(local);
            }

            // The obstacle's footprint as a box the drone can be tested against, or false when
            // the door has no obstacle. A capsule obstacle is taken as its bounding box.
            internal bool TryGetBox(out DoorBox box) {
                if (Obstacle == null) {
                    box = default(DoorBox);
                    return false;
                }
                Transform t = Obstacle.transform;
                // A capsule with radius 0.5 and height 2 becomes a box of size (1,2,1).
                Vector3 size = Obstacle.shape == AI.NavMeshObstacleShape.Box
                    ? Obstacle.size
                    : new Vector3(Obstacle.radius * 2f, Obstacle.height, Obstacle.radius * 2f);
                Vector3 scale = t.lossyScale;
                // Obstacle size is unscaled, so lossyScale is applied; Abs keeps a mirrored scale
                // from giving negative extents. Size 2 at scale 1.5 gives a half extent of 1.5.
                Vector3 halfSize = new Vector3(
                    Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)) * 0.5f;
                // The box axes follow the door's transform, so a turned door gives a turned box.
                box = new DoorBox(
                    InteriorMapper.ToVec3(Center),
                    InteriorMapper.ToVec3(t.right), InteriorMapper.ToVec3(t.up), InteriorMapper.ToVec3(t.forward), InteriorMapper.ToVec3(halfSize));
                return true;
            }

            private static float GetOpenClipLength(AnimatedObjectTrigger trigger) {
                RuntimeAnimatorController controller = trigger.triggerAnimator != null
                    ? trigger.triggerAnimator.runtimeAnimatorController
                    : null;
                if (controller == null) {
                    return 0f;
                }
                // Null clips are dropped; a missing controller passes 0 to GetOpenWait.
                return DoorWork.PickOpenClipLength(controller.animationClips
                    .Where(clip => clip != null)
                    .Select(clip => new DoorClip(clip.name, clip.length, clip.isLooping)));
            }
        }

        private readonly List<DoorInfo> doors = new List<DoorInfo>();
        private readonly DoorWork work = new DoorWork();
        private readonly DoorAttempts<DoorInfo> attempts = new DoorAttempts<DoorInfo>();
        private readonly HeldBackTimer heldBack = new HeldBackTimer();

        private DoorInfo current;
        private InteriorMap doorsMap;
        private float nextRefresh;
        private float nextCheck;

        internal bool IsBusy {
            get { return work.IsBusy; }
        }

        // Whether a new check is due: nothing is being worked on and the throttle has passed.
        internal bool IsCheckDue {
            get { return !work.IsBusy && Time.time >= nextCheck; }
        }

        internal string State {
            get {
                return work.IsBusy && current != null && current.Door != null
                    ? string.Format("{0} '{1}'", work.Phase, current.Door.name)
                    : "idle";
            }
        }

        private readonly int droneId;
        private readonly System.Action<string> report;
        private readonly System.Action opened;

        internal DoorOpener(int droneId, System.Action<string> report, System.Action opened) {
            this.droneId = droneId;
            this.report = report;
            this.opened = opened;
        }

        internal void Check(Vector3 dronePosition, Vector3 direction, float speedSqr, Vec3[] wayAhead, int wayAheadCount, float arriveWithin) {
            float now = Time.time;
            if (work.IsBusy || now < nextCheck) {
                return;
            }
            nextCheck = now + CheckInterval;

            // Speed is sampled only on due checks, every 0.2 s.
            bool stuck = heldBack.Update(now, speedSqr);

            RefreshDoors(now);
            Vector2 forward = new Vector2(direction.x, direction.z);
            // A sqrMagnitude of 0.0001 is a flat length of 0.01; below it there is no forward and
            // every door is skipped.
            bool hasForward = forward.sqrMagnitude >= 0.0001f;
            if (hasForward) {
                forward.Normalize();
            }

            // Two candidates among the closed doors ahead within range: the one the way ahead
            // enters first, and, while the drone is held back, the nearest one the path check
            // passed over.
            DoorInfo closest = null;
            float closestDistance = float.MaxValue;
            DoorInfo onPath = null;
            float onPathDistance = float.MaxValue;
            foreach (DoorInfo door in doors) {
                // Skips doors that are destroyed, broken, locked, already open, opened too
                // recently or given up on.
                if (door.Door == null || door.Broken || door.Door.isLocked || door.Trigger.boolValue || !DoorWork.CanOpen(door.LastOpened, now) || attempts.IsGivenUp(door)) {
                    continue;
                }
                // Distance is measured to the door's near edge, so a wide door counts as soon as
                // any part of it is in range.
                Vector3 center = door.ClosestPoint(dronePosition);
                Vector3 offset = center - dronePosition;
                Vector2 flat = new Vector2(offset.x, offset.z);
                float distance = flat.magnitude;
                float ahead = hasForward ? Vector2.Dot(flat, forward) : 0f;
                if (Mathf.Abs(offset.y) > MaxHeightDifference || !hasForward || distance > OpenRange || ahead <= AheadMargin) {
                    continue;
                }

                // The door is on the path only if the way ahead enters its box before the
                // drone is done arriving.
                float edge;
                string why;
                // A door without an obstacle has no box, so it can never be on the path, only a
                // held-back candidate.
                if (!door.TryGetBox(out DoorBox box) || !DoorPath.TryGetEntryDistance(box, wayAhead, wayAheadCount, PathMargin, PathCheckDistance, out edge)) {
                    why = "beside the path";
                } else if (edge >= arriveWithin) {
                    why = string.Format("the drone arrives first ({0:0.00} m along, arrives within {1:0.00} m)",
                        edge, arriveWithin);
                } else {
                    // Among doors on the path, the one the way ahead enters earliest wins.
                    if (edge < onPathDistance) {
                        onPath = door;
                        onPathDistance = edge;
                    }
                    continue;
                }

                // Remember the closest door ahead that was passed over: if the drone is held
                // back, that door is opened anyway.
                if (stuck && distance < closestDistance) {
                    closest = door;
                    closestDistance = distance;
                }
            }

            string reason = "on the path";
            // A door on the path always takes precedence over one found while held back.
            if (onPath != null) {
                closest = onPath;
            } else if (closest != null) {
                reason = string.Format("held back at the door for {0:0.0} s, the path check missed it",
                    0.5f);
            } else {
                return;
            }
            switch (attempts.TryBegin(closest)) {
                case DoorAttempt.Allowed:
                    BeginWork(closest, now, reason);
                    break;
                case DoorAttempt.GaveUp:
                    report("Door keeps closing, giving up on it.");
                    break;
            }
        }

        // Drives the current open until the work is done or the door has closed again.
        internal void UpdateWork() {
            DoorInfo info = current;
            if (!work.IsBusy) {
                return;
            }
            // A door destroyed or locked during the work cancels it.
            if (info == null || info.Door == null || info.Door.isLocked) {
                Cancel();
                return;
            }
            float now = Time.time;
            switch (work.Update(now, info.Trigger.boolValue)) {
                case DoorWorkStep.Open:
                    Open(info, now);
                    break;
                case DoorWorkStep.Done:
                    current = null;
                    break;
                // The next check may pick the same door again; attempts decides when to give up on
                // it.
                case DoorWorkStep.ClosedAgain:
                    current = null;
                    break;
                default:
                    break;
            }
        }

        // Abandons the current open.
        internal void Cancel() {
            work.Cancel();
            current = null;
            heldBack.Reset();
        }

        // Drops back to a clean state for the next layout, forgetting past attempts.
        internal void Reset() {
            Cancel();
            // Also forgets doors that were given up on.
            attempts.Clear();
        }

        private void BeginWork(DoorInfo info, float now, string reason) {
            current = info;
            // The first call reads and caches the door's open wait.
            work.Begin(now, info.OpenWait);
            heldBack.Reset();
        }

        // Opens the door as enemies do: the trigger animation plus OpenDoorAsEnemyServerRpc.
        // A door that fails is marked broken and left alone from then on.
        private void Open(DoorInfo info, float now) {
            // Recorded before the calls, so a door that throws still counts the attempt.
            info.LastOpened = now;
            attempts.RecordOpened(info);
            try {
                info.Trigger.TriggerAnimationNonPlayer(false, true, false);
                info.Door.OpenDoorAsEnemyServerRpc();
            } catch (System.Exception e) {
                info.Broken = true;
                work.Cancel();
                current = null;
                Plugin.Logger.LogWarning($"[Drone {droneId}] Failed to open door '{info.Door.name}', leaving it alone from now on: {e}");
                return;
            }
            if (!info.Trigger.makeAudibleNoise) {
                opened();
            }
        }

        private void RefreshDoors(float now) {
            InteriorMap map = MapService.Map;
            // The list is rebuilt for a new map or once a known door is gone; an empty list
            // for the current map is looked at again after a short pause.
            bool hasEmpty = doors.Count > 0 && doors[0].Door == null;
            // Same map with the first door alive: no rebuild. Same map with an empty list: rebuilt
            // at most every 5 s.
            if (map == doorsMap && !hasEmpty) {
                if (doors.Count > 0 || now < nextRefresh) {
                    return;
                }
            }
            doorsMap = map;
            nextRefresh = now + EmptyRetryInterval;

            // Reuse the info for doors we already know, keeping their state.
            Dictionary<DoorLock, DoorInfo> known = new Dictionary<DoorLock, DoorInfo>();
            foreach (DoorInfo info in doors) {
                if (info.Door != null) {
                    known[info.Door] = info;
                }
            }
            doors.Clear();
            // Searches every loaded DoorLock, which is why rebuilds are throttled.
            foreach (DoorLock door in Object.FindObjectsOfType<DoorLock>()) {
                DoorInfo info;
                // Doors TryCreate rejects are left out and tried again on the next rebuild.
                DoorInfo resolved = known.TryGetValue(door, out info) ? info : DoorInfo.TryCreate(door);
                if (resolved != null) {
                    doors.Add(resolved);
                }
            }
        }
    }
}
