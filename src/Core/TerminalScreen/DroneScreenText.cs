/*
 * Builds the text the drone screen shows as plain strings or DroneLogLine arrays: the composed
 * screen, header and roster lines, escaped and coloured log lines, and the help listings. Compose
 * is the top-level call and sends every log entry through FormatEntry and FormatLine. Those run
 * Escape and GetColor, so log text is escaped here before any colour tag is added. FormatHelp
 * builds its listing from each command's help line, then merges and folds fixed lines in place by
 * exact text. Remove and Contains only find a line whose wording matches character for character.
 * Nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LCDrone.Core.Commands;

namespace LCDrone.Core.TerminalScreen
{
    /// <summary>
    /// Pure formatting for the drone terminal screen (no Unity): the screen text,
    /// rich-text colouring and the help listing. Shared by the ship monitor and
    /// the hand-held remote.
    /// </summary>
    public static class DroneScreenText
    {
        // The visible window of the log, in lines.
        public const int VisibleLogLines = 14;
        public const int MaxHelpLineLength = 48;
        public const string StopStatusHelpLine = "stop - Cancel task; status - Show status.";
        public const string StopStatusAnswerHelpLine = "stop - Cancel task; status; y/n - Answer drone.";
        public const string SelectHelpLine = "select <n|d<n>> locks; d<n> <command> targets n.";
        public const string SelectHelp = "Lock drone n and show it.";
        /// <summary>
        /// Every screen starts with these blank lines; the monitor appends MonitorPadding after
        /// them to push its text further down.
        /// </summary>
        public const string TopPadding = "\n\n\n";
        public const string MonitorPadding = "\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n";
        public const int MonitorLogLines = 2;
        public const string Separator = "----------------------------------------";
        public const string Prompt = "> ";
        public const string NoDroneLine = "No drone available.";
        public const string NoDronesLine = "No drones.";
        // Rich-text colours per log kind (applied by this file, not by callers).
        public const string ErrorColor = "#FF5A4A";
        public const string DoneColor = "#7CFF7C";
        public const string StoppedColor = "#FFC24A";
        public const string CommandColor = "#E0E0E0";

        /// <summary>
        /// Composes the whole screen: padding, a header, the last lines of the log
        /// and the prompt. The monitor variant pads further, drops the separator and
        /// the blank line above the prompt, and shows only a couple of log lines.
        /// </summary>
        public static string Compose(string header, IReadOnlyList<DroneLogViewEntry> entries, bool showTags, bool noDrone, bool monitor = false)
        {
            var builder = new StringBuilder(TopPadding);
            if (monitor)
                builder.Append(MonitorPadding);
            builder.Append(header).Append('\n');
            if (!monitor)
                builder.Append(Separator).Append('\n');

            // The monitor shows MonitorLogLines entries and the full screen VisibleLogLines.
            int lines = monitor ? MonitorLogLines : VisibleLogLines;
            var log = entries ?? Array.Empty<DroneLogViewEntry>();
            // The no-drone notice uses up one log slot, so a full screen shows the notice plus the
            // last 13 entries and a monitor shows it plus one.
            if (noDrone)
            {
                builder.Append(FormatLine(new DroneLogLine(DroneLogKind.Info, NoDroneLine))).Append('\n');
                lines--;
            }
            // Only the newest entries are shown, oldest first; a null log shows none.
            foreach (var entry in TakeLast(log, lines))
                builder.Append(FormatEntry(entry, showTags)).Append('\n');
            if (!monitor)
                builder.Append('\n');
            builder.Append(Prompt);
            return builder.ToString();
        }

        /// <summary>
        /// One line of the screen header, naming the drone, who holds its lock and
        /// the drone's status. <c>droneId</c> 0 means no drone at all.
        /// </summary>
        public static string FormatHeader(int droneId, string lockText, string status)
        {
            if (droneId == 0)
                return "LCDRONE  -  NO DRONE";
            // Lock and status text are escaped since the lock text can carry a player's name; e.g.
            // drone 2, yours and idle give LCDRONE  -  DRONE 2 (yours)  |  idle.
            return $"LCDRONE  -  DRONE {droneId} ({Escape(lockText)})  |  {Escape(status)}";
        }

        /// <summary>Who holds a drone's lock: nobody, us or a remote player.</summary>
        public static string FormatLock(bool locked, bool mine, string holderName)
        {
            if (!locked)
                return "free";
            // holderName is joined as is; FormatHeader escapes the whole lock text when it shows
            // it.
            return mine ? "yours" : "locked by " + holderName;
        }

        /// <summary>A drone's status: the running behavior or idle.</summary>
        public static string FormatStatus(string activeBehaviorName)
        {
            // Null and empty both read as idle.
            if (!string.IsNullOrEmpty(activeBehaviorName))
                return "running '" + activeBehaviorName + "'";
            return "idle";
        }

        /// <summary>
        /// One line of the drone roster: id, status, hull health, reset charges
        /// (omitted when unknown) and who holds the lock. A disabled drone reads
        /// as DISABLED instead of its status.
        /// </summary>
        public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
            int health, int maxHealth, int resetCharges, bool disabled,
            int maxResetCharges = 3)
            => FormatDroneListLine(droneId, activeBehaviorName, lockText, health, maxHealth, (int?)resetCharges,
                disabled, maxResetCharges);

        /// <summary>As above, omitting reset charges.</summary>
        public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
            int health, int maxHealth, bool disabled)
            => FormatDroneListLine(droneId, activeBehaviorName, lockText, health, maxHealth, null, disabled, 3);

        private static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText,
            int health, int maxHealth, int? resetCharges, bool disabled,
            int maxResetCharges)
        {
            // The disabled flag replaces the status text entirely. Example: drone 3, no behaviour,
            // 80 of 100 HP, 2 of 3 charges and free reads Drone 3: idle, 80/100 HP, 2/3 charges,
            // free; with resetCharges null the charges part is left out.
            string status = disabled ? "DISABLED" : FormatStatus(activeBehaviorName);
            string charges = resetCharges.HasValue
                ? $"{resetCharges.Value}/{maxResetCharges} charges, "
                : "";
            return $"Drone {droneId}: {status}, {health}/{maxHealth} HP, {charges}{lockText}";
        }

        public static string FormatDroneListLine(int droneId, string activeBehaviorName, string lockText)
        {
            // Shortest roster form: status and lock only, with no health or charges.
            return $"Drone {droneId}: {FormatStatus(activeBehaviorName)}, {lockText}";
        }

        /// <summary>
        /// One entry of the log, with its text escaped and, when tags are shown
        /// and the entry is not local, the drone tagged at the front.
        /// </summary>
        public static string FormatEntry(DroneLogViewEntry entry, bool showTags)
        {
            string text = FormatLine(entry.Line);
            // Non-local entries in a tagged view get the drone id in brackets, e.g. [2] before the
            // coloured text; local entries keep the bare text.
            if (showTags && !entry.IsLocal)
                return $"[{entry.DroneId}] {text}";
            return text;
        }

        // Escapes the line's text and wraps it in its kind's colour, if it has one.
        public static string FormatLine(DroneLogLine line)
        {
            // Escaping comes before the colour tag is added, so the tag stays live while a < in
            // the text cannot open one.
            string text = Escape(line.Text);
            string color = GetColor(line.Kind);
            return color != null ? $"<color={color}>{text}</color>" : text;
        }

        /// <summary>The rich-text colour for a log kind, or null where the kind is plain.</summary>
        public static string GetColor(DroneLogKind kind)
        {
            // Failures, rejections and errors share ErrorColor; interruptions, stops and warnings
            // share StoppedColor; Info and any unlisted kind stay uncoloured.
            switch (kind)
            {
                case DroneLogKind.Failed:
                case DroneLogKind.Rejected:
                case DroneLogKind.Error:
                    return ErrorColor;
                case DroneLogKind.Done:
                    return DoneColor;
                case DroneLogKind.Interrupted:
                case DroneLogKind.Stopped:
                case DroneLogKind.Warning:
                    return StoppedColor;
                case DroneLogKind.Command:
                    return CommandColor;
                default:
                    return null;
            }
        }

        // TMP rich text treats `<` as a tag opener, so each one is wrapped in
        // noparse; a backslash gets a zero-width space after it so it cannot act
        // on the character that follows.
        public static string Escape(string text)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(text))
                return "";
            // For example a<b becomes a<noparse><</noparse>b, and each backslash is followed by
            // U+200B.
            return text.Replace("\\", "\\\u200B").Replace("<", "<noparse><</noparse>");
        }

        /// <summary>
        /// The last <c>textAdded</c> characters of the screen text (all of it when it
        /// is shorter), or an empty string when nothing was added.
        /// </summary>
        public static string GetTypedText(string screenText, int textAdded)
        {
            if (string.IsNullOrEmpty(screenText) || textAdded <= 0)
                return "";
            // textAdded is clamped to the text length; with 10 characters of screen text,
            // textAdded 3 returns the last 3 and textAdded 25 returns all 10.
            int added = Math.Min(textAdded, screenText.Length);
            return screenText.Substring(screenText.Length - added);
        }

        /// <summary>
        /// Builds the drone screen's help listing: the command syntax from each
        /// command, the note lines and a points-at-more-detail line (the debug
        /// commands only when some are registered).
        /// </summary>
        public static DroneLogLine[] FormatHelp(IEnumerable<DroneCommand> commands)
        {
            DroneCommand[] commandSet = (commands ?? Array.Empty<DroneCommand>()).ToArray();
            // Debug-only commands stay out of the main listing and only decide which closing line
            // is shown.
            DroneCommand[] normal = commandSet.Where(c => !c.DebugOnly).ToArray();
            var lines = FormatHelpLines(normal).ToList();
            DroneCommand stop = normal.FirstOrDefault(c => c.Name == "stop");
            DroneCommand status = normal.FirstOrDefault(c => c.Name == "status");
            int stopLine = stop == null ? -1 : lines.IndexOf(FormatHelpLine(stop));
            int statusLine = status == null ? -1 : lines.IndexOf(FormatHelpLine(status));
            // When both stop and status are listed they merge into one line at stop's position,
            // and status's own line is removed. If the yes/no answer line was present it is
            // removed and folded into the merged line too.
            if (stopLine >= 0 && statusLine >= 0)
            {
                bool hadYesNo = lines.Remove("yes/y, no/n - Answer the drone's question.");
                lines[lines.IndexOf(FormatHelpLine(stop))] = hadYesNo ? StopStatusAnswerHelpLine : StopStatusHelpLine;
                lines.Remove(FormatHelpLine(status));
            }
            // The combined movement hint is added only when a go to ship command exists and the
            // hint is not already listed. It goes after the last line of a command whose name
            // starts with go, or at the end when there is none.
            if (normal.Any(c => c.Name == "go to ship") && !lines.Contains("forward/backward <m>, turn <deg>; goto = go to."))
            {
                int movementLine = lines.FindLastIndex(line => normal.Any(c => IsMovement(c) && FormatHelpLine(c) == line));
                lines.Insert(movementLine >= 0 ? movementLine + 1 : lines.Count, "forward/backward <m>, turn <deg>; goto = go to.");
            }
            // The select line and then the release line always close the command list, in that
            // order.
            lines.Add(SelectHelpLine);
            // The upgrade and module shop lines fold into the release line.
            bool hadUpgrades = lines.Remove("upgrades / upgrade <name> - Buy stat upgrades.");
            bool hadModules = lines.Remove("modules / module <verb> <name> - Fit modules.");
            lines.Add(hadUpgrades && hadModules
                ? "release - Unlock; help upgrade/module - Shops."
                : hadUpgrades
                    ? "release - Unlock; help upgrade - Upgrade shop."
                    : hadModules
                        ? "release - Unlock; help module - Module bay."
                        : "release - Unlock the selected drone.");

            var result = new List<DroneLogLine> { Info("Drone commands:") };
            result.AddRange(lines.Select(Info));
            // The closing pointer mentions help debug only when the input held at least one
            // debug-only command.
            bool hasDebug = commandSet.Any(c => c.DebugOnly);
            result.Add(Info(hasDebug ? "help screen/debug - More; exit/back leaves." : "help screen - More; exit/back leaves."));
            return result.ToArray();
        }

        /// <summary>The drone screen's help listing: drone commands plus its own.</summary>
        public static DroneLogLine[] FormatScreenHelp(bool station = false)
        {
            // station only changes the wording of the switch and focus lines; every other line is
            // the same either way.
            DroneLogLine[] screenCommands =
            {
                Info("view monitor - Show or hide the map."),
                Info(station ? "switch [name] - Switch this station's map." : "switch [name] - Switch the ship monitor."),
                Info("focus - Focus the drone on the " + (station ? "map" : "monitor") + "."),
                Info("floor [n] - Cycle floors or show floor n."),
                Info("Arrows pan. Floor keys use the Map config."),
                Info("outlines [on|off] - Show or hide room outlines."),
            };
            var lines = new List<DroneLogLine>
            {
                Info("Screen commands:"),
                Info("select <n|d<n>> - Lock drone n and show it."),
                Info("drones (list) - List the drones.")
            };
            lines.AddRange(screenCommands);
            lines.Add(Info("help - Show the drone commands."));
            lines.Add(Info("help upgrade - Explain the upgrade shop."));
            lines.Add(Info("help module - Explain the module bay."));
            lines.Add(Info("exit - Leave this screen (or back)."));
            return lines.ToArray();
        }

        /// <summary>The upgrade shop's help explanation (from UpgradeText, which also backs help upgrade).</summary>
        public static DroneLogLine[] FormatUpgradeHelp()
            => LCDrone.Core.Upgrades.UpgradeText.FormatHelp().Select(Info).ToArray();

        /// <summary>The module bay's help explanation (from ModuleText, which backs help module).</summary>
        public static DroneLogLine[] FormatModuleHelp()
            => LCDrone.Core.Modules.ModuleText.FormatHelp().Select(Info).ToArray();

        public static DroneLogLine[] FormatDebugHelp(IEnumerable<DroneCommand> commands)
        {
            // Only debug-only commands are listed; with none, a single notice line is returned
            // instead of a bare header.
            DroneCommand[] debugCommands = (commands ?? Array.Empty<DroneCommand>()).Where(c => c.DebugOnly).ToArray();
            if (debugCommands.Length == 0)
                return new[] { Info("There are no debug commands in this build.") };

            var lines = new List<DroneLogLine> { Info("Debug commands:") };
            lines.AddRange(FormatHelpLines(debugCommands).Select(Info));
            return lines.ToArray();
        }

        /// <summary>
        /// A command's own HelpLine wins; otherwise syntax and help are joined, e.g. syntax stop
        /// and help Cancel give stop - Cancel.
        /// </summary>
        public static string FormatHelpLine(DroneCommand command) => command.HelpLine ?? command.Syntax + " - " + command.Help;

        /// <summary>
        /// Distinct keeps the first occurrence of each line in input order, so commands sharing one
        /// help line show it once.
        /// </summary>
        public static string[] FormatHelpLines(IEnumerable<DroneCommand> commands)
            => (commands ?? Array.Empty<DroneCommand>()).Select(FormatHelpLine).Distinct().ToArray();

        private static bool IsMovement(DroneCommand command)
            => command.Name.StartsWith("go ", StringComparison.Ordinal);

        private static DroneLogLine Info(string text) => new DroneLogLine(DroneLogKind.Info, text);

        private static IEnumerable<DroneLogViewEntry> TakeLast(IEnumerable<DroneLogViewEntry> entries, int count)
        {
            var array = entries.ToArray();
            // A negative count is treated as zero, and a count above the length returns every
            // entry; e.g. 20 entries with count 14 skip the first 6.
            return array.Skip(Math.Max(0, array.Length - Math.Max(0, count)));
        }
    }
}
