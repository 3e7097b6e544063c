/*
 * Assigns each tile one class through checks in a fixed order: vertical words or a height of at
 * least VerticalMinHeight come first. Next are hallway words in a name with no word starting with
 * "room", then a narrow, elongated shape, then a footprint below SmallRoomFootprint, and otherwise
 * Room. Names are split into words by SplitWords and matched by prefix, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace LCDrone.Core.Mapping
{
    // Classifies a known tile by the words in its name and by its size.
    //
    // The thresholds live in MappingSettings.
    public static class TileClassifier
    {
        private const string RoomWord = "room";

        private static readonly string[] verticalWords = { "stair", "ramp", "shaft", "elevator", "ladder", "catwalk" };
        private static readonly string[] hallwayWords = { "hallway", "corridor", "connector", "intersect", "corner", "tunnel", "clover", "junction", "passage" };

        public static TileClass Classify(TileInput tile, MappingSettings settings)
        {
            if (tile == null)
                throw new ArgumentNullException(nameof(tile));
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            var name = SplitWords(tile.Name);

            // Vertical wins over every other check, so a name containing both a stair word and a
            // hallway word is classed as Vertical.
            if (ContainsAny(name, verticalWords) || Math.Abs(tile.Size.Y) >= settings.VerticalMinHeight)
                return TileClass.Vertical;

            // A name such as "HallwayRoom" skips this step and can only become a Hallway through
            // its shape.
            if (!Contains(name, RoomWord) && ContainsAny(name, hallwayWords))
                return TileClass.Hallway;

            float narrow = Math.Min(Math.Abs(tile.Size.X), Math.Abs(tile.Size.Z));
            float wide = Math.Max(Math.Abs(tile.Size.X), Math.Abs(tile.Size.Z));
            // The 0.01 slack absorbs float error. Example with HallwayMaxWidth 4 and
            // HallwayMinAspect 2: a 4.005 by 8 tile has narrow 4.005, which is at most 4.01, and
            // wide 8, which is at least 7.99, so it is a Hallway.
            if (narrow > 0f && narrow <= settings.HallwayMaxWidth + 0.01f && wide >= narrow * settings.HallwayMinAspect - 0.01f)
                return TileClass.Hallway;

            if (tile.Footprint < settings.SmallRoomFootprint)
                return TileClass.SmallRoom;

            return TileClass.Room;
        }

        // Splits a tile name into words at its capitals; anything that is not
        // a letter ends a word. Runs of capitals stay whole.
        public static List<string> SplitWords(string name)
        {
            var words = new List<string>();
            int start = -1;
            // The loop runs one step past the end, where nothing is a letter, so the last word is
            // flushed.
            for (int i = 0; i <= name.Length; i++)
            {
                bool letter = i < name.Length && char.IsLetter(name[i]);
                // Example "BigMTCorridor2": 'M' follows a lower-case 'g' and ends "Big". 'T' sits
                // between capitals and does not split. 'C' is followed by lower-case 'o' and ends
                // "MT", and '2' ends "Corridor".
                bool startsWord = letter
                    && start >= 0
                    && i > start
                    && char.IsUpper(name[i])
                    && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1])));

                if ((!letter || startsWord) && start >= 0)
                {
                    words.Add(name.Substring(start, i - start));
                    start = -1;
                }
                if (letter && start < 0)
                    start = i;
            }
            return words;
        }

        // A word matches when it begins with the keyword ("hallway" matches
        // "Hallways" but not "Hallsbury").
        private static bool ContainsAny(List<string> name, string[] words)
        {
            foreach (var word in words)
            {
                if (Contains(name, word))
                    return true;
            }
            return false;
        }

        private static bool Contains(List<string> name, string word)
        {
            foreach (var part in name)
            {
                if (part.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
