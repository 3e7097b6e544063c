using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.TerminalScreen;
using LCDrone.Drone;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.UI;

namespace LCDrone.TerminalScreen;

/// <summary>
///     Owns the drone control screen shown on the terminal or on a command station.
///
///     Lines typed into the terminal's command input, or into a command station, are handled here.
///     The drone log is drawn into the terminal's text and refreshes as new lines arrive.
///     The screen's page lives on its own node template.
/// </summary>
internal static class DroneScreen
{
    /// <summary>
    /// Used as the screen node's maxCharactersToType.
    /// </summary>
    internal const int MaxCharactersToType = 64;
    /// <summary>
    /// The number of frames, after the first write, in which the scroll position is written again.
    /// </summary>
    private const int ScrollFrames = 5;

    // The terminal's scrollbar: 0 is the bottom (newest line), 1 the top.
    private const float ScrollBottom = 0f;

    private const float ScrollTop = 1f;
    /// <summary>
    /// Scrollbar values above this count as scrolled up in the history.
    /// </summary>
    private const float ScrolledUpThreshold = 0.05f;
    // The terminal.terminalNodes.specialNodes slot holding what "help" shows: the terminal's real help text.
    private const int HelpNodeIndex = 13;
    // The terminal's keyword pair whose result shows the ship's monitor.
    private const string ViewVerb = "view";
    private const string MonitorNoun = "monitor";

    private static Terminal activeTerminal;
    private static CommandStationView activeStation;


    /// <summary>The terminal whose "drone" command result is about to be shown, so that the screen can take
    /// its place.</summary>
    private static Terminal pendingTerminal;

    private static TerminalNode screenNode;
    private static TerminalNode monitorNode;

    // While >0 redraws are deferred so a handled command produces one redraw instead of one per log line.
    private static int batchDepth;
    private static bool redrawPending;
    private static bool redrawPendingScrolls;
    private static AccessTools.FieldRef<Terminal, Coroutine> scrollCoroutineRef;
    private static bool scrollCoroutineRefFailed;

    /// <summary>The drone the controls act on, for typed commands and the screen's header.</summary>
    internal static DroneController CurrentDrone => DroneSelection.Current;

    /// <summary>Where the drone's voice is heard from: the command station's audio anchor when one is in use,
    /// otherwise the terminal while it is in use. Null otherwise.</summary>
    internal static Transform AudioAnchor
    {
        get
        {
            // A station's audio anchor takes priority over the terminal.
            if (activeStation?.AudioAnchor is { } stationAnchor)
            {
                return stationAnchor;
            }

            return activeTerminal != null && activeTerminal.terminalInUse
                ? activeTerminal.transform
                : null;
        }
    }

    /// <summary>Whether the drone screen is shown on a command station display rather than the terminal.</summary>
    internal static bool IsUsingStation => activeStation != null;

    internal static void CloseStation()
    {
        activeStation?.RequestClose();
    }

    internal static void EnterStation(CommandStationView view)
    {
        activeStation = view;
        Subscribe();
        Redraw(true);
    }

    internal static void LeaveStation(CommandStationView view)
    {
        // A station that isn't the active one closing leaves the current screen untouched.
        if (activeStation != view)
        {
            return;
        }

        activeStation = null;
        Close("command station closed");
    }

    internal static void SubmitStation(CommandStationView view, string line)
    {
        // Lines from a station that isn't the active one are dropped.
        if (activeStation == view)
        {
            SubmitLine(null, line);
        }
    }

    internal static bool IsActive(Terminal terminal)
    {
        // Unity's == makes this false once the terminal has been destroyed.
        return activeTerminal != null && activeTerminal == terminal;
    }

    /// <summary>A command was typed. Only the terminal's "drone" verb is of interest here: its result node
    /// is about to be loaded, which this view needs to replace.</summary>
    internal static void OnDroneCommand(Terminal terminal, TerminalNode node)
    {
        // Consumed by the next OnNodeLoaded for the same terminal.
        pendingTerminal = terminal;
    }

    /// <summary>A terminal node is about to be shown.</summary>
    internal static void OnNodeLoaded(Terminal terminal, TerminalNode node)
    {
        if (pendingTerminal != null && pendingTerminal == terminal)
        {
            // The drone command's own result node is replaced by the screen.
            if (DroneTerminalCommand.ResultNode == null || node == DroneTerminalCommand.ResultNode)
            {
                pendingTerminal = null;
                Enter(terminal);
                return;
            }
        }

        // Some other command or node is taking over the terminal, including this view's own help page on exit.
        if (IsActive(terminal) && terminal.currentNode != screenNode)
        {
            Close("another terminal node was loaded");
        }
    }

    /// <summary>The terminal was left by some other route, e.g. the ESC key or the terminal being destroyed.</summary>
    internal static void Leave(Terminal terminal, string reason)
    {
        bool showing = ReferenceEquals(activeTerminal, terminal) || ReferenceEquals(pendingTerminal, terminal);
        // ReferenceEquals compares plain references, so it still matches a terminal Unity has
        // already destroyed. The second test uses Unity's overloaded ==: a field that holds a
        // reference but compares equal to null is a destroyed terminal, and the screen is closed
        // even when it isn't the terminal passed in.
        bool destroyed = activeTerminal is not null && activeTerminal == null ||
                         pendingTerminal is not null && pendingTerminal == null;
        if (showing || destroyed)
        {
            Close(reason);
        }
    }

    /// <summary>ENTER in the terminal's command input.</summary>
    internal static void Submit(Terminal terminal)
    {
        if (!terminal.terminalInUse)
        {
            return;
        }

        // Nothing typed: just take back focus.
        if (terminal.textAdded == 0)
        {
            Focus(terminal);
            return;
        }

        // This must be read before textAdded is cleared below.
        string typed = DroneScreenText.GetTypedText(terminal.screenText.text, terminal.textAdded);

        // Consumed before the command runs, so the redraw doesn't carry the typed line over.
        terminal.textAdded = 0;
        SubmitLine(terminal, typed);
        Focus(terminal);
    }

    /// <summary>A line was typed on the terminal or a command station: handles it, with a single redraw at the
    /// end.</summary>
    private static void SubmitLine(Terminal terminal, string typed)
    {
        // Batch the redraws so the command and its output appear in one go.
        batchDepth++;
        // The finally runs even if HandleLine throws, so the count always returns to zero. Only
        // the outermost batch redraws; nested batches just keep the pending flags.
        try
        {
            // The screen is redrawn even when the command logs nothing, e.g. an ignored line. That
            // redraw is what removes the typed line, because textAdded was already reset.
            RequestRedraw(true);
            HandleLine(terminal, typed);
        }
        finally
        {
            batchDepth--;
            if (batchDepth == 0 && redrawPending)
            {
                Redraw(redrawPendingScrolls);
            }
        }
    }

    /// <summary>
    ///     Jumps the terminal's scrolling back to the newest line and holds it there for a few frames,
    ///     since the terminal itself keeps rewriting its scrollbar.
    /// </summary>
    internal static void ScrollToBottom(Terminal terminal)
    {
        ScrollTo(terminal, ScrollBottom);
    }

    private static void HandleLine(Terminal terminal, string typed)
    {
        DroneScreenInputKind kind = DroneScreenInput.Classify(typed, out string restOfLine, out string[] args);

        // "module help" is sent to the drone like any other command.
        if (kind == DroneScreenInputKind.HelpModule)
        {
            kind = DroneScreenInputKind.Command;
            restOfLine = "module help";
        }

        switch (kind)
        {
            case DroneScreenInputKind.Ignore:
                return;
            case DroneScreenInputKind.Exit:
                if (terminal != null)
                {
                    Exit(terminal);
                }
                else
                {
                    activeStation?.RequestClose();
                }

                return;
        }

        // Command and ToDrone lines are not echoed here. They are echoed below only when they
        // can't be delivered; otherwise they go to the drone as typed.
        if (kind is not (DroneScreenInputKind.Command or DroneScreenInputKind.ToDrone))
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + restOfLine);
        }

        // Lines from a command station come without a terminal.
        bool hasNoTerminal = terminal == null;

        // Command station: its own map answers these.
        if (hasNoTerminal && kind is (DroneScreenInputKind.Monitor or DroneScreenInputKind.Floor
                or DroneScreenInputKind.Switch or DroneScreenInputKind.Focus))
        {
            HandleStationMap(kind, args);
            return;
        }

        switch (kind)
        {
            case DroneScreenInputKind.Help:
                AddLocalLines(DroneScreenText.FormatHelp(DroneCommandCatalog.BuiltIn));
                return;
            case DroneScreenInputKind.HelpDebug:
                AddLocalLines(DroneScreenText.FormatDebugHelp(DroneCommandCatalog.BuiltIn));
                return;
            case DroneScreenInputKind.HelpScreen:
                AddLocalLines(DroneScreenText.FormatScreenHelp(hasNoTerminal));
                return;
            case DroneScreenInputKind.HelpUpgrade:
                AddLocalLines(DroneScreenText.FormatUpgradeHelp());
                return;
            case DroneScreenInputKind.Drones:
                ListDrones(args);
                return;
            case DroneScreenInputKind.Select:
                // On a command station, its map follows the new selection.
                if (Select(args, !hasNoTerminal) && hasNoTerminal)
                {
                    activeStation?.Monitor?.FollowSelectedDrone();
                }

                return;
            case DroneScreenInputKind.Release:
                Release(args);
                return;
            case DroneScreenInputKind.Monitor:
                // Show / hide terminal view of ship map
                ToggleMonitor(terminal);
                return;
            case DroneScreenInputKind.Floor:
                // Change floor on ship map
                SelectFloor(args);
                return;
            case DroneScreenInputKind.Outlines:
                // Change displayed room outlines on ship map
                SetOutlines(args);
                return;
            case DroneScreenInputKind.Switch:
                // Change where the ship monitor is pointed.
                SwitchMonitor(args);
                return;
            case DroneScreenInputKind.Focus:
                // Point the ship monitor at the selected drone.
                FocusMonitor(args);
                return;
            case DroneScreenInputKind.ToDrone:
                SendToDrone(restOfLine, hasNoTerminal);
                return;
            default:
                DroneController target = CurrentDrone;

                // allow for using fleet commands without a selected drone
                if (target == null && DroneScreenInput.IsFleetCommand(restOfLine))
                {
                    // Without a selection, a fleet command goes to the drone with the lowest id;
                    // null entries are skipped.
                    target = DroneRegistry.All
                        .Where(candidate => candidate != null)
                        .OrderBy(candidate => candidate.DroneId)
                        .FirstOrDefault();
                }

                if (target == null)
                {
                    AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + restOfLine);
                    AddLocalLine(DroneLogKind.Error, "There is no drone to send that to.");
                    return;
                }

                target.SubmitCommand(restOfLine, hasNoTerminal);
                return;
        }
    }

    /// <summary>
    ///     Sends a line straight to a numbered drone without selecting it first, written as "d&lt;n&gt; &lt;command&gt;"
    ///     or "drone &lt;n&gt; &lt;command&gt;".
    /// </summary>
    private static void SendToDrone(string line, bool fromCommandStation)
    {
        if (!DroneScreenInput.TryParseDronePrefix(line, out int droneId, out string command))
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);
            AddLocalLine(DroneLogKind.Error, "Usage: d<n> <command> (or drone <n> <command>)");
            return;
        }

        if (!DroneRegistry.TryGet(droneId, out DroneController drone) || drone == null)
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);
            AddLocalLine(DroneLogKind.Error, "There is no drone " + droneId + ".");
            return;
        }

        drone.SubmitCommand(command, fromCommandStation);
    }

    private static void ToggleMonitor(Terminal terminal)
    {
        TerminalNode node = GetMonitorNode(terminal);
        if (node == null || node.displayTexture == null)
        {
            AddLocalLine(DroneLogKind.Error, "Couldn't find the monitor view.");
            return;
        }

        // This must be read before LoadTerminalImage, which toggles the image.
        bool wasShown = IsMonitorShown(terminal);

        // LoadTerminalImage with a node carrying a texture is the terminal's own monitor path: it shows the
        // image persistently; running it again toggles it off.
        terminal.LoadTerminalImage(node);

        // The persistent image only materialises while the ship is landed.
        if (!wasShown && !IsMonitorShown(terminal))
        {
            AddLocalLine(DroneLogKind.Info, "The map only works while the ship is landed.");
            return;
        }

        RequestRedraw(true);
    }

    private static void SetOutlines(string[] args)
    {
        ConfigEntry<bool> outlines = Plugin.BoundConfig.ShowRoomOutlines;
        if (!DroneScreenInput.TryParseOutlinesArgs(args, outlines.Value, out bool enabled))
        {
            AddLocalLine(DroneLogKind.Error,
                "Usage: outlines [on|off] - show or hide the room outlines on the map.");
            return;
        }

        outlines.Value = enabled;
        AddLocalLine(DroneLogKind.Info,
            enabled ? "Room outlines shown." : "Room outlines hidden.");
    }

    private static void SelectFloor(string[] args)
    {
        if (!TryParseFloorArgs(args, out int floorNumber))
        {
            return;
        }

        bool success = floorNumber < 0
            ? MapLabels.TryCycleFloor(out string message)
            : MapLabels.TrySelectFloor(floorNumber, out message);
        AddLocalLine(success ? DroneLogKind.Info : DroneLogKind.Error, message);
    }

    private static bool TryParseFloorArgs(string[] args, out int floorNumber)
    {
        // With no arguments TryParse never runs, so this -1 is what reaches the caller. Any
        // negative value means "cycle" to SelectFloor and HandleStationMap.
        floorNumber = -1;

        // No argument cycles to the next floor, a floor number selects that floor.
        if (args.Length == 0 || args.Length == 1 &&
            int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out floorNumber))
        {
            return true;
        }
        else
        {
            AddLocalLine(DroneLogKind.Error, "Usage: floor [n] - cycle floors or select floor n.");
            return false;
        }
    }

    // Command station only: its own map, which is separate from the ship's monitor.
    private static void HandleStationMap(DroneScreenInputKind kind, string[] args)
    {
        StationMonitor monitor = activeStation?.Monitor;
        if (activeStation == null || monitor == null)
        {
            AddLocalLine(DroneLogKind.Error, "This station's map isn't available.");
            return;
        }

        switch (kind)
        {
            case DroneScreenInputKind.Monitor:
                activeStation.ToggleMap(out bool shown);
                AddLocalLine(DroneLogKind.Info, shown ? "Map shown." : "Map hidden.");
                break;
            case DroneScreenInputKind.Floor:
                if (!TryParseFloorArgs(args, out int floorNumber))
                {
                    return;
                }

                bool success = floorNumber < 0
                    ? monitor.Floor.TryCycle(monitor.TargetPosition, out string message)
                    : monitor.Floor.TrySelect(floorNumber, out message);
                AddLocalLine(success ? DroneLogKind.Info : DroneLogKind.Error, message);
                break;
            case DroneScreenInputKind.Switch:
                string target;

                if (args.Length == 0)
                {
                    target = monitor.SwitchNext();
                }
                else
                {
                    // Matched against the ship monitor's target names, so the same names work here.
                    string name = string.Join(" ", args);
                    ManualCameraRenderer cameras = StartOfRound.Instance != null
                        ? StartOfRound.Instance.mapScreen
                        : null;
                    // Names are resolved against the ship monitor's target list, so the station
                    // uses the same index as the ship monitor.
                    int targetIndex = cameras != null ? FindMonitorTarget(cameras, name) : -1;
                    if (targetIndex < 0)
                    {
                        AddLocalLine(DroneLogKind.Error, "There is no monitor target '" + name + "'.");
                        return;
                    }

                    target = monitor.SwitchTo(targetIndex);
                }

                AddLocalLine(target != null ? DroneLogKind.Info : DroneLogKind.Error, target != null ? "The map shows " + target + "." : "There is nothing to show on the map.");

                break;
            case DroneScreenInputKind.Focus:
                if (args.Length != 0)
                {
                    AddLocalLine(DroneLogKind.Error, "'focus' takes no arguments.");
                    return;
                }

                DroneController drone = CurrentDrone;
                if (drone == null)
                {
                    AddLocalLine(DroneLogKind.Error, "There is no drone to focus.");
                    return;
                }

                monitor.FollowSelectedDrone();
                AddLocalLine(DroneLogKind.Info, "Focused the map on Drone " + drone.DroneId + ".");
                break;
        }
    }

    /// <summary>
    ///     Points the ship's monitor at its next radar target, or at the target named.
    /// </summary>
    private static void SwitchMonitor(string[] args)
    {
        ManualCameraRenderer monitor = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        if (monitor == null || monitor.radarTargets == null || monitor.radarTargets.Count == 0)
        {
            AddLocalLine(DroneLogKind.Error, "The ship monitor isn't available.");
            return;
        }

        if (args.Length == 0)
        {
            // The floor choice is reset, so the map starts at the new target's own floor.
            MapLabels.ResetFloorSelection();
            monitor.SwitchRadarTargetForward(true);
            return;
        }

        string name = string.Join(" ", args);
        int targetIndex = FindMonitorTarget(monitor, name);
        if (targetIndex < 0)
        {
            AddLocalLine(DroneLogKind.Error, "There is no monitor target '" + name + "'.");
            return;
        }

        MapLabels.ResetFloorSelection();
        monitor.SwitchRadarTargetAndSync(targetIndex);
    }

    private static int FindMonitorTarget(ManualCameraRenderer monitor, string name)
    {
        if (monitor.radarTargets == null)
        {
            return -1;
        }

        // Null targets keep a null name, so the indices stay aligned with radarTargets.
        string[] targetNames = monitor.radarTargets.Select(target => target != null ? target.name : null).ToArray();

        // Drone ids are resolved through the registry. An unknown or null drone gives -1, meaning
        // not found.
        return MonitorTargets.Find(targetNames, name, droneId =>
            DroneRegistry.TryGet(droneId, out DroneController drone) && drone != null ? drone.FindRadarTargetIndex(monitor) : -1);
    }

    private static void FocusMonitor(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'focus' takes no arguments.");
            return;
        }

        DroneController drone = CurrentDrone;
        if (drone == null)
        {
            AddLocalLine(DroneLogKind.Error, "There is no drone to focus.");
            return;
        }

        ManualCameraRenderer monitor = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
        if (monitor == null || monitor.radarTargets == null || monitor.radarTargets.Count == 0)
        {
            AddLocalLine(DroneLogKind.Error, "The ship monitor isn't available.");
            return;
        }

        int targetIndex = drone.FindRadarTargetIndex(monitor);
        if (targetIndex < 0)
        {
            AddLocalLine(DroneLogKind.Error, "Drone " + drone.DroneId + " isn't on the ship monitor.");
            return;
        }

        MapLabels.ResetFloorSelection();
        monitor.SwitchRadarTargetAndSync(targetIndex);
        AddLocalLine(DroneLogKind.Info, "Focused the ship monitor on Drone " + drone.DroneId + ".");
    }

    private static bool IsMonitorShown(Terminal terminal)
    {
        return terminal.displayingPersistentImage != null && terminal.terminalImage != null &&
               terminal.terminalImage.enabled;
    }

    /// <summary>Finds the terminal's own "view monitor" result node - the path that LoadTerminalImage takes - by
    /// searching the terminal's keyword tree.</summary>
    private static TerminalNode GetMonitorNode(Terminal terminal)
    {
        // The node is cached in a static field and shared by every terminal; the first match found
        // is kept.
        if (monitorNode != null)
        {
            return monitorNode;
        }

        TerminalKeyword[] keywords = terminal.terminalNodes != null
            ? terminal.terminalNodes.allKeywords
            : null;
        if (keywords == null)
        {
            return null;
        }

        foreach (TerminalKeyword keyword in keywords)
        {
            if (keyword == null || !keyword.isVerb || keyword.word != ViewVerb ||
                keyword.compatibleNouns == null)
            {
                continue;
            }

            foreach (CompatibleNoun noun in keyword.compatibleNouns)
            {
                if (noun != null && noun.noun != null && noun.noun.word == MonitorNoun &&
                    noun.result != null)
                {
                    monitorNode = noun.result;
                    return monitorNode;
                }
            }
        }

        return null;
    }

    private static void HideMonitor(Terminal terminal)
    {
        var persistentImage = terminal.displayingPersistentImage;
        if (persistentImage == null)
        {
            return;
        }

        terminal.displayingPersistentImage = null;
        // The image is disabled only while it still shows the persistent texture, so another image
        // in that slot is left alone.
        if (terminal.terminalImage != null && terminal.terminalImage.texture == persistentImage)
        {
            terminal.terminalImage.enabled = false;
        }
    }

    private static void ListDrones(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'drones' takes no arguments.");
            return;
        }

        // Null entries are dropped, and the list is shown in ascending id order.
        DroneController[] drones = DroneRegistry.All.Where(drone => drone != null)
            .OrderBy(drone => drone.DroneId).ToArray();

        if (drones.Length == 0)
        {
            AddLocalLine(DroneLogKind.Info, "No drones.");
            return;
        }

        foreach (DroneController drone in drones)
        {
            AddLocalLine(DroneLogKind.Info,
                DroneScreenText.FormatDroneListLine(drone.DroneId, drone.ActiveBehaviorName, GetLockText(drone),
                    drone.Health, drone.MaxHealth, drone.ResetCharges, drone.IsDisabled,
                    drone.MaxResetCharges));
        }
    }

    private static bool Select(string[] args, bool focusShipMonitor)
    {
        if (!DroneScreenInput.TryParseDroneNumber(args, out int droneId))
        {
            AddLocalLine(DroneLogKind.Error, "Usage: select <n|d<n>>");
            return false;
        }

        if (!DroneRegistry.TryGet(droneId, out DroneController drone) || drone == null)
        {
            AddLocalLine(DroneLogKind.Error, "There is no drone " + droneId + ".");
            return false;
        }

        // A manual selection always starts at the drone's own level, like picking one from the drone list.
        if (focusShipMonitor)
        {
            MapLabels.ResetFloorSelection();
        }

        drone.RequestSelect(focusShipMonitor);
        return true;
    }

    private static void Release(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'release' takes no arguments.");
            return;
        }

        // A drone locked by the local player takes priority over the current selection, even when
        // another drone is selected.
        DroneController drone = DroneRegistry.All
            .FirstOrDefault(candidate => candidate != null && candidate.IsLockedByLocalPlayer) ?? CurrentDrone;

        if (drone == null)
        {
            AddLocalLine(DroneLogKind.Info, "You don't control a drone.");
            return;
        }

        drone.RequestRelease();
    }

    private static void Enter(Terminal terminal)
    {
        if (screenNode == null)
        {
            screenNode = CreateScreenNode();
        }

        activeTerminal = terminal;
        // OnNodeLoaded compares currentNode with this node. Any other node loaded later closes the
        // screen.
        terminal.currentNode = screenNode;
        terminal.textAdded = 0;
        // Any image already showing is hidden, so the log isn't covered when the screen opens.
        if (terminal.terminalImage != null && terminal.terminalImage.enabled)
        {
            terminal.terminalImage.enabled = false;
            terminal.displayingPersistentImage = null;
        }

        Subscribe();
        Redraw(true);
    }

    private static void Exit(Terminal terminal)
    {
        // Close first; it also hides the map image.
        Close("exit");

        TerminalNode helpNode =
            terminal.terminalNodes != null && terminal.terminalNodes.specialNodes != null &&
            terminal.terminalNodes.specialNodes.Count > HelpNodeIndex
                ? terminal.terminalNodes.specialNodes[HelpNodeIndex]
                : null;
        if (helpNode != null)
        {
            // LoadNewNode leads back to OnNodeLoaded. Close has already cleared activeTerminal, so
            // that call finds nothing to close.
            terminal.LoadNewNode(helpNode);
        }
        else
        {
            // Shouldn't happen, but never leave a drone screen behind.
            Plugin.Logger.LogWarning("Couldn't find the terminal's help node, showing an empty screen.");
            const string empty = "\n\n\n";
            terminal.currentText = empty;
            terminal.screenText.text = empty;
            terminal.textAdded = 0;
        }

        // Show the new page from its top.
        ScrollTo(terminal, ScrollTop);
    }

    private static void Close(string reason)
    {
        Terminal terminal = activeTerminal;

        // Stop the drone's voice on this terminal.
        DroneAudio.CloseTerminal();

        if (terminal != null)
        {
            HideMonitor(terminal);
        }

        Unsubscribe();
        activeTerminal = null;
        pendingTerminal = null;
        // Clearing these stops SubmitLine's finally block from repainting the drone screen over
        // the page that Exit loads.
        redrawPending = false;
        redrawPendingScrolls = false;

        // AudioAnchor flows from the same fields cleared above, so no separate notification is needed.
    }

    private static void AddLocalLine(DroneLogKind kind, string text)
    {
        DroneLog.AddLocal(kind, text);
    }

    private static void AddLocalLines(DroneLogLine[] lines)
    {
        foreach (DroneLogLine line in lines)
        {
            AddLocalLine(line.Kind, line.Text);
        }
    }

    /// <summary>Redraws either now or, inside a command batch, at the end of the current command.</summary>
    private static void RequestRedraw(bool scroll)
    {
        if (batchDepth > 0)
        {
            redrawPending = true;
            redrawPendingScrolls |= scroll;
            return;
        }

        Redraw(scroll);
    }

    /// <summary>
    ///     Redraws the drone side of the screen, preserving anything already typed in the command input.
    ///     The text is set on the terminal's text and UI directly, which shows it without the terminal's
    ///     own page-change animation; when scrolled up in the history the view is left where it is.
    /// </summary>
    private static void Redraw(bool scroll)
    {
        redrawPending = false;
        redrawPendingScrolls = false;

        // A station in use takes precedence over the terminal for drawing.
        if (activeStation != null)
        {
            activeStation.Render(Compose(false), scroll);
            return;
        }

        Terminal terminal = activeTerminal;
        if (terminal is null)
        {
            return;
        }

        // `is null` above catches a field that was never set; this catches a terminal Unity has
        // destroyed while the field still points at it. Close clears the field, so later redraws
        // stop at the first check.
        if (!terminal)
        {
            Close("the terminal is gone");
            return;
        }

        if (terminal.screenText == null)
        {
            return;
        }

        string composedText = Compose(IsMonitorShown(terminal));

        // The player's unsent input is the last textAdded characters of the screen text. It is
        // appended after the new content, and textAdded is set to its length so the terminal still
        // treats it as input.
        string typed = DroneScreenText.GetTypedText(terminal.screenText.text, terminal.textAdded);
        string text = composedText + typed;

        // Read before writing whether the player has scrolled up in the history.
        bool scrolledUp = terminal.scrollBarVertical != null &&
                          terminal.scrollBarVertical.value > ScrolledUpThreshold;

        terminal.textAdded = typed.Length;
        terminal.currentText = text;
        terminal.screenText.text = text;

        // Keep the newest line in view, unless deliberately scrolled up to read something, in which
        // case the view stays put while the history grows (new ones are appended below it).
        if (scroll || !scrolledUp)
        {
            ScrollToBottom(terminal);
        }
    }

    private static string Compose(bool monitor)
    {
        DroneController drone = CurrentDrone;

        // With no drone selected, the header gets id 0 and empty lock and status text.
        string header = drone == null
            ? DroneScreenText.FormatHeader(0, "", "")
            : DroneScreenText.FormatHeader(drone.DroneId, GetLockText(drone),
                $"{(drone.IsDisabled ? "disabled" : DroneScreenText.FormatStatus(drone.ActiveBehaviorName))} | {drone.Health}/{drone.MaxHealth} HP");

        // Only the last 14 log lines are shown.
        return DroneScreenText.Compose(header, DroneLog.GetLast(14), DroneRegistry.Count > 1, drone == null, monitor);
    }

    private static string GetLockText(DroneController drone)
    {
        return DroneScreenText.FormatLock(drone.IsLocked, drone.IsLockedByLocalPlayer, drone.LockHolderName);
    }

    private static void Focus(Terminal terminal)
    {
        if (terminal.screenText != null)
        {
            terminal.screenText.ActivateInputField();
            terminal.screenText.Select();
        }
    }

    private static void ScrollTo(Terminal terminal, float value)
    {
        if (terminal.scrollBarVertical == null)
        {
            return;
        }

        terminal.scrollBarVertical.value = value;

        AccessTools.FieldRef<Terminal, Coroutine> forceScrollbarCoroutine = GetScrollCoroutineRef();
        // StartCoroutine fails on an inactive or disabled behaviour. In that case only the single
        // write above happens.
        if (forceScrollbarCoroutine == null || !terminal.isActiveAndEnabled)
        {
            return;
        }

        // The terminal's own scroll coroutine is stopped and ours is stored in its field. The two
        // then don't fight over the scrollbar, and the terminal's own next stop call also stops
        // ours.
        if (forceScrollbarCoroutine(terminal) != null)
        {
            terminal.StopCoroutine(forceScrollbarCoroutine(terminal));
        }

        forceScrollbarCoroutine(terminal) = terminal.StartCoroutine(KeepScrolled(terminal, value));
    }

    /// <summary>
    ///     Writes the scroll position a few frames in a row (see
    ///     <see cref="ScrollToBottom" />).
    /// </summary>
    private static IEnumerator KeepScrolled(Terminal terminal, float value)
    {
        for (int i = 0; i < ScrollFrames; i++)
        {
            // Yielding first means the five writes land on the five frames after the immediate one
            // in ScrollTo. The terminal null check ends the loop if the terminal is destroyed in
            // between.
            yield return null;
            if (terminal == null || terminal.scrollBarVertical == null)
            {
                yield break;
            }

            terminal.scrollBarVertical.value = value;
        }
    }

    private static AccessTools.FieldRef<Terminal, Coroutine> GetScrollCoroutineRef()
    {
        if (scrollCoroutineRef == null && !scrollCoroutineRefFailed)
        {
            try
            {
                // FieldRefAccess throws when the private field isn't there. The failure flag means
                // the lookup is tried, and the warning logged, only once.
                scrollCoroutineRef = AccessTools.FieldRefAccess<Terminal, Coroutine>("forceScrollbarCoroutine");
            }
            catch (Exception exception)
            {
                scrollCoroutineRefFailed = true;
                Plugin.Logger.LogWarning(
                    $"Couldn't access the terminal's scroll coroutine, the drone screen may not stay scrolled down: {exception.Message}");
            }
        }

        return scrollCoroutineRef;
    }

    private static TerminalNode CreateScreenNode()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "LCDroneScreen";
        // HideAndDontSave keeps the node out of the hierarchy and unsaved, so it isn't unloaded
        // with a scene.
        node.hideFlags = HideFlags.HideAndDontSave;
        node.displayText = "";
        node.terminalEvent = "";
        node.creatureName = "";
        // The screen node starts from an empty page and offers no keyword options of its own.
        node.clearPreviousText = true;
        node.maxCharactersToType = MaxCharactersToType;
        node.acceptAnything = false;
        node.overrideOptions = false;
        node.terminalOptions = Array.Empty<CompatibleNoun>();
        return node;
    }

    /// <summary>The local player's name for echoed lines, or "You" when it isn't known.</summary>
    private static string GetLocalPlayerName()
    {
        GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;

        // A missing or whitespace-only username falls back to "You".
        return player != null && !string.IsNullOrWhiteSpace(player.playerUsername)
            ? player.playerUsername
            : "You";
    }

    private static void Subscribe()
    {
        // Unsubscribing first keeps each handler attached only once when Enter or EnterStation
        // runs again. Otherwise every log line would trigger one extra redraw per repeat.
        Unsubscribe();
        DroneLog.OnLine += OnLogLine;
        DroneLog.LinesChanged += OnLinesChanged;
        DroneController.StateChanged += OnDroneStateChanged;
        DroneRegistry.Registered += OnDroneCameOrWent;
        DroneRegistry.Unregistered += OnDroneCameOrWent;
        DroneSelection.Changed += OnLinesChanged;
    }

    private static void Unsubscribe()
    {
        DroneLog.OnLine -= OnLogLine;
        DroneLog.LinesChanged -= OnLinesChanged;
        DroneController.StateChanged -= OnDroneStateChanged;
        DroneRegistry.Registered -= OnDroneCameOrWent;
        DroneRegistry.Unregistered -= OnDroneCameOrWent;
        DroneSelection.Changed -= OnLinesChanged;
    }

    private static void OnLogLine(int droneId, DroneLogKind kind, string text)
    {
        // Log-driven redraws pass false, so a reader who has scrolled up keeps their place.
        RequestRedraw(false);
    }

    private static void OnLinesChanged()
    {
        RequestRedraw(false);
    }

    private static void OnDroneCameOrWent(int droneId)
    {
        RequestRedraw(false);
    }

    private static void OnDroneStateChanged(DroneController drone)
    {
        // State changes of drones other than the selected one don't redraw, since the header shows
        // only the selected drone.
        if (drone == CurrentDrone)
        {
            RequestRedraw(false);
        }
    }
}
