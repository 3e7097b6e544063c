/*
 * An immutable room record: the constructor sets every property once, the private setters keep it
 * fixed, and the tile and neighbour lists are held exactly as they were passed in.
 */
using System.Collections.Generic;

namespace LCDrone.Core.Mapping
{
    // A room, merged from its tiles.
    public sealed class Room
    {
        public int Number { get; private set; }

        public int MainTileIndex { get; private set; }

        public string Name { get; private set; }

        // Every tile in the room.
        public IReadOnlyList<int> TileIndices { get; private set; }

        // Rooms next to this one.
        public IReadOnlyList<int> Neighbours { get; private set; }

        public Room(
            int number,
            int mainTileIndex,
            string name,
            IReadOnlyList<int> tileIndices,
            IReadOnlyList<int> neighbours)
        {
            Number = number;
            MainTileIndex = mainTileIndex;
            Name = name;
            TileIndices = tileIndices;
            Neighbours = neighbours;
        }

        /// <summary>
        /// Gives the word Room, the number and the name in brackets: number 3 named Hall reads
        /// "Room 3 (Hall)", and a null name leaves the brackets empty.
        /// </summary>
        public override string ToString()
        {
            return "Room " + Number + " (" + Name + ")";
        }
    }
}
