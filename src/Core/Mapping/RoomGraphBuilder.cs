/*
 * Turns a list of tiles with neighbour links into a RoomMap by grouping the tiles into rooms,
 * numbering the rooms, linking them, and hashing a fingerprint over the result. Build drives the
 * steps in order: it makes tile adjacency symmetric, finds the start and entrance tiles, and
 * checks whether a small dead-end start tile merges into its neighbour. MakeGroups then forms the
 * groups, GetGroupNeighbours lifts adjacency from tiles to groups, and NumberGroups gives room
 * numbers breadth-first from the entrance's group. When the settings enable grouping, hallway
 * tiles are combined under tile-count, floor-height and span limits, and single-neighbour small
 * rooms fold into their neighbour. Each room lists its main tile first.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Mapping
{
    public static class RoomGraphBuilder
    {
        // EmptyFingerprintValue, but already a hash string.
        public const string EmptyFingerprint = "cbf29ce484222325";
        /// <summary>
        /// RoomMap.Empty is built with this same value, so an empty build and RoomMap.Empty share a
        /// fingerprint.
        /// </summary>
        public const ulong EmptyFingerprintValue = 14695981039346656037UL;

        // Slack allowed on the hallway group span limit.
        internal const float SizeMargin = 0.01f;

        /// <summary>
        /// Tile indices in the result are positions in tiles. A null list throws, null settings
        /// fall back to MappingSettings.Default, and an empty list returns the shared
        /// RoomMap.Empty.
        /// </summary>
        public static RoomMap Build(IReadOnlyList<TileInput> tiles, MappingSettings settings = null)
        {
            if (tiles == null)
                throw new ArgumentNullException(nameof(tiles));
            settings ??= MappingSettings.Default;

            int count = tiles.Count;
            if (count == 0)
                return RoomMap.Empty;

            // Every later step relies on this adjacency: out-of-range indices, self links and
            // repeats are dropped, and each link is made two-way.
            List<int>[] neighbours = GetNeighbours(tiles);
            // The first tile flagged IsStart, or tile 0 when none is flagged.
            int startTile = GetStartTile(tiles);
            // Rooms are numbered from the entrance tile, or from the start
            // tile when there is no entrance.
            int numberingStart = GetEntranceTile(tiles) ?? startTile;
            // This is -1 unless the start tile is smaller than MinRoomFootprint and has exactly
            // one neighbour; in that case it is that neighbour's index.
            int mergedStart = GetStartMerge(tiles, neighbours, startTile, settings.MinRoomFootprint);

            var groups = MakeGroups(tiles, neighbours, settings, startTile, mergedStart, numberingStart);

            // Each tile ends up in exactly one group, because MakeGroups only joins ungrouped
            // tiles and gives every leftover tile a group of its own, so every entry here is set.
            var groupOfTile = new int[count];
            for (int g = 0; g < groups.Count; g++)
            {
                foreach (int tile in groups[g])
                    groupOfTile[tile] = g;
            }

            var groupNeighbours = GetGroupNeighbours(groups, groupOfTile, neighbours);

            // Number groups by a breadth-first search of the group graph,
            // starting at the entrance's room, so adjacent rooms get adjacent
            // numbers.
            int firstGroup = groupOfTile[numberingStart];
            // Numbers run from 1 to groups.Count, each used once, so rooms[number - 1] below fills
            // every slot.
            int[] groupNumber = NumberGroups(firstGroup, groupNeighbours);

            var rooms = new Room[groups.Count];
            for (int g = 0; g < groups.Count; g++)
            {
                // Group indices are translated to room numbers and sorted, so a room's neighbours
                // appear in ascending room-number order whatever the group order was.
                var neighbourNumbers = new List<int>(groupNeighbours[g].Count);
                foreach (int n in groupNeighbours[g])
                    neighbourNumbers.Add(groupNumber[n]);
                neighbourNumbers.Sort();

                int number = groupNumber[g];
                int mainTile = groups[g][0]; // GetMainTile put it first
                rooms[number - 1] = new Room(
                    number,
                    mainTile,
                    tiles[mainTile].Name,
                    new ArraySegment<int>(groups[g].ToArray()),
                    new ArraySegment<int>(neighbourNumbers.ToArray()));
            }

            // Every entry is a room number of at least 1, since every tile belongs to a group.
            var roomOfTile = new int[count];
            for (int t = 0; t < count; t++)
                roomOfTile[t] = groupNumber[groupOfTile[t]];

            // The fingerprint is taken over rooms already placed in room-number order.
            return new RoomMap(rooms, roomOfTile, GetFingerprint(rooms, tiles), numberingStart);
        }

        // Groups the map's tiles into rooms.
        //
        // The start's group is seeded first and protected from the grouping
        // steps. Hallway tiles are then grouped breadth-first, bounded by a
        // tile count, the floor height and the group's span. Each group's
        // main tile is moved to its front, and the groups are ordered by
        // their lowest tile index.
        private static List<List<int>> MakeGroups(IReadOnlyList<TileInput> tiles, List<int>[] neighbours, MappingSettings settings, int startTile, int startTarget, int numberingStartTile)
        {
            int count = tiles.Count;
            int[] groupOf = new int[count];
            for (int i = 0; i < count; i++)
                groupOf[i] = -1;

            var groups = new List<List<int>>();

            int NewGroup(int tile)
            {
                groupOf[tile] = groups.Count;
                groups.Add(new List<int>(1) { tile });
                return groupOf[tile];
            }

            void Join(int tile, int group)
            {
                groupOf[tile] = group;
                groups[group].Add(tile);
            }

            // Seeding at the merge target only when the start tile is also the numbering start
            // puts the merged pair in the first group. Example: with no entrance and a small start
            // tile 2 whose only neighbour is 3, group 0 is {3} and tile 2 joins it below. With an
            // entrance at 5, group 0 is {5}, and 3 gets a new group that 2 joins.
            int startGroup = (startTarget >= 0 && startTile == numberingStartTile)
                ? startTarget
                : numberingStartTile;
            int start = NewGroup(startGroup);
            if (startTarget >= 0)
            {
                if (groupOf[startTarget] < 0)
                    NewGroup(startTarget);
                // This is skipped when the start tile was itself the seed at 107, so it is never
                // added to two groups.
                if (groupOf[startTile] < 0)
                    Join(startTile, groupOf[startTarget]);
            }

            // The start's group and a start merge are shielded from every
            // grouping step.
            var isProtected = new bool[count];
            foreach (int tile in groups[start])
                isProtected[tile] = true;
            if (startTarget >= 0)
            {
                isProtected[startTile] = true;
                isProtected[startTarget] = true;
            }

            if (settings.GroupRooms)
            {
                // Visiting breadth-first from the numbering start lets hallway groups near the
                // entrance claim tiles before farther ones.
                int[] order = GetVisitOrder(numberingStartTile, neighbours);
                var classes = new TileClass[count];
                for (int i = 0; i < count; i++)
                    classes[i] = TileClassifier.Classify(tiles[i], settings);

                bool[] hallway = GetHallways(classes, neighbours);
                GroupHallways(tiles, neighbours, settings, order, hallway, isProtected, groupOf, NewGroup, Join);

                // A small room with a single neighbour joins that neighbour's
                // group, so it does not seed a room of its own.
                foreach (int tile in order)
                {
                    if (groupOf[tile] >= 0 || isProtected[tile])
                        continue;
                    if (classes[tile] != TileClass.SmallRoom || neighbours[tile].Count != 1)
                        continue;

                    // If this neighbour has no group yet, it seeds a new one here and will be
                    // skipped later when the loop reaches it.
                    int only = neighbours[tile][0];
                    if (isProtected[only])
                        continue;

                    Join(tile, groupOf[only] >= 0 ? groupOf[only] : NewGroup(only));
                }
            }

            // Anything still ungrouped takes a group of its own.
            for (int tile = 0; tile < count; tile++)
            {
                if (groupOf[tile] < 0)
                    NewGroup(tile);
            }

            // Sorting first keeps the non-main tiles in ascending order after the main tile is
            // moved to the front.
            foreach (var group in groups)
            {
                group.Sort();
                // The merged start tile is only passed as a tie-breaker when a merge happened;
                // otherwise -1 matches no tile.
                int main = GetMainTile(tiles, group, startTarget >= 0 ? startTile : -1);
                group.Remove(main);
                group.Insert(0, main);
            }

            // Min scans the whole group because the main tile now sits first. The minima are
            // distinct, since no tile is in two groups, so the unstable sort still gives one fixed
            // order. That order decides the fallback order in NumberGroups.
            groups.Sort((a, b) => Min(a).CompareTo(Min(b)));
            return groups;
        }

        // A hallway tile is a hallway; a small room counts as one too when it
        // has two or more neighbours and all of them are hallways.
        private static bool[] GetHallways(TileClass[] classes, List<int>[] neighbours)
        {
            var hallway = new bool[classes.Length];
            for (int i = 0; i < classes.Length; i++)
                hallway[i] = classes[i] == TileClass.Hallway;

            for (int i = 0; i < classes.Length; i++)
            {
                // The check reads classes, not hallway, so a small room surrounded only by other
                // promoted small rooms stays a non-hallway.
                if (classes[i] == TileClass.SmallRoom && neighbours[i].Count >= 2)
                {
                    bool surrounded = true;
                    foreach (int n in neighbours[i])
                        surrounded &= classes[n] == TileClass.Hallway;
                    hallway[i] = surrounded;
                }
            }
            return hallway;
        }

        /// <summary>
        /// Every seed is a hallway tile that is unprotected and still ungrouped, taken in visit
        /// order. Its group grows breadth-first over tiles that meet the same tests. A tile turned
        /// away for floor height or span stays free and may seed or join a later group.
        /// </summary>
        private static void GroupHallways(
            IReadOnlyList<TileInput> tiles,
            List<int>[] neighbours,
            MappingSettings settings,
            int[] order,
            bool[] hallway,
            bool[] isProtected,
            int[] groupOf,
            Func<int, int> newGroup,
            Action<int, int> join)
        {
            var queue = new Queue<int>();

            foreach (int start in order)
            {
                if (!hallway[start] || isProtected[start] || groupOf[start] >= 0)
                    continue;

                int group = newGroup(start);
                int size = 1;
                // The floor is fixed at the seed's Bottom, so heights cannot creep along a chain.
                // Example with FloorTolerance 0.5 and a seed at 0: a tile at 0.4 joins, but a tile
                // at 0.8 is refused even when it touches the 0.4 tile.
                float floor = tiles[start].Bottom;
                Extent extent = Extent.Of(tiles[start]);

                // The previous seed can stop at the size limit with tiles still queued, so the
                // queue must be emptied first.
                queue.Clear();
                queue.Enqueue(start);

                // The size is checked both here and inside the loop, so a group never passes
                // MaxGroupTiles. Example with a limit of 3: the seed counts as 1, two neighbours
                // join, and growth stops at 3.
                while (queue.Count > 0 && size < settings.MaxGroupTiles)
                {
                    foreach (int next in neighbours[queue.Dequeue()])
                    {
                        if (size >= settings.MaxGroupTiles)
                            break;
                        if (!hallway[next] || isProtected[next] || groupOf[next] >= 0)
                            continue;
                        if (Math.Abs(tiles[next].Bottom - floor) > settings.FloorTolerance)
                            continue;

                        var grown = extent.With(Extent.Of(tiles[next]));
                        // Example with MaxGroupSpan 20: a grown box of 12 by 20.005 has a span of
                        // 20.005, which is within 20.01 and is accepted. A NaN span reads as
                        // infinity and is always refused.
                        if (grown.Span > settings.MaxGroupSpan + SizeMargin)
                            continue;

                        extent = grown;
                        join(next, group);
                        size++;
                        queue.Enqueue(next);
                    }
                }
            }
        }

        // Breadth-first from the start tile, then over anything not reached.
        private static int[] GetVisitOrder(int startTile, List<int>[] neighbours)
        {
            // Every tile appears exactly once: first the start tile's component, then each other
            // component from its lowest unseen index.
            var order = new List<int>(neighbours.Length);
            var seen = new bool[neighbours.Length];
            var queue = new Queue<int>();

            void VisitFrom(int first)
            {
                seen[first] = true;
                queue.Enqueue(first);
                while (queue.Count > 0)
                {
                    int tile = queue.Dequeue();
                    order.Add(tile);
                    foreach (int n in neighbours[tile])
                    {
                        if (!seen[n])
                        {
                            seen[n] = true;
                            queue.Enqueue(n);
                        }
                    }
                }
            }

            VisitFrom(startTile);
            for (int tile = 0; tile < neighbours.Length; tile++)
            {
                if (!seen[tile])
                    VisitFrom(tile);
            }
            return order.ToArray();
        }

        // The tile a group is shown and named by, measured against the
        // group's footprint-weighted centre.
        private static int GetMainTile(IReadOnlyList<TileInput> tiles, List<int> group, int mergedStart)
        {
            if (group.Count == 1)
                return group[0];

            double weight = 0d;
            double x = 0d;
            double z = 0d;
            foreach (int tile in group)
            {
                // The weight is floored at 0.001, so zero-footprint tiles still pull on the centre
                // and the divisor cannot be zero.
                double w = Math.Max(tiles[tile].Footprint, 0.001f);
                weight += w;
                x += tiles[tile].Center.X * w;
                z += tiles[tile].Center.Z * w;
            }
            x /= weight;
            z /= weight;

            // After the sort, group[0] is the lowest index. Comparing it with itself returns
            // false, so it stays unless another tile beats it.
            int best = group[0];
            foreach (int tile in group)
            {
                if (IsBetterMain(tiles, tile, best, mergedStart, x, z))
                    best = tile;
            }
            return best;
        }

        // A tile is a better main tile if it is bigger; on a tie the merged
        // start tile loses, then the tile closer to the group's centre wins,
        // then the lower index.
        private static bool IsBetterMain(IReadOnlyList<TileInput> tiles, int tile, int best, int mergedStart, double x, double z)
        {
            // float.CompareTo ranks NaN below every number, so a NaN footprint never wins on size.
            int order = tiles[tile].Footprint.CompareTo(tiles[best].Footprint);
            if (order != 0)
                return order > 0;

            // Only the tied case, where footprint alone cannot choose: the
            // merged start tile gives way to the other tile.
            if ((tile == mergedStart) != (best == mergedStart))
                return best == mergedStart;

            // Only x and z count toward this distance; height is ignored, and squared distances
            // rank the same as real ones.
            order = DistanceSquared(tiles[tile], x, z).CompareTo(DistanceSquared(tiles[best], x, z));
            // The lower index wins a full tie, so the choice does not depend on iteration order.
            return order != 0 ? order < 0 : tile < best;
        }

        private static double DistanceSquared(TileInput tile, double x, double z)
        {
            double dx = tile.Center.X - x;
            double dz = tile.Center.Z - z;
            return dx * dx + dz * dz;
        }

        private static int Min(List<int> group)
        {
            int min = int.MaxValue;
            foreach (int tile in group)
                min = Math.Min(min, tile);
            return min;
        }

        private static List<int>[] GetNeighbours(IReadOnlyList<TileInput> tiles)
        {
            int count = tiles.Count;
            var result = new List<int>[count];

            for (int i = 0; i < count; i++)
            {
                result[i] = new List<int>();
                foreach (int n in tiles[i].NeighbourIndices)
                {
                    // List.Contains keeps each list free of repeats at a cost that grows with the
                    // tile's number of neighbours.
                    if (n >= 0 && n < count && n != i && !result[i].Contains(n))
                        result[i].Add(n);
                }
            }

            // Symmetric, in case the input only lists one direction.
            for (int i = 0; i < count; i++)
            {
                // Back-links are added to other tiles' lists, never to result[i] while it is being
                // iterated, because self links were dropped above.
                foreach (int n in result[i])
                {
                    if (!result[n].Contains(i))
                        result[n].Add(i);
                }
            }
            return result;
        }

        private static int GetStartTile(IReadOnlyList<TileInput> tiles)
        {
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i].IsStart)
                    return i;
            }
            return 0;
        }

        private static int? GetEntranceTile(IReadOnlyList<TileInput> tiles)
        {
            // The first tile flagged IsEntrance, or null, which lets Build fall back to the start
            // tile.
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i].IsEntrance)
                    return i;
            }
            return null;
        }

        // The tile the start tile merges into, or -1: a start tile below the
        // minimum room footprint with a single neighbour joins that
        // neighbour.
        private static int GetStartMerge(IReadOnlyList<TileInput> tiles, List<int>[] neighbours, int startTile, float minFootprint)
        {
            // A tile already big enough gets its own room.
            if (!(tiles[startTile].Footprint < minFootprint))
                return -1;

            // Only a dead end merges.
            int n = neighbours[startTile].Count;
            if (n != 1)
                return -1;

            // The target can be any tile, including the entrance, and MakeGroups handles each of
            // those cases.
            return neighbours[startTile][0];
        }

        /// <summary>
        /// Neighbouring groups are listed in the order they are found, scanning the group's tiles
        /// from its main tile on, without the group itself or repeats. The lists are mutual because
        /// tile adjacency is.
        /// </summary>
        private static List<int>[] GetGroupNeighbours(List<List<int>> groupTiles, int[] groupOfTile, List<int>[] neighbours)
        {
            var result = new List<int>[groupTiles.Count];

            for (int g = 0; g < groupTiles.Count; g++)
            {
                result[g] = new List<int>();
                foreach (int tile in groupTiles[g])
                {
                    foreach (int n in neighbours[tile])
                    {
                        int other = groupOfTile[n];
                        if (other == g || result[g].Contains(other))
                            continue;
                        result[g].Add(other);
                    }
                }
            }
            return result;
        }

        // Breadth-first from the entrance's room, with groups unreachable
        // from there numbered after it. Number zero is left for "no room".
        private static int[] NumberGroups(int firstGroup, List<int>[] groupNeighbours)
        {
            var groupNumber = new int[groupNeighbours.Length];
            int nextNumber = 1;

            var queue = new Queue<int>();
            void Number(int group)
            {
                // A number of zero marks a group as not yet numbered, so a group is numbered only
                // once.
                groupNumber[group] = nextNumber++;
                queue.Enqueue(group);
            }

            void Spread()
            {
                while (queue.Count > 0)
                {
                    foreach (int other in groupNeighbours[queue.Dequeue()])
                    {
                        if (groupNumber[other] == 0)
                            Number(other);
                    }
                }
            }

            Number(firstGroup);
            Spread();
            // Unreached groups start new searches in group-index order. Example: with groups 0-1-2
            // in a chain, group 3 isolated and firstGroup 1, group 1 gets 1, groups 0 and 2 get 2
            // and 3 in list order, and group 3 gets 4.
            for (int group = 0; group < groupNumber.Length; group++)
            {
                if (groupNumber[group] == 0)
                {
                    Number(group);
                    Spread();
                }
            }
            return groupNumber;
        }

        /// <summary>
        /// Names and centres rounded by Fnv1a64.RoundToDecimeter are hashed instead of tile
        /// indices, so small position jitter leaves the value unchanged. The -1 and -2 markers keep
        /// the tile list apart from the neighbour list and each room apart from the next.
        /// </summary>
        private static ulong GetFingerprint(Room[] rooms, IReadOnlyList<TileInput> tiles)
        {
            var hash = new Fnv1a64();
            foreach (var room in rooms)
            {
                hash.Add(room.Number);
                foreach (int tile in room.TileIndices)
                {
                    hash.Add(tiles[tile].Name);
                    hash.Add(Fnv1a64.RoundToDecimeter(tiles[tile].Center.X));
                    hash.Add(Fnv1a64.RoundToDecimeter(tiles[tile].Center.Y));
                    hash.Add(Fnv1a64.RoundToDecimeter(tiles[tile].Center.Z));
                }
                hash.Add(-1);
                foreach (int neighbour in room.Neighbours)
                    hash.Add(neighbour);
                hash.Add(-2);
            }
            return hash.Value;
        }

        /// <summary>
        /// The floor-plane box of a growing hallway group, in x and z only.
        /// </summary>
        private readonly struct Extent
        {
            private readonly float minX;
            private readonly float maxX;
            private readonly float minZ;
            private readonly float maxZ;

            private Extent(float minX, float maxX, float minZ, float maxZ)
            {
                this.minX = minX;
                this.maxX = maxX;
                this.minZ = minZ;
                this.maxZ = maxZ;
            }

            public float Span => Math.Max(maxX - minX, maxZ - minZ) is var span && !float.IsNaN(span) ? span : float.PositiveInfinity;

            /// <summary>
            /// Absolute sizes keep the minimum no greater than the maximum even for negative sizes;
            /// the box is built from WorldSize.
            /// </summary>
            public static Extent Of(TileInput tile)
            {
                float halfX = Math.Abs(tile.WorldSize.X) * 0.5f;
                float halfZ = Math.Abs(tile.WorldSize.Z) * 0.5f;
                return new Extent(
                    tile.Center.X - halfX,
                    tile.Center.X + halfX,
                    tile.Center.Z - halfZ,
                    tile.Center.Z + halfZ);
            }

            /// <summary>
            /// The smallest box that covers both boxes.
            /// </summary>
            public Extent With(Extent other) => new Extent(
                Math.Min(minX, other.minX),
                Math.Max(maxX, other.maxX),
                Math.Min(minZ, other.minZ),
                Math.Max(maxZ, other.maxZ));
        }
    }
}
