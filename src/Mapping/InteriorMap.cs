/*
 * Keeps a snapshot of each dungeon tile's geometry and answers point queries against it: which
 * tile or room holds a point, which room is nearest, and which floor a room or point is on. The
 * constructor copies each tile's world-to-local matrix, unscaled local bounds, world bounds,
 * volume and world center into parallel arrays indexed by tile index. Room numbers come from
 * RoomMap and start at 1. Room sample points are added afterwards through SetRoomPoint. Floor
 * heights are built lazily from those points on the first floor query and then cached, so every
 * SetRoomPoint call has to come before the first floor query.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DunGen;
using LCDrone.Core.Mapping;
using UnityEngine;

namespace LCDrone.Mapping
{
    public sealed class InteriorMap
    {
        /// <summary>
        /// Sorted room heights whose gap to the previous height is at most this much join one
        /// floor, and the gaps chain: heights 0, 1.8, 4 and 9 have gaps 1.8, 2.2 and 5, which gives
        /// the floors {0, 1.8, 4} and {9}.
        /// </summary>
        private const float FloorSeparation = 2.5f;

        private readonly Dungeon dungeon;
        private readonly Tile[] tiles;
        /// <summary>
        /// The arrays from here to tileCenters all have one entry per tile, at the same index as in
        /// tiles.
        /// </summary>
        private readonly Matrix4x4[] worldToLocal;
        /// <summary>
        /// The placement box keeps its center, but its size is divided by the absolute lossyScale,
        /// because the matrix in worldToLocal already removes that scale from the points it
        /// converts.
        /// </summary>
        private readonly Bounds[] localBounds;
        private readonly Bounds[] worldBounds;
        /// <summary>
        /// Tiles with a volume of 0, for example tiles without a Placement, are skipped by the
        /// containment and nearest-room lookups.
        /// </summary>
        private readonly float[] tileVolumes;
        private readonly Vector3[] tileCenters;
        /// <summary>
        /// Indexed by room number minus one, and only meaningful where hasRoomPoint is set.
        /// </summary>
        private readonly Vector3[] roomPoints;
        private readonly bool[] hasRoomPoint;
        /// <summary>
        /// Null until EnsureFloorHeights first runs, then ascending floor heights that are never
        /// rebuilt.
        /// </summary>
        private float[] floorHeights;
        private readonly Collider startRoomBounds;
        /// <summary>
        /// When this is 0 or less, the start-room collider override in TryGetTileAt and AddTilesAt
        /// is switched off.
        /// </summary>
        private readonly int startRoom;
        private readonly int startTileIndex;
        private readonly IReadOnlyList<TileInput> tileInputs;
        public RoomMap Rooms { get; }
        public string NumberingStart { get; }
        public string InteriorKey { get; }
        public string Fingerprint => Rooms.Fingerprint;
        public ulong FingerprintValue => Rooms.FingerprintValue;
        public bool IsValid => dungeon != null;
        /// <summary>the rooms of the mapped interior, 0 when there is no dungeon</summary>
        public int RoomCount => IsValid ? Rooms.RoomCount : 0;
        public int FloorCount
        {
            // Reading the count triggers the lazy floor computation.
            get { EnsureFloorHeights(); return floorHeights.Length; }
        }
        public IReadOnlyList<Tile> Tiles => tiles;
        public Dungeon Dungeon => dungeon;

        internal InteriorMap(Dungeon dungeon, Tile[] tiles, RoomMap rooms, string interiorKey,
            Collider startRoomBounds, int startTileIndex, string numberingStart, IReadOnlyList<TileInput> tileInputs)
        {
            this.dungeon = dungeon;
            this.tileInputs = tileInputs;
            NumberingStart = numberingStart;
            this.tiles = tiles;
            Rooms = rooms;
            InteriorKey = interiorKey;
            this.startRoomBounds = startRoomBounds;
            roomPoints = new Vector3[rooms.RoomCount];
            hasRoomPoint = new bool[rooms.RoomCount];
            // The start tile's room is looked up once here, so the collider override can check it
            // cheaply on each query.
            startRoom = rooms.GetRoomOfTile(startTileIndex);
            this.startTileIndex = startTileIndex;

            worldToLocal = new Matrix4x4[tiles.Length];
            localBounds = new Bounds[tiles.Length];
            worldBounds = new Bounds[tiles.Length];
            tileVolumes = new float[tiles.Length];
            tileCenters = new Vector3[tiles.Length];
            for (int i = 0; i < tiles.Length; i++)
            {
                Transform tt = tiles[i].transform;
                // A tile without a Placement gets an empty box, so its volume below becomes 0.
                Bounds local = tiles[i].Placement != null ? tiles[i].Placement.LocalBounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 size = local.size;
                Vector3 scale = tt.lossyScale;
                // The matrix and bounds are copied now, so later moves of a tile are not seen by
                // any query.
                worldToLocal[i] = tt.worldToLocalMatrix;
                localBounds[i] = new Bounds(local.center, new Vector3(Unscale(size.x, scale.x), Unscale(size.y, scale.y), Unscale(size.z, scale.z)));
                worldBounds[i] = tiles[i].Bounds;
                // The volume uses the size before unscaling, and Abs keeps it positive when one
                // component of the size is negative.
                tileVolumes[i] = Mathf.Abs(size.x * size.y * size.z);
                tileCenters[i] = tt.TransformPoint(local.center);
            }
        }

        /// <summary>undo lossyScale, so a flipped or scaled tile still converts world points into its own space</summary>
        private static float Unscale(float size, float scale)
        {
            scale = Mathf.Abs(scale);
            // For example, a size of 10 with a scale of -2 gives 5. A scale near zero gives a size
            // of 0 instead of dividing by it.
            return scale > 1e-6f ? size / scale : 0f;
        }

        /// <summary>the room of the tile that contains the point</summary>
        public bool TryGetRoomAt(Vector3 position, out int roomNumber)
        {
            int tile;
            // A point inside no tile gives room 0, and only a positive room number counts as
            // found.
            roomNumber = TryGetTileAt(position, out tile) ? Rooms.GetRoomOfTile(tile) : 0;
            return roomNumber > 0;
        }

        /// <summary>the tile the point is inside, the smallest when tiles overlap at a seam</summary>
        public bool TryGetTileAt(Vector3 position, out int tileIndex)
        {
            tileIndex = -1;
            if (!IsValid)
            {
                return false;
            }

            // inside the start room's bounds collider the start tile wins
            if (startRoom > 0 && startRoomBounds != null && startRoomBounds.bounds.Contains(position))
            {
                tileIndex = startTileIndex;
                return true;
            }

            // The first tile that holds the point is always taken. After that, a tile replaces it
            // only when its volume is smaller, or when the volumes are equal and the tile's center
            // is closer. A point inside both a hallway of volume 100 and a room of volume 40
            // resolves to the room.
            float bestVolume = 0f;
            float bestDistance = 0f;
            for (int i = 0; i < worldToLocal.Length; i++)
            {
                if (tileVolumes[i] <= 0f)
                {
                    continue;
                }
                // Converting the point into the tile's local space lets a rotated tile be tested
                // against its own axis-aligned box.
                if (!localBounds[i].Contains(worldToLocal[i].MultiplyPoint3x4(position)))
                {
                    continue;
                }
                float distance = (tileCenters[i] - position).sqrMagnitude;
                if (tileIndex < 0 || tileVolumes[i] < bestVolume || (tileVolumes[i] == bestVolume && distance < bestDistance))
                {
                    tileIndex = i;
                    bestVolume = tileVolumes[i];
                    bestDistance = distance;
                }
            }
            return tileIndex >= 0;
        }

        /// <summary>every tile the point is inside, so a point on a seam gets all of them</summary>
        public void AddTilesAt(Vector3 position, List<int> tileIndices)
        {
            if (!IsValid)
            {
                return;
            }

            // The start tile is added whenever the point is inside the collider, even if it lies
            // outside that tile's own box.
            if (startRoom > 0 && startRoomBounds != null && startRoomBounds.bounds.Contains(position)
                && !tileIndices.Contains(startTileIndex))
            {
                tileIndices.Add(startTileIndex);
            }

            for (int i = 0; i < worldToLocal.Length; i++)
            {
                if (tileVolumes[i] <= 0f)
                {
                    continue;
                }
                // The caller's list is not cleared, so entries already in it stay there and are
                // not added a second time.
                if (localBounds[i].Contains(worldToLocal[i].MultiplyPoint3x4(position)) && !tileIndices.Contains(i))
                {
                    tileIndices.Add(i);
                }
            }
        }

        /// <summary>estimate a point that sits on a seam or in a gap, by distance to the nearest tile</summary>
        public bool TryGetNearestRoom(Vector3 position, float maxDistance, out int roomNumber)
        {
            // A tile that really contains the point takes priority over the distance search.
            if (TryGetRoomAt(position, out roomNumber))
            {
                return true;
            }
            if (!IsValid)
            {
                return false;
            }

            int nearest = -1;
            // Distances are compared squared, so a maxDistance of 2 becomes a limit of 4. Because
            // the test is strictly less than, a tile at exactly maxDistance is never picked.
            float nearestDistance = maxDistance * maxDistance;
            for (int i = 0; i < worldBounds.Length; i++)
            {
                if (tileVolumes[i] <= 0f)
                {
                    continue;
                }
                // This uses the axis-aligned world box, so its distance is 0 for any point inside
                // that box, even one outside the tile's rotated local box.
                float distance = worldBounds[i].SqrDistance(position);
                // When two tiles are the same distance away, the smaller tile wins, the same way
                // it does in TryGetTileAt.
                if (distance < nearestDistance || (distance == nearestDistance && nearest >= 0 && tileVolumes[i] < tileVolumes[nearest]))
                {
                    nearest = i;
                    nearestDistance = distance;
                }
            }
            if (nearest >= 0)
            {
                roomNumber = Rooms.GetRoomOfTile(nearest);
            }
            // If no tile is within range, roomNumber keeps the 0 set by TryGetRoomAt.
            return roomNumber > 0;
        }

        public bool TryGetRoomPoint(int roomNumber, out Vector3 point)
        {
            // Room numbers start at 1. A room with no point set, or a number out of range, gives
            // false.
            if (!IsValid || roomNumber < 1 || roomNumber > roomPoints.Length || !hasRoomPoint[roomNumber - 1])
            {
                point = default;
                return false;
            }
            point = roomPoints[roomNumber - 1];
            return true;
        }

        public bool TryGetFloorHeight(int floorIndex, out float height)
        {
            EnsureFloorHeights();
            if (floorIndex < 0 || floorIndex >= floorHeights.Length)
            {
                height = 0f;
                return false;
            }
            height = floorHeights[floorIndex];
            return true;
        }

        public bool TryGetFloorAtPosition(Vector3 position, float maxRoomDistance, out int floorIndex)
        {
            floorIndex = -1;
            // The floor comes from the nearest room's own height, not from the y of the given
            // position.
            if (!IsValid || !TryGetNearestRoom(position, maxRoomDistance, out int roomNumber))
            {
                return false;
            }
            return TryGetRoomFloor(roomNumber, out floorIndex);
        }

        /// <summary>the floor a room stands on, by its sample point, or its main tile when it has none</summary>
        public bool TryGetRoomFloor(int roomNumber, out int floorIndex)
        {
            floorIndex = -1;
            if (!IsValid)
            {
                return false;
            }

            float height;
            if (TryGetRoomPoint(roomNumber, out Vector3 point))
            {
                // The sample point sits on the navmesh, so it is preferred over the main tile's
                // center, which is half a tile above the tile's bottom.
                height = point.y;
            }
            else if (TryGetRoom(roomNumber, out Room room) && room.MainTileIndex >= 0 && room.MainTileIndex < tileCenters.Length)
            {
                height = tileCenters[room.MainTileIndex].y;
            }
            else
            {
                return false;
            }

            // This gives -1, and so false, when no room produced a height.
            floorIndex = FindNearestFloor(height);
            return floorIndex >= 0;
        }

        public bool TryGetRoom(int roomNumber, [NotNullWhen(true)] out Room room)
        {
            if (!IsValid)
            {
                room = null;
                return false;
            }
            return Rooms.TryGetRoom(roomNumber, out room);
        }

        public IReadOnlyList<int> GetNeighbours(int roomNumber)
        {
            // A map without a dungeon returns one shared empty list instead of asking the rooms.
            return IsValid ? Rooms.GetNeighbours(roomNumber) : noNeighbours;
        }

        public Tile GetMainTile(int roomNumber)
        {
            // This indexes tiles with MainTileIndex without checking its range.
            return TryGetRoom(roomNumber, out Room room) ? tiles[room.MainTileIndex] : null;
        }

        public TileInput GetTileInput(int tileIndex)
        {
            // Tile inputs use the same index as tiles. An index out of range gives null.
            return tileIndex >= 0 && tileIndex < tileInputs.Count ? tileInputs[tileIndex] : null;
        }

        public Bounds GetTileWorldBounds(int tileIndex)
        {
            // An index out of range gives a zero-size Bounds at the origin.
            return tileIndex >= 0 && tileIndex < worldBounds.Length ? worldBounds[tileIndex] : default;
        }

        public Vector3 GetTileCenter(int tileIndex)
        {
            return tileIndex >= 0 && tileIndex < tileCenters.Length ? tileCenters[tileIndex] : Vector3.zero;
        }

        private int FindNearestFloor(float y)
        {
            EnsureFloorHeights();
            if (floorHeights.Length == 0)
            {
                return -1;
            }

            int bestIndex = 0;
            // A linear scan over the sorted floors, in which a tie keeps the lower floor: with
            // floors at 0 and 5, y = 2.5 gives floor 0.
            float bestDistance = Mathf.Abs(y - floorHeights[0]);
            for (int i = 1; i < floorHeights.Length; i++)
            {
                float distance = Mathf.Abs(y - floorHeights[i]);
                if (distance < bestDistance)
                {
                    bestIndex = i;
                    bestDistance = distance;
                }
            }
            return bestIndex;
        }

        private void EnsureFloorHeights()
        {
            // The result is computed once. Room points set after this have no effect on the
            // floors.
            if (floorHeights != null)
            {
                return;
            }

            var heights = new List<float>(Rooms.RoomCount);
            foreach (Room room in Rooms.Rooms)
            {
                float height;
                // Each room's height comes from its sample point, else from its main tile's center
                // if that tile has volume. Otherwise the room is left out.
                if (TryGetRoomPoint(room.Number, out Vector3 point))
                {
                    height = point.y;
                }
                else if (room.MainTileIndex >= 0 && room.MainTileIndex < tileCenters.Length && tileVolumes[room.MainTileIndex] > 0f)
                {
                    height = tileCenters[room.MainTileIndex].y;
                }
                else
                {
                    continue;
                }
                // NaN and infinite heights would break the sort and the grouping, so they are
                // dropped.
                if (!float.IsNaN(height) && !float.IsInfinity(height))
                {
                    heights.Add(height);
                }
            }

            heights.Sort();
            var floors = new List<float>();
            for (int i = 0; i < heights.Count;)
            {
                int end = i + 1;
                // The loop extends the current group while the next gap is within FloorSeparation,
                // then continues from the first height outside the group.
                while (end < heights.Count && heights[end] - heights[end - 1] <= FloorSeparation)
                {
                    end++;
                }
                int middle = i + (end - i) / 2;
                // Each floor is the median of its group. The group {0, 1.8, 4} has middle index 1
                // and gives 1.8. The group {0, 2} averages its two middle values and gives 1.
                float floor = (end - i) % 2 == 0 ? (heights[middle - 1] + heights[middle]) * 0.5f : heights[middle];
                floors.Add(floor);
                i = end;
            }
            floorHeights = floors.ToArray();
        }

        internal void SetRoomPoint(int roomNumber, Vector3 point)
        {
            // The number is not range-checked, so it has to lie between 1 and RoomCount.
            roomPoints[roomNumber - 1] = point;
            hasRoomPoint[roomNumber - 1] = true;
        }

        /// <summary>
        /// Shared by every invalid map so that GetNeighbours never allocates.
        /// </summary>
        private static readonly int[] noNeighbours = System.Array.Empty<int>();
    }
}
