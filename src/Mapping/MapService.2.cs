using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LCDrone.Core.Mapping;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LCDrone.Mapping
{
    /// Public API for the interior map. Other mods can read it and hook into the lifecycle.
    /// 
    ///   if (MapService.TryGetRoomAt(transform.position, out var room)) Say($"You're in room {room}.");
    ///   MapService.MapBuilt += OnMapBuilt;
    public static class MapService
    {
        /// Fired whenever a new interior map is set.
        /// All the subscribers are being invoked one by one.
        public static event Action MapBuilt;

        /// Fired once the outside targets have been set for the moon scene. Always
        /// check the scene property itself rather than relying on the event alone.
        /// All the subscribers are being invoked one by one.
        public static event Action OutsideTargetsBuilt;

        /// Fired whenever the map's content gets cleared.
        /// All the subscribers are being invoked one by one.
        public static event Action MapCleared;

        /// The interior map. Null until it's ready, so always check.
        public static InteriorMap Map
        {
            // A map that is set but no longer valid reads as null here too, so callers need only
            // one null check.
            get => map != null && map.IsValid ? map : null;
        }

        public static bool HasMap => Map != null;

        /// The room count. 0 while no map is ready.
        public static int RoomCount => Map?.RoomCount ?? 0;

        /// Whether outside targets are set and the scene they live in is still loaded.
        public static bool HasOutsideTargets => outsideTargets.Length != 0 && outsideScene.IsValid() && outsideScene.isLoaded;

        /// The scene the targets below live in, so whoever consumes them can be dropped
        /// when it goes away. Invalid while nothing's mapped.
        internal static Scene OutsideScene => HasOutsideTargets ? outsideScene : default;

        /// Everything the outside can be told to head for: the ship, each entrance and
        /// each place scrap lies out there. Empty until they're set, and again once
        /// their scene is gone.
        public static IReadOnlyList<OutsideTarget> OutsideTargets => HasOutsideTargets ? outsideTargets : Array.Empty<OutsideTarget>();

        /// A content fingerprint of <see cref="OutsideTargets"/>. 0 while nothing's mapped.
        public static ulong OutsideFingerprint => HasOutsideTargets ? outsideFingerprint : 0UL;

        /// Whether a position is inside a room's bounds.
        public static bool TryGetRoomAt(Vector3 position, out int roomNumber)
        {
            // Map is read once into a local so that the check and the lookup use the same
            // instance.
            var current = Map;
            if (current == null)
            {
                // roomNumber is 0 whenever false comes back, so callers should test the return
                // value rather than the number.
                roomNumber = 0;
                return false;
            }

            return current.TryGetRoomAt(position, out roomNumber);
        }

        /// The closest room, as long as it's within <paramref name="maxDistance"/>.
        /// Useful for asking where a row of scrap, a hazard or a player is.
        public static bool TryGetNearestRoom(Vector3 position, float maxDistance, out int roomNumber)
        {
            var current = Map;
            if (current == null)
            {
                roomNumber = 0;
                return false;
            }

            return current.TryGetNearestRoom(position, maxDistance, out roomNumber);
        }

        /// <summary>
        /// Gives false with the zero vector while no map is ready; otherwise the map answers.
        /// </summary>
        public static bool TryGetRoomPoint(int roomNumber, out Vector3 point)
        {
            var current = Map;
            if (current == null)
            {
                point = default;
                return false;
            }

            return current.TryGetRoomPoint(roomNumber, out point);
        }

        public static bool TryGetRoom(int roomNumber, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Room? room)
        {
            var current = Map;
            if (current == null)
            {
                room = null;
                return false;
            }

            return current.TryGetRoom(roomNumber, out room);
        }

        /// The rooms neighbouring a room. Empty while no map is ready.
        public static IReadOnlyList<int> GetNeighbours(int roomNumber) => Map?.GetNeighbours(roomNumber) ?? noNeighbours;

        /// Looks one of <see cref="OutsideTargets"/> up by its key, ignoring case and
        /// extra whitespace.
        public static bool TryGetOutsideTarget(string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out OutsideTarget? target)
        {
            target = null;
            // A null key gives false rather than throwing.
            if (!HasOutsideTargets || key == null)
            {
                return false;
            }

            // Split with no separators breaks on any whitespace and drops the empty runs. For
            // example, "  Fire   Exit 1 " becomes "fire exit 1", which matches the lowercase,
            // single-spaced keys exactly.
            var normalized = string.Join(" ", key.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
            foreach (var candidate in outsideTargets)
            {
                // An ordinal comparison after normalizing; the first target with the key wins.
                if (candidate.Key == normalized)
                {
                    target = candidate;
                    return true;
                }
            }

            return false;
        }

        internal static void SetMap(InteriorMap newMap)
        {
            // The field is set before MapBuilt is raised, so handlers that read Map see the new
            // map.
            map = newMap;
            Raise(MapBuilt, nameof(MapBuilt));
        }

        internal static void SetOutsideTargets(OutsideTarget[] targets, Scene scene)
        {
            // Targets and scene are stored before the fingerprint and the event, so
            // OutsideTargetsBuilt handlers read the new set.
            outsideTargets = targets;
            outsideScene = scene;

            // The ship's position follows its live anchor, so it's left out of the fingerprint.
            var entries = new (string Key, int EntranceId, Vec3? Position)[targets.Length];
            // The ship's entry carries only its key and entrance id, so two builds that differ
            // only in where the ship stands give the same fingerprint.
            for (var index = 0; index < targets.Length; index++)
            {
                entries[index] = (targets[index].Key, targets[index].EntranceId,
                    targets[index].Kind != OutsideTargetKind.Ship ? InteriorMapper.ToVec3(targets[index].Position) : (Vec3?)null);
            }

            outsideFingerprint = MapFingerprint.Outside(entries);
            Raise(OutsideTargetsBuilt, nameof(OutsideTargetsBuilt));
        }

        /// Drops the interior map but keeps the outside targets, which stay valid until
        /// the moon itself changes.
        internal static void ClearInterior(string reason)
        {
            if (map == null)
            {
                return;
            }

            map = null;
        }

        internal static void Clear(string reason)
        {
            // Clearing when nothing is held raises nothing, so MapCleared fires once per clear of
            // real content, not on repeated calls.
            if (map == null && outsideTargets.Length == 0)
            {
                return;
            }

            map = null;
            outsideTargets = Array.Empty<OutsideTarget>();
            outsideFingerprint = 0UL;
            // A default Scene is invalid, so OutsideScene reads as invalid until targets are set
            // again.
            outsideScene = default;

            Raise(MapCleared, nameof(MapCleared));
        }

        /// Invokes each handler on its own, so one throwing doesn't skip the rest or
        /// take the code doing the raising down with it.
        private static void Raise(Action handlers, string eventName)
        {
            if (handlers == null)
            {
                return;
            }

            // handlers was captured when Raise was called, so subscribing or unsubscribing inside
            // a handler only affects the next raise.
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception exception)
                {
                    // The failure is logged and the loop moves on to the remaining handlers.
                    Plugin.Logger.LogError($"{nameof(MapService)}.{eventName} handler threw an exception: {exception}");
                }
            }
        }

        private static InteriorMap? map;

        private static ulong outsideFingerprint;

        private static Scene outsideScene;

        private static readonly int[] noNeighbours = Array.Empty<int>();

        /// <summary>
        /// This starts empty rather than null, so the Length checks above need no null guard.
        /// </summary>
        private static OutsideTarget[] outsideTargets = Array.Empty<OutsideTarget>();
    }
}
