/*
 * Builds the rich-text strings shown on the drone terminal screen: the composed log page, header
 * and drone list lines, colored log entries and the help pages. Compose lays out padding, header,
 * an optional separator and the newest log entries that fit, ending with the prompt. FormatEntry
 * and FormatLine escape each line and wrap it in a color tag chosen by GetColor. The help builders
 * turn registered commands into Info lines, merging or replacing some rows to keep the list short.
 * Escape is applied to log text and header values before they go into the markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;
using LCDrone.Core.Upgrades;

namespace LCDrone.Core.TerminalScreen;

public static class DroneScreenText
{
    public const int VisibleLogLines = 14;
    public const int MaxHelpLineLength = 48;
    public const string TopPadding = "\n\n\n";
    /// <summary>
    /// Monitor mode appends these newlines after TopPadding so the text starts further down.
    /// </summary>
    public const string MonitorPadding = TopPadding + "\n\n\n\n\n" + "\n\n\n\n\n" + "\n\n\n\n\n" + "\n\n";
    public const int MonitorLogLines = 2;
    public const string Separator = "----------------------------------------";
    public const string Prompt = "> ";
    public const string NoDroneLine = "No drone available.";
    public const string NoDronesLine = "No drones.";

    public const string ErrorColor = "#FF5A4A";
    public const string DoneColor = "#7CFF7C";
    public const string StoppedColor = "#FFC24A";
    public const string CommandColor = "#E0E0E0";

    /// <summary>
    /// In monitor mode the separator and trailing blank line are dropped and only MonitorLogLines
    /// entries show. When noDrone is set, the notice takes one log slot, e.g. 14 visible lines
    /// become the notice plus the last 13 entries.
    /// </summary>
    public static string Compose(string header, IReadOnlyList<DroneLogViewEntry> entries, bool showTags, bool noDrone, bool monitor = false)
    {
        StringBuilder builder = new StringBuilder(TopPadding);

        if (monitor)
        {
            builder.Append(MonitorPadding);
        }

        builder.Append(header).Append('\n');

        if (!monitor)
        {
            builder.Append(Separator).Append('\n');
        }

        int visibleLines = monitor ? MonitorLogLines : VisibleLogLines;
        IEnumerable<DroneLogViewEntry> shown = entries ?? Array.Empty<DroneLogViewEntry>();

        if (noDrone)
        {
            builder.Append(FormatLine(new DroneLogLine(DroneLogKind.Info, NoDroneLine))).Append('\n');
            // In monitor mode this leaves 1 slot; a count of 0 or below makes TakeLast return
            // nothing.
            visibleLines--;
        }

        foreach (DroneLogViewEntry entry in TakeLast(shown, visibleLines))
        {
            builder.Append(FormatEntry(entry, showTags)).Append('\n');
        }

        if (!monitor)
        {
            builder.Append('\n');
        }

        builder.Append(Prompt);
        return builder.ToString();
    }

    public static string FormatHeader(int droneId, string lockText, string status)
    {
        // Drone id 0 stands for no selected drone and gets a fixed header; otherwise lock and
        // status are escaped, e.g. 2, yours, idle gives DRONE 2 (yours) | idle.
        if (droneId == 0)
        {
            return "LCDRONE  -  NO DRONE";
        }

        return string.Format(
            "LCDRONE  -  DRONE {0} ({1})  |  {2}",
            droneId,
            Escape(lockText),
            Escape(status));
    }

    public static string FormatLock(bool locked, bool mine, string holderName)
    {
        // An unlocked drone reads free whatever mine is.
        if (!locked)
        {
            return "free";
        }

        if (!mine)
        {
            return "locked by " + holderName;
        }

        return "yours";
    }

    public static string FormatStatus(string activeBehaviorName)
    {
        if (!string.IsNullOrEmpty(activeBehaviorName))
        {
            return "running '" + activeBehaviorName + "'";
        }

        return "idle";
    }

    /// <summary>Fleet-wide drone line: number, activity, hull, pod charges, and lock.</summary>
    public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
        int health, int maxHealth, int resetCharges, bool disabled, int maxResetCharges = 3)
    {
        // Passes the charges as int? so the shared overload prints the charges part.
        return FormatDroneListLine(
            droneId,
            activeBehaviorName,
            lockText,
            health,
            maxHealth,
            (int?)resetCharges,
            disabled,
            maxResetCharges);
    }

    public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
        int health, int maxHealth, bool disabled)
    {
        // Null charges leave the charges part out of the line.
        return FormatDroneListLine(
            droneId,
            activeBehaviorName,
            lockText,
            health,
            maxHealth,
            null,
            disabled,
            3);
    }

    /// <summary>
    /// A disabled drone shows DISABLED in place of its activity. Example: drone 2, idle, 80 of 100
    /// HP, 1 of 3 charges, free gives Drone 2: idle, 80/100 HP, 1/3 charges, free.
    /// </summary>
    private static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
        int health, int maxHealth, int? resetCharges, bool disabled, int maxResetCharges)
    {
        string status = disabled ? "DISABLED" : FormatStatus(activeBehaviorName);
        string charges = resetCharges.HasValue
            ? string.Format("{0}/{1} charges, ", resetCharges.Value, maxResetCharges)
            : "";

        return string.Format("Drone {0}: {1}, {2}/{3} HP, {4}{5}", droneId, status, health, maxHealth, charges, lockText);
    }

    /// <summary>Plain <c>drones</c> line: number, activity, and lock.</summary>
    public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText)
    {
        return string.Format("Drone {0}: {1}, {2}", droneId, FormatStatus(activeBehaviorName), lockText);
    }

    /// <summary>
    /// The source drone tag is added only when showTags is set and the entry is not local, e.g. [3]
    /// before a line from drone 3.
    /// </summary>
    public static string FormatEntry(DroneLogViewEntry entry, bool showTags)
    {
        string text = FormatLine(entry.Line);

        if (!showTags || entry.IsLocal)
        {
            return text;
        }

        return '[' + entry.DroneId.ToString() + "] " + text;
    }

    public static string FormatLine(DroneLogLine line)
    {
        string text = Escape(line.Text);
        string color = GetColor(line.Kind);

        // Kinds without a color, such as Info, stay plain text.
        if (color != null)
        {
            return "<color=" + color + ">" + text + "</color>";
        }

        return text;
    }

    public static string GetColor(DroneLogKind kind)
    {
        switch (kind)
        {
            case DroneLogKind.Failed:
            case DroneLogKind.Rejected:
            case DroneLogKind.Error:
            {
                return ErrorColor;
            }
            case DroneLogKind.Done:
            {
                return DoneColor;
            }
            case DroneLogKind.Interrupted:
            case DroneLogKind.Stopped:
            case DroneLogKind.Warning:
            {
                return StoppedColor;
            }
            case DroneLogKind.Command:
            {
                return CommandColor;
            }
            default:
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Each backslash gets a zero-width space after it, and each &lt; is wrapped in noparse tags so
    /// it shows literally instead of opening a rich-text tag.
    /// </summary>
    public static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        return text.Replace("\\", "\\\u200B").Replace("<", "<noparse><</noparse>");
    }

    /// <summary>
    /// Returns the last textAdded characters of the screen text; a count larger than the text is
    /// clamped, e.g. 5 on abc returns abc.
    /// </summary>
    public static string GetTypedText(string screenText, int textAdded)
    {
        if (string.IsNullOrEmpty(screenText) || textAdded <= 0)
        {
            return "";
        }

        int keep = Math.Min(textAdded, screenText.Length);
        return screenText.Substring(screenText.Length - keep);
    }

    /// <summary>
    /// Rows come from non-debug commands in registration order and are then compacted: stop and
    /// status share one row, a movement key row goes after the last go row, and the upgrades and
    /// modules rows fold into the final release row.
    /// </summary>
    public static DroneLogLine[] FormatHelp(IEnumerable<DroneCommand> commands)
    {
        DroneCommand[] all = commands?.ToArray() ?? Array.Empty<DroneCommand>();
        DroneCommand[] normal = all.Where(c => !c.DebugOnly).ToArray();

        List<string> commandLines = FormatHelpLines(normal).ToList();

        DroneCommand stopCommand = normal.FirstOrDefault(c => c.Name == "stop");
        DroneCommand statusCommand = normal.FirstOrDefault(c => c.Name == "status");
        // Located by formatted text, which FormatHelpLines built from the same commands.
        int stopIndex = stopCommand == null ? -1 : commandLines.IndexOf(FormatHelpLine(stopCommand));
        int statusIndex = statusCommand == null ? -1 : commandLines.IndexOf(FormatHelpLine(statusCommand));

        if (stopIndex >= 0 && statusIndex >= 0)
        {
            commandLines[stopIndex] = "stop - Cancel task; status - Show status.";
            commandLines.RemoveAt(statusIndex);
        }

        const string movementKey = "forward/backward <m>, turn <deg>; goto = go to.";
        // Added only when a go to ship command exists and the row is not already present; with no
        // movement rows it goes at the end.
        if (normal.Any(c => c.Name == "go to ship") && !commandLines.Contains(movementKey))
        {
            // IsMovement picks commands named go ..., so the key row lands just below the last of
            // their rows.
            int moveLine = commandLines.FindLastIndex(line => normal.Any(c => IsMovement(c) && FormatHelpLine(c) == line));
            commandLines.Insert(moveLine >= 0 ? moveLine + 1 : commandLines.Count, movementKey);
        }

        commandLines.Add("select <n|d<n>> locks; d<n> <command> targets n.");

        const string upgradesAlreadyListed = "upgrades / upgrade <name> - Buy stat upgrades.";
        const string modulesAlreadyListed = "modules / module <verb> <name> - Fit modules.";
        // Remove reports whether the row was present, so these flags record which shop rows
        // existed before the combined release row replaces them.
        bool hasUpgrades = commandLines.Remove(upgradesAlreadyListed);
        bool hasModules = commandLines.Remove(modulesAlreadyListed);
        commandLines.Add(hasUpgrades && hasModules
            ? "release - Unlock; help upgrade/module - Shops."
            : hasUpgrades
                ? "release - Unlock; help upgrade - Upgrade shop."
                : hasModules
                    ? "release - Unlock; help module - Module bay."
                    : "release - Unlock the selected drone.");

        var lines = new List<DroneLogLine> { Info("Drone commands:") };
        lines.AddRange(commandLines.Select(Info));

        // The footer mentions help debug only when at least one debug command was passed in.
        bool hasDebug = all.Any(c => c.DebugOnly);
        string footerKey = hasDebug ? "help screen/debug - More; exit/back leaves." : "help screen - More; exit/back leaves.";
        lines.Add(Info(footerKey));
        return lines.ToArray();
    }

    public static DroneLogLine[] FormatScreenHelp(bool station = false)
    {
        // The station flag switches the wording between a station's own map and the ship monitor;
        // the row order stays fixed.
        string selectAction = station ? "Select and show drone n." : "Switch monitor to drone n.";
        DroneLogLine[] entries =
        {
            Info("view monitor - Show or hide the map."),
            Info(station ? "switch [name] - Switch this station's map." : "switch [name] - Switch the ship monitor."),
            Info("focus - Focus the drone on the " + (station ? "map" : "monitor") + "."),
            Info("floor [n] - Cycle floors or show floor n."),
            Info("outlines [on|off] - Show or hide room outlines.")
        };

        var lines = new List<DroneLogLine> { Info("Screen commands:") };
        lines.Add(Info("select <n|d<n>> - " + selectAction));
        lines.Add(Info("drones (list) - List the drones."));
        lines.AddRange(entries);
        lines.Add(Info("help - Show the drone commands."));
        lines.Add(Info("help upgrade - Explain the upgrade shop."));
        lines.Add(Info("help module - Explain the module bay."));
        lines.Add(Info("exit - Leave this screen (or back)."));
        return lines.ToArray();
    }

    public static DroneLogLine[] FormatUpgradeHelp()
        => UpgradeText.FormatHelp().Select(Info).ToArray();

    public static DroneLogLine[] FormatModuleHelp()
        => ModuleText.FormatHelp().Select(Info).ToArray();

    public static DroneLogLine[] FormatDebugHelp(IEnumerable<DroneCommand> commands)
    {
        // Lists only DebugOnly commands, or a single notice line when there are none.
        DroneCommand[] debugCommands = (commands ?? Array.Empty<DroneCommand>()).Where(c => c.DebugOnly).ToArray();
        if (debugCommands.Length == 0)
        {
            return new[] { Info("There are no debug commands in this build.") };
        }

        var lines = new List<DroneLogLine> { Info("Debug commands:") };
        lines.AddRange(FormatHelpLines(debugCommands).Select(Info));
        return lines.ToArray();
    }

    /// <summary>
    /// A command's own HelpLine overrides the default syntax - help form.
    /// </summary>
    public static string FormatHelpLine(DroneCommand command)
        => command.HelpLine ?? command.Syntax + " - " + command.Help;

    /// <summary>Command lines explained by <c>help</c>, in registration order, without duplicate rows.</summary>
    public static string[] FormatHelpLines(IEnumerable<DroneCommand> commands)
        => (commands ?? Array.Empty<DroneCommand>()).Select(FormatHelpLine).Distinct().ToArray();

    private static bool IsMovement(DroneCommand command)
    {
        return command.Name.StartsWith("go ", StringComparison.Ordinal);
    }

    private static DroneLogLine Info(string text)
        => new DroneLogLine(DroneLogKind.Info, text);

    /// <summary>
    /// Copies to an array and skips all but the last count entries; a negative count counts as 0
    /// and gives no entries.
    /// </summary>
    private static IEnumerable<DroneLogViewEntry> TakeLast(IEnumerable<DroneLogViewEntry> entries, int count)
    {
        DroneLogViewEntry[] array = entries.ToArray();
        int skip = Math.Max(0, array.Length - Math.Max(0, count));
        return array.Skip(skip);
    }
}
