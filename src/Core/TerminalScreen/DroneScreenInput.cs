/*
 * Turns a raw line typed at a drone, monitor or station prompt into a routing kind, a normalised
 * line and split arguments. Classify tokenises the line and tests single-word and two-word screen
 * keywords first. It then hands module lines to ClassifyModuleLine, then passes drone-prefixed
 * lines through, then matches the remaining screen keywords. Anything left over falls through as a
 * plain Command. TryParseDroneNumber and TryParseDronePrefix read drone numbers back out of the
 * lines Classify produces. IsFleetCommand lets the caller tell colony-wide lines from per-drone
 * ones. Every keyword comparison goes through IsWord, so case never matters.
 */
using System;
using System.Globalization;
using System.Linq;
using LCDrone.Core.Commands;

namespace LCDrone.Core.TerminalScreen
{
    /// <summary>
    /// Pure classifier for a typed line at a screen's prompt (drone / monitor /
    /// station). Exit routes before a typed "back" reaches the drone; help routes
    /// before a drone command.
    /// </summary>
    public static class DroneScreenInput
    {
        public const string OutlinesUsage = "Usage: outlines [on|off] - show or hide the room outlines on the map.";
        public const string ExitKeyword = "exit";
        public const string BackKeyword = "back";
        public const string HelpKeyword = "help";
        public const string DebugArgument = "debug";
        public const string ScreenArgument = "screen";
        public const string UpgradeArgument = "upgrade";
        public const string UpgradesArgument = "upgrades";
        public const string ModuleArgument = "module";
        public const string ModulesArgument = "modules";
        public const string SelectKeyword = "select";
        public const string ReleaseKeyword = "release";
        public const string DronesKeyword = "drones";
        public const string ListKeyword = "list";
        public const string ViewKeyword = "view";
        public const string MonitorKeyword = "monitor";
        public const string FloorKeyword = "floor";
        public const string OutlinesKeyword = "outlines";
        public const string OnArgument = "on";
        public const string OffArgument = "off";
        public const string SwitchKeyword = "switch";
        public const string FocusKeyword = "focus";
        public const string DroneKeyword = "drone";
        // Usage when `d` or `drone` is given without a valid number.
        public const string DronePrefixUsage = "Usage: d<n> <command> (or drone <n> <command>)";

        /// <summary>
        /// Reads the argument to an `outlines on/off` line (a bare one toggles
        /// `current`), and says whether the arguments were valid at all.
        /// </summary>
        public static bool TryParseOutlinesArgs(string[] args, bool current, out bool show)
        {
            // show starts as the toggle of current, so a bare outlines flips it; for example
            // current true with no args gives show false and returns true.
            show = !current;
            if (args.Length == 0)
                return true;
            if (args.Length == 1 && (IsWord(args[0], OnArgument) || IsWord(args[0], OffArgument)))
            {
                show = IsWord(args[0], OnArgument);
                return true;
            }
            // Two or more words, or one word other than on or off, is invalid, and show still
            // holds the toggled value.
            return false;
        }

        /// <summary>
        /// Reads a line you typed at the prompt: is it empty, a screen command, a colony-wide
        /// one, or a command for the drone? Screen and fleet commands come back with their
        /// arguments already split out.
        /// </summary>
        public static DroneScreenInputKind Classify(string typed, out string line, out string[] args)
        {
            // A null line reads as empty, and the trimmed text is what the rewritten forms below
            // start from.
            line = (typed ?? "").Trim();
            // args stays empty for every kind except the screen keywords matched at the end, which
            // are the only ones given arguments.
            args = Array.Empty<string>();
            string[] words = LCDrone.Core.Commands.DroneCommandRegistry.Tokenize(line);
            if (words.Length == 0)
            {
                // line is cleared so a caller sees an empty string whenever no words were found.
                line = "";
                return DroneScreenInputKind.Empty;
            }
            // Lone exit, back, help and monitor are matched before any drone routing, so a typed
            // back leaves the screen instead of reaching a drone.
            if (words.Length == 1)
            {
                if (IsWord(words[0], ExitKeyword) || IsWord(words[0], BackKeyword))
                    return DroneScreenInputKind.Exit;
                if (IsWord(words[0], HelpKeyword))
                    return DroneScreenInputKind.Help;
                if (IsWord(words[0], MonitorKeyword))
                    return DroneScreenInputKind.Monitor;
            }
            // help with any second word other than these topics falls through the rest of the
            // checks and usually ends as a Command.
            if (words.Length == 2 && IsWord(words[0], HelpKeyword) && IsWord(words[1], DebugArgument))
                return DroneScreenInputKind.HelpDebug;
            if (words.Length == 2 && IsWord(words[0], HelpKeyword) && IsWord(words[1], ScreenArgument))
                return DroneScreenInputKind.HelpScreen;
            if (words.Length == 2 && IsWord(words[0], HelpKeyword) && (IsWord(words[1], UpgradeArgument) || IsWord(words[1], UpgradesArgument)))
                return DroneScreenInputKind.HelpUpgrade;
            if (words.Length == 2 && IsWord(words[0], HelpKeyword) && (IsWord(words[1], ModuleArgument) || IsWord(words[1], ModulesArgument)))
                return DroneScreenInputKind.HelpModule;
            if (words.Length == 2 && IsWord(words[0], ViewKeyword) && IsWord(words[1], MonitorKeyword))
                return DroneScreenInputKind.Monitor;
            // list modules is rewritten to the bare modules line, which IsFleetCommand counts as
            // fleet-wide.
            if (words.Length == 2 && IsWord(words[0], ListKeyword) && IsWord(words[1], ModulesArgument))
            {
                line = ModulesArgument;
                return DroneScreenInputKind.Command;
            }
            // Module lines are checked before the drone prefix so a trailing drone word such as d3
            // decides their route; a null result means the line is not a recognised module form
            // and classification carries on.
            if (IsWord(words[0], ModuleArgument) || IsWord(words[0], ModulesArgument))
            {
                DroneScreenInputKind? classified = ClassifyModuleLine(words, ref line);
                if (classified.HasValue)
                    return classified.Value;
            }
            // A line starting with a short drone prefix or the word drone goes to the drone
            // unchanged; TryParseDronePrefix splits it later.
            if (LCDrone.Core.Commands.ReservedWords.IsShortDronePrefix(words[0]) || IsWord(words[0], DroneKeyword))
                return DroneScreenInputKind.ToDrone;
            // dock 3 or dock d3 is rewritten to d3 dock so it takes the drone path; dock followed
            // by anything that is not a drone number falls through to Command.
            if (words.Length == 2 && IsWord(words[0], "dock") && TryParseDroneNumber(new[] { words[1] }, out int dockDroneId))
            {
                line = "d" + dockDroneId.ToString(CultureInfo.InvariantCulture) + " dock";
                return DroneScreenInputKind.ToDrone;
            }
            DroneScreenInputKind kind;
            if (IsWord(words[0], SelectKeyword))
                kind = DroneScreenInputKind.Select;
            else if (IsWord(words[0], ReleaseKeyword))
                kind = DroneScreenInputKind.Release;
            else if (IsWord(words[0], DronesKeyword) || IsWord(words[0], ListKeyword))
                kind = DroneScreenInputKind.Drones;
            else if (IsWord(words[0], SwitchKeyword))
                kind = DroneScreenInputKind.Switch;
            else if (IsWord(words[0], FocusKeyword))
                kind = DroneScreenInputKind.Focus;
            else if (IsWord(words[0], FloorKeyword))
                kind = DroneScreenInputKind.Floor;
            else if (IsWord(words[0], OutlinesKeyword))
                kind = DroneScreenInputKind.Outlines;
            else
                return DroneScreenInputKind.Command;
            // Only the screen keywords reach here; their args are every word after the keyword,
            // e.g. select d3 gives Select with args [d3].
            args = words.Skip(1).ToArray();
            return kind;
        }

        // True for a line meant for the whole fleet: `modules`, `rooms` or `module buy ...`.
        public static bool IsFleetCommand(string line)
        {
            // Null reads as empty and matches nothing; modules and rooms must stand alone, while
            // module buy may be followed by any further words.
            string[] words = LCDrone.Core.Commands.DroneCommandRegistry.Tokenize(line ?? "");
            return (words.Length == 1 && (IsWord(words[0], ModulesArgument) || IsWord(words[0], "rooms")))
                || (words.Length >= 2 && IsWord(words[0], ModuleArgument) && IsWord(words[1], "buy"));
        }

        /// <summary>
        /// Catches a module line aimed at one particular drone ("module install boost d3",
        /// "module buy ..."), separates it out and re-routes it.
        /// </summary>
        private static DroneScreenInputKind? ClassifyModuleLine(string[] words, ref string line)
        {
            // module help and modules help both open the module help.
            if (words.Length == 2 && IsWord(words[1], HelpKeyword))
                return DroneScreenInputKind.HelpModule;
            // module list and module modules collapse to the fleet-wide modules line.
            if (words.Length == 2 && (IsWord(words[1], ListKeyword) || IsWord(words[1], ModulesArgument)))
            {
                line = ModulesArgument;
                return DroneScreenInputKind.Command;
            }

            bool buying = words.Length >= 2 && IsWord(words[1], "buy");
            // Only buy and the per-drone verbs are rewritten; a bare module or any other verb
            // returns null so Classify keeps looking.
            if (words.Length < 2 || (!buying && !IsModuleDroneVerb(words[1])))
                return null;

            // droneAt records where the single drone word sits; a second drone word makes the
            // target ambiguous, so null is returned.
            int droneAt = -1;
            for (int i = 2; i < words.Length; i++)
            {
                if (!LCDrone.Core.Commands.ReservedWords.IsShortDronePrefix(words[i]))
                    continue;
                if (droneAt >= 0)
                    return null;
                droneAt = i;
            }

            // The drone word is dropped from the arguments, with index i of the skipped sequence
            // mapping back to words[i + 2]. Example: module install boost d3 gives droneAt 3,
            // moduleArgs [boost] and moduleLine module install boost.
            string[] moduleArgs = words.Skip(2).Where((_, i) => i + 2 != droneAt).ToArray();
            string moduleLine = string.Join(" ", new[] { ModuleArgument, words[1] }.Concat(moduleArgs));
            // With no drone word, or for buy, the line goes on as a Command; a drone word typed
            // after buy is stripped.
            if (droneAt < 0 || buying)
            {
                line = moduleLine;
                return DroneScreenInputKind.Command;
            }
            // The drone word moves to the front, so the example becomes d3 module install boost,
            // which TryParseDronePrefix can split.
            line = words[droneAt] + " " + moduleLine;
            return DroneScreenInputKind.ToDrone;
        }

        private static bool IsModuleDroneVerb(string word)
            => IsWord(word, "install") || IsWord(word, "uninstall") || IsWord(word, "remove");

        // `select` / `d3` take a short drone id.
        /// <summary>
        /// Reads the number in a `select d3` (or a bare `3`) into a drone id, refusing
        /// one under 1.
        /// </summary>
        public static bool TryParseDroneNumber(string[] args, out int droneId)
        {
            // droneId is 0 on failure, and exactly one word is required.
            droneId = 0;
            if (args == null || args.Length != 1)
                return false;
            string word = args[0];
            if (LCDrone.Core.Commands.ReservedWords.IsShortDronePrefix(word))
                word = word.Substring(1);
            // NumberStyles.None rejects signs, spaces and separators, so -3 and +3 fail, 0 fails
            // the range check and a value too large for int fails the parse.
            return int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out droneId)
                && droneId >= 1;
        }

        /// <summary>Splits a drone-targeted line into drone id and command.</summary>
        public static bool TryParseDronePrefix(string line, out int droneId, out string command)
        {
            droneId = 0;
            command = "";
            string remaining = (line ?? "").Trim();
            // A short prefix such as d3 carries its number in the same word, while drone 3 takes
            // it from the next word.
            string first = TakeWord(ref remaining);
            string numberText;
            if (LCDrone.Core.Commands.ReservedWords.IsShortDronePrefix(first))
                numberText = first.Substring(1);
            else if (IsWord(first, DroneKeyword))
                numberText = TakeWord(ref remaining);
            else
                return false;

            if (!int.TryParse(numberText, NumberStyles.None, CultureInfo.InvariantCulture, out droneId) || droneId < 1)
            {
                droneId = 0;
                return false;
            }
            // The rest of the line is the command. It must be non-empty and must not start with a
            // reserved word. A line like d3 alone returns false but still hands back droneId 3.
            command = remaining;
            string[] commandWords = LCDrone.Core.Commands.DroneCommandRegistry.Tokenize(command);
            return commandWords.Length > 0 && !LCDrone.Core.Commands.ReservedWords.IsReserved(commandWords[0]);
        }

        /// <summary>Takes the word at the front off `text` and returns it.</summary>
        private static string TakeWord(ref string text)
        {
            // Scans to the first whitespace; with none the whole text is the word and text becomes
            // empty. Leading whitespace would give an empty word, so callers pass trimmed text and
            // the remainder is trimmed here.
            int i = 0;
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
                i++;
            string word = text.Substring(0, i);
            text = text.Substring(i).Trim();
            return word;
        }

        /// <summary>
        /// Ordinal and case-insensitive: DRONE and Drone both match drone, and a null word matches
        /// nothing.
        /// </summary>
        private static bool IsWord(string word, string keyword)
            => string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase);
    }
}
