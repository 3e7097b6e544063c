/*
 * Parses a line typed on the drone terminal screen into an input kind plus arguments, and rewrites
 * some lines into the form they are forwarded in. Classify trims and tokenizes the line, then
 * tests fixed patterns in a set order: exit, the help variants, monitor, module lines, drone
 * prefixes, the dock shortcut and the screen verbs. Earlier checks win, and anything unmatched is
 * a plain Command. Module lines go through ClassifyModuleLine, which can move an embedded drone
 * word to the front so the line becomes a ToDrone line. TryParseDronePrefix and
 * TryParseDroneNumber pull drone numbers out of such lines, and all keyword matching is ordinal
 * and case-insensitive.
 */
using System;
using System.Globalization;
using System.Linq;
using LCDrone.Core.Commands;

namespace LCDrone.Core.TerminalScreen;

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
    public const string DronePrefixUsage = "Usage: d<n> <command> (or drone <n> <command>)";

    public static bool TryParseOutlinesArgs(string[] args, bool current, out bool show)
    {
        // With no argument the result toggles current; show also keeps this toggled value when
        // false is returned.
        show = !current;

        if (args.Length == 0)
        {
            return true;
        }

        // Exactly one argument that is on or off sets the value; two arguments or any other word
        // fail.
        if (args.Length == 1 && (IsWord(args[0], OnArgument) || IsWord(args[0], OffArgument)))
        {
            show = IsWord(args[0], OnArgument);
            return true;
        }

        return false;
    }

    public static DroneScreenInputKind Classify(string typed, out string line, out string[] args)
    {
        // Null input becomes an empty line; the trimmed text is what is passed on for Command and
        // ToDrone kinds, unless a branch below rewrites it.
        line = (typed ?? "").Trim();
        args = Array.Empty<string>();

        string[] words = DroneCommandRegistry.Tokenize(line);
        if (words.Length == 0)
        {
            // Cleared so an Empty result always comes with an empty line.
            line = "";
            return DroneScreenInputKind.Empty;
        }

        // Exit, help and monitor forms match only at an exact word count, so exit followed by
        // another word falls through to the later checks.
        if (words.Length == 1 && (IsWord(words[0], ExitKeyword) || IsWord(words[0], BackKeyword)))
        {
            return DroneScreenInputKind.Exit;
        }

        if (words.Length == 1 && IsWord(words[0], HelpKeyword))
        {
            return DroneScreenInputKind.Help;
        }

        if (words.Length == 2 && IsWord(words[0], HelpKeyword) && IsWord(words[1], DebugArgument))
        {
            return DroneScreenInputKind.HelpDebug;
        }

        if (words.Length == 2 && IsWord(words[0], HelpKeyword) && IsWord(words[1], ScreenArgument))
        {
            return DroneScreenInputKind.HelpScreen;
        }

        if (words.Length == 2 && IsWord(words[0], HelpKeyword) &&
            (IsWord(words[1], UpgradeArgument) || IsWord(words[1], UpgradesArgument)))
        {
            return DroneScreenInputKind.HelpUpgrade;
        }

        if (words.Length == 2 && IsWord(words[0], HelpKeyword) &&
            (IsWord(words[1], ModuleArgument) || IsWord(words[1], ModulesArgument)))
        {
            return DroneScreenInputKind.HelpModule;
        }

        if (words.Length == 1 && IsWord(words[0], MonitorKeyword))
        {
            return DroneScreenInputKind.Monitor;
        }

        if (words.Length == 2 && IsWord(words[0], ViewKeyword) && IsWord(words[1], MonitorKeyword))
        {
            return DroneScreenInputKind.Monitor;
        }

        if (words.Length == 2 && IsWord(words[0], ListKeyword) && IsWord(words[1], ModulesArgument))
        {
            // Rewritten to the single word modules so it is forwarded exactly like a bare modules
            // line.
            line = ModulesArgument;
            return DroneScreenInputKind.Command;
        }

        if (IsWord(words[0], ModuleArgument) || IsWord(words[0], ModulesArgument))
        {
            // A null result means the module line fits none of the handled forms, and the checks
            // below carry on with it unchanged.
            DroneScreenInputKind? moduleResult = ClassifyModuleLine(words, ref line);

            if (moduleResult.HasValue)
            {
                return moduleResult.Value;
            }
        }

        // A line starting with a short drone prefix or the word drone is returned whole;
        // TryParseDronePrefix can split it into id and command.
        if (ReservedWords.IsShortDronePrefix(words[0]) || IsWord(words[0], DroneKeyword))
        {
            return DroneScreenInputKind.ToDrone;
        }

        // Shortcut: dock followed by a drone number is rewritten as d<n> dock for that drone, e.g.
        // dock 2 becomes d2 dock; a non-number second word falls through.
        if (words.Length == 2 && IsWord(words[0], "dock") &&
            TryParseDroneNumber(new[] { words[1] }, out int dockDrone))
        {
            line = "d" + dockDrone.ToString(CultureInfo.InvariantCulture) + " dock";
            return DroneScreenInputKind.ToDrone;
        }

        // The screen verbs share one exit so each one gets the words after the verb as args, e.g.
        // floor 2 gives Floor with args [2].
        DroneScreenInputKind kind;
        if (IsWord(words[0], SelectKeyword))
        {
            kind = DroneScreenInputKind.Select;
        }
        else if (IsWord(words[0], ReleaseKeyword))
        {
            kind = DroneScreenInputKind.Release;
        }
        else if (IsWord(words[0], DronesKeyword) || IsWord(words[0], ListKeyword))
        {
            kind = DroneScreenInputKind.Drones;
        }
        else if (IsWord(words[0], SwitchKeyword))
        {
            kind = DroneScreenInputKind.Switch;
        }
        else if (IsWord(words[0], FocusKeyword))
        {
            kind = DroneScreenInputKind.Focus;
        }
        else if (IsWord(words[0], FloorKeyword))
        {
            kind = DroneScreenInputKind.Floor;
        }
        else if (IsWord(words[0], OutlinesKeyword))
        {
            kind = DroneScreenInputKind.Outlines;
        }
        else
        {
            // Unknown first word: args stay empty and the whole trimmed line is passed on.
            return DroneScreenInputKind.Command;
        }

        args = words.Skip(1).ToArray();
        return kind;
    }

    public static bool IsFleetCommand(string line)
    {
        string[] words = DroneCommandRegistry.Tokenize(line ?? "");
        // Matches the bare words modules or rooms, or module followed by buy with any further
        // words; && binds tighter than ||.
        return words.Length == 1 && (IsWord(words[0], ModulesArgument) || IsWord(words[0], "rooms")) ||
               (words.Length >= 2 && IsWord(words[0], ModuleArgument) && IsWord(words[1], "buy"));
    }

    /// <summary>
    /// Module help and list forms return at once; otherwise the second word must be buy or an
    /// install verb, or null is returned. The one short drone prefix among the later words is
    /// removed, and unless the verb is buy it moves to the front. Example: module install d2
    /// scanner becomes d2 module install scanner (ToDrone), while module buy scanner d2 becomes
    /// module buy scanner (Command).
    /// </summary>
    private static DroneScreenInputKind? ClassifyModuleLine(string[] words, ref string line)
    {
        if (words.Length == 2 && IsWord(words[1], HelpKeyword))
        {
            return DroneScreenInputKind.HelpModule;
        }

        if (words.Length == 2 && (IsWord(words[1], ListKeyword) || IsWord(words[1], ModulesArgument)))
        {
            line = ModulesArgument;
            return DroneScreenInputKind.Command;
        }

        bool buy = words.Length >= 2 && IsWord(words[1], "buy");
        if (words.Length < 2 || (!buy && !IsModuleDroneVerb(words[1])))
        {
            return null;
        }

        int droneAt = -1;
        // Scans from the third word on; a second drone word makes the target ambiguous, so null is
        // returned.
        for (int i = 2; i < words.Length; i++)
        {
            if (!ReservedWords.IsShortDronePrefix(words[i]))
            {
                continue;
            }

            if (droneAt >= 0)
            {
                return null;
            }

            droneAt = i;
        }

        // The filter index counts from the skipped array, hence the +2 when comparing with
        // droneAt; with no drone word droneAt is -1 and nothing is removed.
        string[] rest = words.Skip(2).Where((_, i) => i + 2 != droneAt).ToArray();
        // The first word is always the singular module, so modules install x and module install x
        // give the same line.
        string[] moduleLine = new[] { ModuleArgument, words[1] }.Concat(rest).ToArray();
        string moduleText = string.Join(" ", moduleLine);

        if (droneAt < 0 || buy)
        {
            line = moduleText;
            return DroneScreenInputKind.Command;
        }

        line = words[droneAt] + " " + moduleText;
        return DroneScreenInputKind.ToDrone;
    }

    private static bool IsModuleDroneVerb(string word)
    {
        return IsWord(word, "install") || IsWord(word, "uninstall") || IsWord(word, "remove");
    }

    /// <summary>
    /// Accepts exactly one argument, either a bare number or one with a short drone prefix whose
    /// first character is dropped. NumberStyles.None rejects signs, spaces and separators, and 0 is
    /// refused, so only ids from 1 up succeed; droneId is 0 whenever false is returned.
    /// </summary>
    public static bool TryParseDroneNumber(string[] args, out int droneId)
    {
        droneId = 0;

        if (args == null || args.Length != 1)
        {
            return false;
        }

        string text = args[0];
        if (ReservedWords.IsShortDronePrefix(text))
        {
            text = text.Substring(1);
        }

        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out droneId) &&
               droneId >= 1;
    }

    /// <summary>
    /// Parses an inline drone prefix: <c>d&lt;n&gt;</c> or <c>drone &lt;n&gt;</c>, followed by a
    /// command line. Rejects a missing command and a command that starts with a reserved word.
    /// </summary>
    public static bool TryParseDronePrefix(string line, out int droneId, out string command)
    {
        droneId = 0;
        command = "";

        string text = (line ?? "").Trim();

        string prefix = TakeWord(ref text);
        string idText;
        // For the d<n> form the id sits in the first word itself; for drone <n> it is the next
        // word, e.g. drone 3 scan gives id text 3 and command scan.
        if (ReservedWords.IsShortDronePrefix(prefix))
        {
            idText = prefix.Substring(1);
        }
        else if (IsWord(prefix, DroneKeyword))
        {
            idText = TakeWord(ref text);
        }
        else
        {
            return false;
        }

        if (!int.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out droneId) || droneId < 1)
        {
            // Reset so callers see 0 on every refusal.
            droneId = 0;
            return false;
        }

        // The command is kept even when false is returned below.
        command = text;

        string[] rest = DroneCommandRegistry.Tokenize(command);
        // Fails when nothing follows the id, as in a bare d2, or when the command's first word is
        // a reserved word.
        return rest.Length > 0 && !ReservedWords.IsReserved(rest[0]);
    }

    /// <summary>
    /// Splits off the leading run of non-whitespace and leaves the trimmed remainder in text. The
    /// caller trims first, because leading whitespace would yield an empty word; on an empty string
    /// both results are empty.
    /// </summary>
    private static string TakeWord(ref string text)
    {
        int i = 0;
        while (i < text.Length && !char.IsWhiteSpace(text[i]))
        {
            i++;
        }

        string word = text.Substring(0, i);
        text = text.Substring(i).Trim();
        return word;
    }

    /// <summary>
    /// Case-insensitive ordinal comparison; null only equals null.
    /// </summary>
    private static bool IsWord(string word, string keyword)
    {
        return string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase);
    }
}
