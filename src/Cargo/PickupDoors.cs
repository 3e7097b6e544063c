/*
 * Keeps a static list of closed big or locked doors and answers whether a straight segment between
 * two world points crosses one of them. Register stores each door as an axis-aligned box in its
 * collider's or obstacle's local space, with a matrix that is combined with the door frame's
 * current pose at query time. Blocks walks the list newest first, pruning destroyed doors and
 * skipping open or inactive ones.
 */
using System.Collections.Generic;
using LCDrone.Core.Navigation;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Cargo;

/// <summary>
/// Closed doors that stand in the way of a pickup: big doors and locked doors.
/// Each is registered as a box in the door's own frame.
/// </summary>
internal static class PickupDoors
{
    /// <summary>
    /// Each entry holds: the trigger whose bool gives the open state, the animator's parent as
    /// frame, the frame-to-box matrix, and the box in the source's local space.
    /// </summary>
    private static readonly List<(AnimatedObjectTrigger trigger, Transform frame, Matrix4x4 map, DoorBox box)> doors = new();

    /// <summary>Registers a closed big or locked door, from its solid box collider or else its box obstacle.</summary>
    internal static void Register(AnimatedObjectTrigger trigger)
    {
        var animator = trigger.triggerAnimator;
        // Only bool triggers that are closed when registered and that have an animator are kept.
        if (!trigger.isBool || trigger.boolValue || animator == null) return;

        bool big = trigger.TryGetComponent<TerminalAccessibleObject>(out var accessible) && accessible.isBigDoor;
        // DoorLock, or the locked door mesh.
        bool locked = trigger.GetComponent<DoorLock>() != null
                      || (trigger.animationString == "Open"
                          && animator.runtimeAnimatorController?.name == "DoorMesh");
        if (!big && !locked) return;

        // A solid box collider is the door itself.
        foreach (var collider in trigger.GetComponents<BoxCollider>())
        {
            // The first enabled, non-trigger box collider is used with its half size unchanged;
            // the obstacle is only a fallback.
            if (collider.isTrigger || !collider.enabled) continue;
            Add(trigger, animator.transform.parent, collider.transform, collider.center,
                collider.size * 0.5f);
            return;
        }

        if (trigger.TryGetComponent<NavMeshObstacle>(out var obstacle)
            && obstacle.shape == NavMeshObstacleShape.Box)
        {
            // The thinnest axis is flattened, so the box becomes the plane of the door.
            var half = obstacle.size * 0.5f;
            var scale = obstacle.transform.lossyScale;
            // For example, half size 1 by 1.5 by 0.1 at unit scale makes z the thinnest, so half.z
            // becomes 0 and the box is a flat plane. Ties go to x, then y.
            float tx = Mathf.Abs(half.x * scale.x), ty = Mathf.Abs(half.y * scale.y), tz = Mathf.Abs(half.z * scale.z);
            if (tx <= ty && tx <= tz) half.x = 0f; else if (ty <= tz) half.y = 0f; else half.z = 0f;
            Add(trigger, animator.transform.parent, obstacle.transform, obstacle.center, half);
        }
    }

    private static void Add(AnimatedObjectTrigger trigger, Transform frame, Transform source, Vector3 center, Vector3 half)
    {
        // map turns frame-local points into source-local ones. Because it is multiplied by the
        // frame's current worldToLocal in Blocks, the box follows the frame if the frame moves
        // later. Without a frame, the source's pose at registration stays fixed.
        var map = source.worldToLocalMatrix;
        if (frame != null) map = map * frame.localToWorldMatrix;
        doors.Add((trigger, frame, map, DoorBox.AxisAligned(InteriorMapper.ToVec3(center), InteriorMapper.ToVec3(half))));
    }

    /// <summary>Does a closed registered door lie between the two points?</summary>
    internal static bool Blocks(Vector3 from, Vector3 to)
    {
        // Walks backwards so that RemoveAt on a destroyed trigger does not skip the next entry.
        for (int i = doors.Count - 1; i >= 0; i--)
        {
            var (trigger, frame, map, box) = doors[i];
            if (trigger == null) { doors.RemoveAt(i); continue; }
            // Open or inactive doors don't block.
            if (trigger.boolValue || !trigger.gameObject.activeInHierarchy) continue;

            var local = frame != null ? map * frame.worldToLocalMatrix : map;
            if (DoorPath.IntersectsSegment(box,
                    InteriorMapper.ToVec3(local.MultiplyPoint3x4(from)),
                    InteriorMapper.ToVec3(local.MultiplyPoint3x4(to)))) return true;
        }
        return false;
    }

    internal static void Clear() => doors.Clear();
}
