using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace LCDrone.Mapping
{
    /// Somewhere a drone can be sent outside: the ship, an entrance, or a spot a piece
    /// of scrap is sitting at.
    public sealed class OutsideTarget
    {
        /// How often a missing inside end is looked up again, in seconds.
        private const float ResolveInterval = 1f;

        private readonly Vector3 position;
        private readonly Transform? liveAnchor;

        private EntranceTeleport? insideEntrance;
        private Vector3 insidePosition;
        private int insideRoom;
        private float nextResolveTime;

        /// The lowercase key <see cref="MapService.TryGetOutsideTarget"/> looks a
        /// target up by.
        public string Key { get; }

        public string DisplayName { get; }

        public OutsideTargetKind Kind { get; }

        /// The target's number: the outside point's or the fire exit's, 0 for anything else.
        public int Number { get; }

        /// The entrance's id. -1 for a target that isn't an entrance.
        public int EntranceId { get; }

        /// Where to head for, snapped onto the moon's ground where it could be.
        /// Follows the live anchor instead when there is one.
        public Vector3 Position
        {
            // Unity objects compare equal to null once destroyed, so a destroyed anchor falls back
            // to the stored position.
            get => liveAnchor != null ? liveAnchor.position : position;
        }

        /// Whether <see cref="Position"/> was found within a few metres of the
        /// moon's navigation mesh.
        public bool OnNavMesh { get; }

        /// The entrance's outside end. Lives in the outside scene, so check it still
        /// exists before using it. Null for anything that isn't an entrance.
        public EntranceTeleport? OutsideEntrance { get; }

        /// The inside end of the same entrance. Looked up again while it's missing,
        /// then kept.
        public EntranceTeleport? InsideEntrance
        {
            get
            {
                // Reading this can run FindObjectsOfType, at most once per second while the inside
                // end is missing.
                ResolveInside();
                return insideEntrance;
            }
        }

        /// Whether the inside end has been found.
        public bool HasInside => InsideEntrance != null;

        /// Where the inside end arrives at, snapped to the walkable floor like
        /// <see cref="Position"/> above is. Only ready once it's been resolved.
        public Vector3 InsidePosition
        {
            get
            {
                ResolveInside();
                return insidePosition;
            }
        }

        /// <summary>
        /// The room nearest the inside end; it stays 0 until that end is resolved.
        /// </summary>
        public int InsideRoom
        {
            get
            {
                ResolveInside();
                return insideRoom;
            }
        }

        internal OutsideTarget(string key, string displayName, OutsideTargetKind kind, int number, Vector3 position, bool onNavMesh, Transform? liveAnchor = null)
        {
            Key = key;
            DisplayName = displayName;
            Kind = kind;
            Number = number;
            // -1 marks a target that isn't an entrance, which ResolveInside never looks up.
            EntranceId = -1;
            this.position = position;
            this.liveAnchor = liveAnchor;
            OnNavMesh = onNavMesh;
        }

        internal OutsideTarget(string key, string displayName, OutsideTargetKind kind, int number, int entranceId, Vector3 position, bool onNavMesh, EntranceTeleport outsideEntrance, EntranceTeleport? insideEntrance) : this(key, displayName, kind, number, position, onNavMesh)
        {
            EntranceId = entranceId;
            OutsideEntrance = outsideEntrance;
            if (insideEntrance != null)
            {
                // A known inside end gets its point and room computed now, against whatever
                // interior map is current at construction.
                SetInside(insideEntrance);
            }
        }

        private void SetInside(EntranceTeleport inside)
        {
            insideEntrance = inside;
            OutsideMapper.GetInsidePoint(inside, out insidePosition, out insideRoom);
        }

        /// Looks the inside end up again, at most once per interval, while it's
        /// missing, then keeps what it's found.
        private void ResolveInside()
        {
            // A destroyed inside end compares equal to null, so it is looked up again like a
            // missing one.
            if (EntranceId < 0 || insideEntrance != null || Time.realtimeSinceStartup < nextResolveTime)
            {
                return;
            }

            // The next time is set before the lookup, so a failed lookup waits a full second.
            // realtimeSinceStartup ignores the time scale.
            nextResolveTime = Time.realtimeSinceStartup + ResolveInterval;
            var found = OutsideMapper.FindInsideEntrance(EntranceId);
            if (found != null)
            {
                SetInside(found);
            }
        }

        public override string ToString() => DisplayName;
    }
}
