using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LCDrone.Core.Mapping
{
    // The layout of one facility: known tiles grouped into rooms, room graph,
    // and which room each tile belongs to. Immutable once built.
    public sealed class RoomMap
    {
        /// <summary>
        /// Uses the same fingerprint literal as RoomGraphBuilder.EmptyFingerprintValue, and the two
        /// must stay equal. The map has no rooms, no tiles and no numbering start.
        /// </summary>
        public static RoomMap Empty { get; } = new RoomMap(Array.Empty<Room>(), Array.Empty<int>(), 14695981039346656037UL, -1);

        private readonly Room[] rooms;
        private readonly int[] roomOfTile;

        public IReadOnlyList<Room> Rooms => rooms;
        public int RoomCount => rooms.Length;
        public int TileCount => roomOfTile.Length;

        public ulong FingerprintValue { get; }

        // Hex of FingerprintValue.
        public string Fingerprint { get; }

        // The entrance tile the map was numbered from; -1 when unknown.
        public int NumberingStartTile { get; }

        /// <summary>
        /// The arrays are stored as given. Build does not touch them after handing them over.
        /// </summary>
        internal RoomMap(Room[] rooms, int[] roomOfTile, ulong fingerprint, int numberingStartTile = -1)
        {
            this.rooms = rooms;
            this.roomOfTile = roomOfTile;
            FingerprintValue = fingerprint;
            Fingerprint = MapFingerprint.ToHex(fingerprint);
            NumberingStartTile = numberingStartTile;
        }

        // Rooms are numbered 1..RoomCount.
        public bool TryGetRoom(int number, [NotNullWhen(true)] out Room room)
        {
            if (number >= 1 && number <= rooms.Length)
            {
                room = rooms[number - 1];
                return true;
            }
            room = null;
            return false;
        }

        // 0 = no room (tile not part of the layout).
        public int GetRoomOfTile(int tileIndex)
        {
            // Every built tile has a room numbered 1 or more, so 0 comes back only for an index
            // outside the map.
            return tileIndex >= 0 && tileIndex < roomOfTile.Length ? roomOfTile[tileIndex] : 0;
        }

        private static readonly int[] noNeighbours = Array.Empty<int>();

        public IReadOnlyList<int> GetNeighbours(int number)
        {
            // An unknown number gives an empty list rather than null.
            return TryGetRoom(number, out var room) ? room.Neighbours : noNeighbours;
        }
    }
}
