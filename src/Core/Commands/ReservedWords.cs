using System;
using System.Collections.Generic;

namespace LCDrone.Core.Commands;

/// <summary>
/// User-typed words the mod owns outright. Registering a command or an alias with one of
/// these would hijack it, so registration refuses.
/// </summary>
public static class ReservedWords
{
    /// <summary>Back to the ship. Talk to the ship, not to one of its drones.</summary>
    public const string Exit = "exit";

    public const string Back = "back";
    public const string Help = "help";
    public const string Select = "select";
    public const string Release = "release";
    public const string Drones = "drones";
    public const string List = "list";
    public const string View = "view";
    public const string Monitor = "monitor";
    public const string Switch = "switch";
    public const string Focus = "focus";
    public const string Floor = "floor";
    public const string Outlines = "outlines";
    public const string Drone = "drone";

    /// <summary>
    /// Case-insensitive, so "EXIT" or "Help" is refused the same as the lowercase word.
    /// </summary>
    static readonly HashSet<string> words = new(StringComparer.OrdinalIgnoreCase)
    {
        Exit, Back, Help, Select, Release, Drones, List, View, Monitor, Switch,
        Focus, Floor, Outlines, Drone
    };

    public static IReadOnlyCollection<string> All => words;

    public static bool IsReserved(string word)
    {
        // Null is never reserved.
        return word != null && (words.Contains(word) || IsShortDronePrefix(word));
    }

    /// <summary>Whether the word is a drone display name spelled without its space.</summary>
    public static bool IsShortDronePrefix(string word)
    {
        // Needs "d" or "D" plus at least one digit: "d3" and "D12" are reserved, while "d" alone
        // or "dx" is not.
        if (word == null || word.Length < 2 || (word[0] != 'd' && word[0] != 'D'))
        {
            return false;
        }

        for (int i = 1; i < word.Length; i++)
        {
            if (word[i] < '0' || word[i] > '9')
            {
                return false;
            }
        }

        return true;
    }
}
