/*
 * Rebuilds the interior map each time a dungeon finishes generating. It finds the dungeon, gives
 * each distinct tile an index and describes every tile as a TileInput with its name, world center,
 * sizes and the indices of its doorway neighbours. RoomGraphBuilder turns those inputs into
 * numbered rooms, and an InteriorMap is built over the same tile order. The mapper then picks one
 * navmesh point per room before the map is published. This order matters because InteriorMap fixes
 * its floors on the first floor query. Any exception is logged, and the map stays cleared for the
 * round.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dawn;
using DunGen;
using DunGen.Graph;
using LCDrone.Core.Mapping;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Mapping
{
    internal static class InteriorMapper
    {
        /// <summary>
        /// Tag that marks the collider enclosing the start room, used by FindStartRoomBounds.
        /// </summary>
        private const string StartRoomBoundsTag = "SpecialStartRoomBounds";
        /// <summary>how far to look from a node or doorway for the navmesh to snap it onto</summary>
        private const float NavMeshSnapDistance = 3f;
        /// <summary>a snapped point is checked at this height above the navmesh</summary>
        private const float RoomPointCheckHeight = 0.5f;

        internal static MappingSettings Settings { get; } = MappingSettings.Default;

        internal static void OnFinishedGeneratingDungeon()
        {
            // The old map is cleared first, so a failed or empty build never leaves the previous
            // dungeon's rooms in place.
            MapService.ClearInterior("new dungeon");
            try
            {
                InteriorMap generatedMap = Build();
                // A null result means Build has already logged why.
                if (generatedMap != null)
                {
                    MapService.SetMap(generatedMap);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Failed to map the interior, room numbers are unavailable this round: {e}");
            }
        }

        private static InteriorMap Build()
        {
            RoundManager roundManager = RoundManager.Instance;
            // The generator's current dungeon is preferred. A scene search is the fallback when
            // the round manager or its generator is missing.
            DungeonGenerator generator = roundManager != null && roundManager.dungeonGenerator != null
                ? roundManager.dungeonGenerator.Generator : null;
            Dungeon dungeon = generator?.CurrentDungeon;
            if (dungeon == null)
            {
                dungeon = UnityEngine.Object.FindObjectOfType<Dungeon>();
            }
            if (dungeon == null)
            {
                Plugin.Logger.LogWarning("No dungeon found, room numbers are unavailable this round.");
                return null;
            }

            // Null and repeated tiles are skipped. The index stored here is the one that
            // TileInput, RoomMap and InteriorMap all share.
            var tiles = new List<Tile>(dungeon.AllTiles.Count);
            var tileIndex = new Dictionary<Tile, int>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null || tileIndex.ContainsKey(tile))
                {
                    continue;
                }
                tileIndex[tile] = tiles.Count;
                tiles.Add(tile);
            }
            if (tiles.Count == 0)
            {
                Plugin.Logger.LogWarning("The dungeon has no tiles, room numbers are unavailable this round.");
                return null;
            }

            // This is -1 when no entrance placeholder was found.
            int startTileIndex = FindEntranceTile(tiles, out int placeholderCount);

            var tileInputs = new TileInput[tiles.Count];
            int startTile = -1;
            for (int i = 0; i < tiles.Count; i++)
            {
                Tile tile = tiles[i];
                // The first tile with path depth 0 is DunGen's start tile. It differs from
                // startTileIndex, which is the entrance tile: only startTile feeds the collider
                // override, while the entrance tile is flagged in its TileInput.
                bool isStart = startTile < 0 && tile.Placement != null && tile.Placement.NormalizedPathDepth == 0f;
                if (isStart)
                {
                    startTile = i;
                }
                Bounds local = tile.Placement != null ? tile.Placement.LocalBounds : new Bounds(Vector3.zero, Vector3.zero);
                // The arguments are the name, the world-space center of the placement box, the
                // local size, the start flag, the neighbour indices, the entrance flag and the
                // size of the tile's world bounds.
                tileInputs[i] = new TileInput(
                    GetTileName(tile),
                    ToVec3(tile.transform.TransformPoint(local.center)),
                    ToVec3(local.size),
                    isStart,
                    GetNeighbourIndices(tile, tileIndex),
                    i == startTileIndex,
                    ToVec3(tile.Bounds.size));
            }
            if (startTile < 0)
            {
                Plugin.Logger.LogWarning("The dungeon has no start tile, numbering the rooms from its first tile.");
                startTile = 0;
            }

            RoomMap rooms = RoomGraphBuilder.Build(tileInputs, Settings);

            DungeonFlow flow = generator != null && generator.DungeonFlow != null ? generator.DungeonFlow : dungeon.DungeonFlow;
            // This is only a readable description of where numbering began. Math.Max keeps the
            // name lookup in range if NumberingStartTile is -1.
            string numberingStart = startTileIndex >= 0
                ? $"tile {startTileIndex} {GetTileName(tiles[startTileIndex])} (inside main entrance placeholder, {placeholderCount} found)"
                : $"tile {rooms.NumberingStartTile} {GetTileName(tiles[Math.Max(0, rooms.NumberingStartTile)])} (no inside main entrance placeholder, DunGen start tile)";
            // InteriorMap receives DunGen's start tile and the collider found from it, not the
            // entrance tile.
            var map = new InteriorMap(dungeon, tiles.ToArray(), rooms, GetInteriorKey(flow), FindStartRoomBounds(tiles[startTile]), startTile, numberingStart, tileInputs);
            // Room points are filled in before the map is returned and published, so the floors
            // later use them.
            FindRoomPoints(map, tileIndex, roundManager);
            return map;
        }

        /// <summary>the tile that holds the inside end of the main entrance placeholder, also how many there are</summary>
        private static int FindEntranceTile(List<Tile> tiles, out int placeholderCount)
        {
            int first = -1;
            placeholderCount = 0;
            for (int t = 0; t < tiles.Count; t++)
            {
                // Only active spawners are counted. The first tile in tile order that holds a
                // match is returned, while the count covers every match in every tile.
                foreach (SpawnSyncedObject spawn in tiles[t].GetComponentsInChildren<SpawnSyncedObject>(includeInactive: false))
                {
                    if (IsInsideMainEntrance(spawn.spawnPrefab))
                    {
                        placeholderCount++;
                        if (first < 0)
                        {
                            first = t;
                        }
                    }
                }
            }
            return placeholderCount > 0 ? first : -1;
        }

        private static bool IsInsideMainEntrance(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            EntranceTeleport teleport = prefab.GetComponentInChildren<EntranceTeleport>(true);
            // A prefab matches when an EntranceTeleport anywhere under it, active or not, has
            // entranceId 0 and isEntranceToBuilding false.
            return teleport != null && teleport.entranceId == 0 && !teleport.isEntranceToBuilding;
        }

        private static int[] GetNeighbourIndices(Tile tile, Dictionary<Tile, int> tileIndex)
        {
            var neighbours = new List<int>();
            // Both doorway lists are scanned, and the duplicate check means a doorway found in
            // both adds its neighbour only once.
            AddConnectedTiles(tile.AllDoorways, tileIndex, neighbours);
            AddConnectedTiles(tile.UsedDoorways, tileIndex, neighbours);
            return neighbours.ToArray();
        }

        private static void AddConnectedTiles(List<Doorway> doorways, Dictionary<Tile, int> tileIndex, List<int> neighbours)
        {
            if (doorways == null)
            {
                return;
            }
            foreach (Doorway doorway in doorways)
            {
                Tile connected = GetConnectedTile(doorway);
                if (connected != null && tileIndex.TryGetValue(connected, out int index) && !neighbours.Contains(index))
                {
                    neighbours.Add(index);
                }
            }
        }

        private static Tile GetConnectedTile(Doorway doorway)
        {
            if (doorway == null || doorway.ConnectedDoorway == null)
            {
                return null;
            }
            Tile tile = doorway.ConnectedDoorway.Tile;
            // Unity's overloaded null check turns a destroyed tile into a real null.
            return tile != null ? tile : null;
        }

        private static void FindRoomPoints(InteriorMap map, Dictionary<Tile, int> tileIndex, RoundManager roundManager)
        {
            // AI node positions are grouped by the index of the Tile that owns them. Nodes outside
            // any indexed tile are dropped.
            var nodesPerTile = new Dictionary<int, List<Vector3>>();
            GameObject[] nodes = roundManager != null ? roundManager.insideAINodes : null;
            if (nodes != null)
            {
                foreach (GameObject node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }
                    Tile tile = node.GetComponentInParent<Tile>();
                    if (tile != null && tileIndex.TryGetValue(tile, out int index))
                    {
                        if (!nodesPerTile.TryGetValue(index, out List<Vector3> list))
                        {
                            list = new List<Vector3>();
                            nodesPerTile[index] = list;
                        }
                        list.Add(node.transform.position);
                    }
                }
            }

            var candidates = new List<Vector3>();
            StringBuilder tried = null;
            foreach (Room room in map.Rooms.Rooms)
            {
                Vector3 center = GetRoomCenter(map, room);
                tried?.Clear();

                candidates.Clear();
                foreach (int tile in room.TileIndices)
                {
                    if (nodesPerTile.TryGetValue(tile, out List<Vector3> positions))
                    {
                        candidates.AddRange(positions);
                    }
                }
                // Candidates are tried nearest to the room's area-weighted center first, with ties
                // broken by position so every machine picks the same point.
                candidates.Sort((a, b) => CompareByDistance(a, b, center));
                tried?.Append("AI nodes:");
                // The search has three tiers: AI nodes, then connected doorways, then the main
                // tile's center. The first candidate whose navmesh snap lands in the same room
                // becomes the point. A room that finds none keeps no point, and its floor then
                // falls back to its main tile's center.
                if (TrySnapFirstInRoom(map, room.Number, candidates, NavMeshSnapDistance, tried, out Vector3 point))
                {
                    map.SetRoomPoint(room.Number, point);
                    continue;
                }

                candidates.Clear();
                foreach (int tile in room.TileIndices)
                {
                    // Only used doorways are added, and they are not sorted, so they are tried in
                    // tile and doorway list order.
                    foreach (Doorway doorway in map.Tiles[tile].UsedDoorways)
                    {
                        if (doorway != null)
                        {
                            candidates.Add(doorway.transform.position);
                        }
                    }
                }
                tried?.Append(" | doorways:");
                if (TrySnapFirstInRoom(map, room.Number, candidates, NavMeshSnapDistance, tried, out point))
                {
                    map.SetRoomPoint(room.Number, point);
                    continue;
                }

                candidates.Clear();
                candidates.Add(map.GetTileCenter(room.MainTileIndex));
                Bounds bounds = map.GetTileWorldBounds(room.MainTileIndex);
                tried?.Append(" | center:");
                // The radius is at least 3 or the main tile's half-diagonal, whichever is larger.
                // Extents of (10, 4, 10) give about 14.7, enough to reach the floor from the
                // center of a tall tile.
                if (TrySnapFirstInRoom(map, room.Number, candidates, Mathf.Max(NavMeshSnapDistance, bounds.extents.magnitude), tried, out point))
                {
                    map.SetRoomPoint(room.Number, point);
                    continue;
                }
            }
        }

        private static Vector3 GetRoomCenter(InteriorMap map, Room room)
        {
            // A single-tile room uses its tile's center without weighting.
            if (room.TileIndices.Count == 1)
            {
                return map.GetTileCenter(room.MainTileIndex);
            }

            Vector3 weighted = Vector3.zero;
            float totalWeight = 0f;
            foreach (int tile in room.TileIndices)
            {
                Vector3 size = map.GetTileWorldBounds(tile).size;
                // Tiles are weighted by their horizontal footprint, with a floor of 0.001. Tiles
                // of 10x10 at x = 0 and 5x4 at x = 20 weigh 100 and 20, which gives x = 400 / 120,
                // about 3.33.
                float weight = Mathf.Max(size.x * size.z, 0.001f);
                weighted += map.GetTileCenter(tile) * weight;
                totalWeight += weight;
            }
            return weighted / totalWeight;
        }

        private static bool TrySnapFirstInRoom(InteriorMap map, int roomNumber, List<Vector3> positions, float maxDistance, StringBuilder tried, out Vector3 point)
        {
            foreach (Vector3 position in positions)
            {
                // This finds the closest navmesh point within maxDistance on any area.
                bool found = NavMesh.SamplePosition(position, out NavMeshHit hit, maxDistance, NavMesh.AllAreas);
                bool inRoom = false;
                int snapped = 0;
                if (found)
                {
                    // the snapped point has to lie in the same room as the candidate
                    inRoom = map.TryGetRoomAt(hit.position + Vector3.up * RoomPointCheckHeight, out snapped) && snapped == roomNumber;
                }
                if (tried != null)
                {
                    tried.Append(' ').Append(position.ToString("F1")).Append(" -> ");
                    tried.Append(found ? $"{hit.position:F1} (room {snapped})" : "no navmesh");
                }
                if (inRoom)
                {
                    // The snapped navmesh position itself is returned, not the raised point used
                    // for the room test.
                    point = hit.position;
                    return true;
                }
            }
            point = default;
            return false;
        }

        /// <summary>nearest first, with ties broken by position so the pick is the same on every machine</summary>
        private static int CompareByDistance(Vector3 a, Vector3 b, Vector3 center)
        {
            // Squared distances keep the same order as distances without the square root.
            int compare = (a - center).sqrMagnitude.CompareTo((b - center).sqrMagnitude);
            return compare != 0 ? compare : ComparePositions(a, b);
        }

        internal static int ComparePositions(Vector3 a, Vector3 b)
        {
            // Positions are ordered by x, then y, then z, so (1, 0, 5) sorts before (1, 2, 0).
            int compare = a.x.CompareTo(b.x);
            if (compare == 0)
            {
                compare = a.y.CompareTo(b.y);
            }
            return compare != 0 ? compare : a.z.CompareTo(b.z);
        }

        private static Collider FindStartRoomBounds(Tile startTile)
        {
            // The start tile is searched first, inactive children included, and the first collider
            // with the tag wins.
            foreach (Collider collider in startTile.GetComponentsInChildren<Collider>(true))
            {
                if (collider.CompareTag(StartRoomBoundsTag))
                {
                    return collider;
                }
            }
            // The fallback searches the whole scene. A tagged object without a Collider gives
            // null.
            GameObject tagged = GameObject.FindGameObjectWithTag(StartRoomBoundsTag);
            return tagged != null ? tagged.GetComponent<Collider>() : null;
        }

        internal static string GetTileName(Tile tile)
        {
            // Without a prefab, the "(Clone)" suffix that Unity adds to instantiated objects is
            // cut off, so "Room A (Clone)" becomes "Room A".
            if (tile.Prefab != null)
            {
                return tile.Prefab.name;
            }
            string name = tile.gameObject.name;
            int suffix = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return suffix >= 0 ? name.Substring(0, suffix).TrimEnd() : name;
        }

        internal static string GetInteriorKey(DungeonFlow flow)
        {
            if (flow == null)
            {
                // Without a flow, every interior shares the same key.
                return "unknown";
            }
            try
            {
                // Dawn's registered key is preferred, because it identifies the interior
                // independently of the flow's object name.
                if (flow.TryGetDawnInfo(out DawnDungeonInfo info))
                {
                    return info.Key.ToString();
                }
            }
            catch (Exception)
            {
                // without the info the flow's name is the key
            }
            return flow.name;
        }

        internal static Vec3 ToVec3(Vector3 v)
        {
            // Converts a Unity vector into the Vec3 type used by the room builder.
            return new Vec3(v.x, v.y, v.z);
        }
    }
}
