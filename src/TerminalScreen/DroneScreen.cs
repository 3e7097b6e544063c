/*
 * Runs a drone control screen on either a ship terminal or a command station view. Typed lines are
 * classified and then either handled here (help, drone list, select, release, map and monitor
 * controls) or forwarded to a drone controller. Static fields hold the shared state: the active
 * terminal or station, a terminal waiting for its result node to load, and the lazily built screen
 * and monitor nodes. Entering subscribes to log, selection, registry and drone-state events, and
 * each of these requests a redraw. Close unsubscribes and clears the state. While a submitted line
 * is being handled, redraws are batched so only one happens at the end.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LCDrone.Core;
using LCDrone.Core.Commands;
using LCDrone.Core.TerminalScreen;
using LCDrone.Drone;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LCDrone.TerminalScreen;

internal static class DroneScreen
{
    /// <summary>
    /// Becomes the screen node's maxCharactersToType in CreateScreenNode.
    /// </summary>
    internal const int MaxCharactersToType = 64;
    /// <summary>
    /// Number of frames KeepScrolled reapplies a requested scroll value after setting it.
    /// </summary>
    const int ScrollFrames = 5;
    /// <summary>
    /// Scrollbar values used here: 0 is the bottom of the log and 1 is the top.
    /// </summary>
    const float ScrollBottom = 0f;
    const float ScrollTop = 1f;
    /// <summary>
    /// A scrollbar value above 0.05 counts as the player having scrolled up, so background redraws
    /// leave their position alone.
    /// </summary>
    const float ScrolledUpThreshold = 0.05f;

    /// <summary>
    /// Index into the terminal's specialNodes that Exit loads; if the list is too short, Exit shows
    /// a blank screen instead.
    /// </summary>
    const int HelpNodeIndex = 13;
    /// <summary>
    /// Verb and noun pair that GetMonitorNode searches the terminal keywords for.
    /// </summary>
    const string ViewVerb = "view";
    const string MonitorNoun = "monitor";

    /// <summary>
    /// Terminal showing the drone screen, or null when closed. It is checked both by reference and
    /// by Unity's null test, because the terminal object can be destroyed while still referenced.
    /// </summary>
    static Terminal activeTerminal;
    /// <summary>
    /// Station view in use; while it is set, Redraw renders to it instead of any terminal.
    /// </summary>
    static CommandStationView activeStation;
    /// <summary>
    /// Set when the drone command runs and consumed in OnNodeLoaded once the matching node loads.
    /// </summary>
    static Terminal pendingTerminal;
    /// <summary>
    /// Built once, then reused for every entry; only its acceptAnything flag changes.
    /// </summary>
    static TerminalNode screenNode;
    /// <summary>
    /// First matching monitor node found, cached for later calls.
    /// </summary>
    static TerminalNode monitorNode;
    /// <summary>
    /// Nesting count of SubmitLine calls; while it is above zero, RequestRedraw only marks a redraw
    /// as pending.
    /// </summary>
    static int batchDepth;
    static bool redrawPending;
    /// <summary>
    /// OR-ed across batched requests, so one request that wanted scrolling makes the final redraw
    /// scroll.
    /// </summary>
    static bool redrawPendingScrolls;

    internal static DroneController CurrentDrone => DroneSelection.Current;

    /// <summary>
    /// Prefers the station's anchor, then the terminal's transform, but only while that terminal is
    /// in use; otherwise null.
    /// </summary>
    internal static Transform AudioAnchor => activeStation?.AudioAnchor ?? (activeTerminal != null && activeTerminal.terminalInUse ? activeTerminal.transform : null);

    internal static bool IsUsingStation => activeStation != null;

    internal static void CloseStation() => activeStation?.RequestClose();

    /// <summary>
    /// Subscribe unsubscribes first, so entering twice never doubles the handlers. The redraw goes
    /// to the station because activeStation is now set.
    /// </summary>
    internal static void EnterStation(CommandStationView view)
    {
        activeStation = view;
        Subscribe();
        Redraw(scroll: true);
    }

    /// <summary>
    /// Ignores a view that isn't the active one, so a stale station closing can't tear down the
    /// current screen.
    /// </summary>
    internal static void LeaveStation(CommandStationView view)
    {
        if (activeStation != view) return;
        activeStation = null;
        Close("command station closed");
    }

    /// <summary>
    /// A null terminal is what tells HandleLine the input came from a station.
    /// </summary>
    internal static void SubmitStation(CommandStationView view, string line)
    {
        if (activeStation == view) SubmitLine(null, line);
    }

    /// <summary>
    /// Called with a terminal for the ship monitor, or with null to drive the active station's map.
    /// Floor keys cycle floors; arrow keys pan.
    /// </summary>
    internal static void UpdateMonitorShortcuts(Terminal terminal)
    {
        var keyboard = Keyboard.current;
        var station = activeStation?.Monitor;
        if (keyboard == null || (terminal == null && station == null)) return;
        var floorUpKey = Plugin.BoundConfig.FloorUpKey.Value;
        var floorDownKey = Plugin.BoundConfig.FloorDownKey.Value;
        // Counts a held arrow as 1 unless it is bound as a floor key, so such a binding only
        // changes floors and never also pans.
        int PanKey(Key key) => key != floorUpKey && key != floorDownKey && keyboard[key].isPressed ? 1 : 0;
        var floorUp = WasFloorKeyPressed(keyboard, floorUpKey);
        var floorDown = WasFloorKeyPressed(keyboard, floorDownKey);
        // Pressing both floor keys, or neither, in the same frame does nothing.
        if (floorUp != floorDown)
        {
            var changed = terminal != null ? MapLabels.TryCycleFloor(out var status, floorUp) : station.Floor.TryCycle(station.TargetPosition, out status, floorUp);
            // On a terminal the status is logged only when the drone screen is open on it; a
            // station always logs it.
            if (terminal == null || IsActive(terminal)) AddLocalLine(changed ? DroneLogKind.Info : DroneLogKind.Error, status);
        }

        // A terminal pans only while nothing is typed.
        var canPan = terminal != null ? IsActive(terminal) && terminal.textAdded == 0 : activeStation.CanPanMap;
        if (!canPan || !keyboard.anyKey.isPressed) return;
        // For example, Right and Up held give (1, 1); Left and Right held together cancel to 0 on
        // x.
        var delta = new Vector2(PanKey(Key.RightArrow) - PanKey(Key.LeftArrow), PanKey(Key.UpArrow) - PanKey(Key.DownArrow));
        if (delta == Vector2.zero) return;
        // Passing Time.deltaTime makes the pan distance scale with frame time.
        if (terminal != null) ShipMonitorPan.Move(terminal, delta, Time.deltaTime);
        else station.Pan.Move(delta, Time.deltaTime);
    }

    static bool WasFloorKeyPressed(Keyboard keyboard, Key key)
    {
        // The key index is range-checked against None and the keyboard's key count before
        // indexing, so an unbound or out-of-range config value reads as not pressed.
        var index = (int)key;
        return index > (int)Key.None && index <= keyboard.allKeys.Count && keyboard[key]?.wasPressedThisFrame == true;
    }

    internal static bool IsActive(Terminal terminal) => activeTerminal != null && activeTerminal == terminal;

    /// <summary>
    /// Only records the terminal; the screen opens in OnNodeLoaded once the command's node has
    /// loaded.
    /// </summary>
    internal static void OnDroneCommand(Terminal terminal, TerminalNode node) => pendingTerminal = terminal;

    internal static void OnNodeLoaded(Terminal terminal, TerminalNode node)
    {
        // Enters when the pending terminal loads either the known result node or any node if none
        // is known.
        if (pendingTerminal != null && pendingTerminal == terminal &&
            (DroneTerminalCommand.ResultNode == null || node == DroneTerminalCommand.ResultNode))
        {
            pendingTerminal = null;
            Enter(terminal);
            return;
        }

        // Any other node replacing the screen node on the active terminal closes the screen.
        if (IsActive(terminal) && terminal.currentNode != screenNode) Close("another terminal node was loaded");
    }

    internal static void Leave(Terminal terminal, string reason)
    {
        // The object casts compare plain references, so a destroyed terminal still matches. A
        // stored terminal that Unity reports as destroyed also forces a close, whichever terminal
        // is leaving.
        if ((object)activeTerminal == terminal || (object)pendingTerminal == terminal ||
            ((object)activeTerminal != null && !activeTerminal) || ((object)pendingTerminal != null && !pendingTerminal)) Close(reason);
    }

    internal static void Submit(Terminal terminal)
    {
        if (!terminal.terminalInUse) return;
        // With nothing typed, submitting only refocuses the input.
        if (terminal.textAdded == 0) { Focus(terminal); return; }
        var typed = DroneScreenText.GetTypedText(terminal.screenText.text, terminal.textAdded);
        // Reset before handling so the redraw inside SubmitLine reads a zero typed length and does
        // not carry the submitted text forward.
        terminal.textAdded = 0;
        SubmitLine(terminal, typed);
        Focus(terminal);
    }

    static void SubmitLine(Terminal terminal, string typed)
    {
        // Batches redraws: log lines and events raised while handling only mark a redraw as
        // pending. The finally block then draws once, when the outermost call ends, even if
        // handling throws.
        batchDepth++;
        try
        {
            RequestRedraw(true);
            HandleLine(terminal, typed);
        }
        finally
        {
            batchDepth--;
            // Close clears redrawPending, so after an exit nothing is redrawn over the node Exit
            // loaded.
            if (batchDepth == 0 && redrawPending) Redraw(redrawPendingScrolls);
        }
    }

    internal static void ScrollToBottom(Terminal terminal) => ScrollTo(terminal, ScrollBottom);

    static void HandleLine(Terminal terminal, string typed)
    {
        // Classify returns the kind, the line to use, and its arguments.
        var kind = DroneScreenInput.Classify(typed, out var line, out var args);

        if (kind == DroneScreenInputKind.HelpModule)
        {
            // Rewritten into the drone command "module help" and sent down the drone command path
            // below.
            kind = DroneScreenInputKind.Command;
            line = "module help";
        }

        if (kind == DroneScreenInputKind.Empty) return;

        if (kind == DroneScreenInputKind.Exit)
        {
            if (terminal != null) Exit(terminal);
            else activeStation?.RequestClose();
            return;
        }

        // Command and ToDrone lines are not echoed here; their error paths below echo the line
        // themselves before reporting the error.
        if (kind != DroneScreenInputKind.Command && kind != DroneScreenInputKind.ToDrone)
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);

        // A station has no ship terminal, so its map commands act on the station's own map
        // instead.
        if (terminal == null && kind is
            DroneScreenInputKind.Monitor or
            DroneScreenInputKind.Floor or
            DroneScreenInputKind.Switch or
            DroneScreenInputKind.Focus)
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
                AddLocalLines(DroneScreenText.FormatScreenHelp(terminal == null));
                return;
            case DroneScreenInputKind.HelpUpgrade:
                AddLocalLines(DroneScreenText.FormatUpgradeHelp());
                return;
            case DroneScreenInputKind.Drones:
                ListDrones(args);
                return;
            case DroneScreenInputKind.Select:
                // On a terminal, Select resets the ship monitor; on a station, a successful select
                // makes the station map follow the drone.
                if (Select(args, terminal != null) && terminal == null) activeStation?.Monitor?.FollowSelectedDrone();
                return;
            case DroneScreenInputKind.Release:
                Release(args);
                return;
            case DroneScreenInputKind.Monitor:
                ToggleMonitor(terminal);
                return;
            case DroneScreenInputKind.Floor:
                SelectFloor(args);
                return;
            case DroneScreenInputKind.Outlines:
                SetOutlines(args);
                return;
            case DroneScreenInputKind.Switch:
                SwitchMonitor(args);
                return;
            case DroneScreenInputKind.Focus:
                FocusMonitor(args);
                return;
            case DroneScreenInputKind.ToDrone:
                SendToDrone(line, terminal == null);
                return;
        }

        // Anything else is a drone command.
        var drone = CurrentDrone;
        // With no selection, a fleet command falls back to the lowest-numbered drone; for example,
        // with drones 3 and 1 registered it goes to drone 1.
        if (drone == null && DroneScreenInput.IsFleetCommand(line))
            drone = DroneRegistry.All.Where(candidate => candidate != null).OrderBy(candidate => candidate.DroneId).FirstOrDefault();
        if (drone == null)
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);
            AddLocalLine(DroneLogKind.Error, "There is no drone to send that to.");
            return;
        }

        // The flag tells the drone whether the command came from a station.
        drone.SubmitCommand(line, terminal == null);
    }

    static void SendToDrone(string line, bool fromCommandStation)
    {
        // Per the usage text, "d2 follow" or "drone 2 follow" sends "follow" to drone 2.
        if (!DroneScreenInput.TryParseDronePrefix(line, out var number, out var command))
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);
            AddLocalLine(DroneLogKind.Error, "Usage: d<n> <command> (or drone <n> <command>)");
            return;
        }

        if (!DroneRegistry.TryGet(number, out var drone) || drone == null)
        {
            AddLocalLine(DroneLogKind.Command, GetLocalPlayerName() + "> " + line);
            AddLocalLine(DroneLogKind.Error, $"There is no drone {number}.");
            return;
        }

        drone.SubmitCommand(command, fromCommandStation);
    }

    static void ToggleMonitor(Terminal terminal)
    {
        // Only reached with a terminal, because HandleLine sends station map commands elsewhere.
        var view = GetMonitorNode(terminal);
        if (view == null || view.displayTexture == null)
        {
            AddLocalLine(DroneLogKind.Error, "Couldn't find the monitor view.");
            return;
        }

        var wasShown = IsMonitorShown(terminal);
        terminal.LoadTerminalImage(view);
        // If the map was or now is shown, the layout changes, so redraw and scroll. If neither,
        // loading the view showed nothing.
        if (wasShown || IsMonitorShown(terminal)) RequestRedraw(true);
        else AddLocalLine(DroneLogKind.Info, "The map only works while the ship is landed.");
    }

    static void SetOutlines(string[] args)
    {
        var config = Plugin.BoundConfig.ShowRoomOutlines;
        // The current setting is passed to the parser alongside the arguments.
        if (!DroneScreenInput.TryParseOutlinesArgs(args, config.Value, out var show))
        {
            AddLocalLine(DroneLogKind.Error, "Usage: outlines [on|off] - show or hide the room outlines on the map.");
            return;
        }

        config.Value = show;
        AddLocalLine(DroneLogKind.Command, show ? "Room outlines shown." : "Room outlines hidden.");
    }

    static void SelectFloor(string[] args)
    {
        if (!TryParseFloorArgs(args, out var floor)) return;
        // A floor of -1 from the parser means cycle; any other value selects that floor.
        var changed = floor < 0 ? MapLabels.TryCycleFloor(out var status) : MapLabels.TrySelectFloor(floor, out status);
        AddLocalLine(changed ? DroneLogKind.Info : DroneLogKind.Error, status);
    }

    static bool TryParseFloorArgs(string[] args, out int floorNumber)
    {
        // -1 means no floor was given. NumberStyles.None accepts digits only, so "floor 2" gives
        // 2, while "floor -1" or "floor a" print the usage and return false.
        floorNumber = -1;
        if (args.Length == 0) return true;
        if (args.Length == 1 && int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out floorNumber)) return true;
        AddLocalLine(DroneLogKind.Error, "Usage: floor [n] - cycle floors or select floor n.");
        return false;
    }

    static void HandleStationMap(DroneScreenInputKind kind, string[] args)
    {
        // Station versions of the map commands, working on the station's own map and floor state.
        var station = activeStation?.Monitor;
        if (activeStation == null || station == null)
        {
            AddLocalLine(DroneLogKind.Error, "This station's map isn't available.");
            return;
        }

        switch (kind)
        {
            case DroneScreenInputKind.Monitor:
                activeStation.ToggleMap(out var shown);
                AddLocalLine(DroneLogKind.Command, shown ? "Map shown." : "Map hidden.");
                break;
            case DroneScreenInputKind.Floor:
            {
                if (!TryParseFloorArgs(args, out var floor)) break;
                var changed = floor < 0
                    ? station.Floor.TryCycle(station.TargetPosition, out var floorStatus)
                    : station.Floor.TrySelect(floor, out floorStatus);
                AddLocalLine(changed ? DroneLogKind.Info : DroneLogKind.Error, floorStatus);
                break;
            }
            case DroneScreenInputKind.Switch:
            {
                string label;
                // With no name, steps to the station's next target.
                if (args.Length == 0) label = station.SwitchNext();
                else
                {
                    var name = string.Join(" ", args);
                    var round = StartOfRound.Instance;
                    var monitor = round != null ? round.mapScreen : null;
                    // Names are resolved against the ship map screen's target list, and the index
                    // found is reused on the station.
                    var index = monitor != null ? FindMonitorTarget(monitor, name) : -1;
                    if (index < 0)
                    {
                        AddLocalLine(DroneLogKind.Error, $"There is no monitor target '{name}'.");
                        break;
                    }
                    label = station.SwitchTo(index);
                }
                // A null label means there was nothing to show.
                AddLocalLine(label != null ? DroneLogKind.Info : DroneLogKind.Error, label != null ? $"The map shows {label}." : "There is nothing to show on the map.");
                break;
            }
            case DroneScreenInputKind.Focus:
            {
                if (args.Length != 0)
                {
                    AddLocalLine(DroneLogKind.Error, "'focus' takes no arguments.");
                    break;
                }
                var current = CurrentDrone;
                if (current == null) AddLocalLine(DroneLogKind.Error, "There is no drone to focus.");
                else
                {
                    // Mirrors FocusMonitor, but makes the station map follow the selected drone
                    // instead of switching the ship monitor.
                    station.FollowSelectedDrone();
                    AddLocalLine(DroneLogKind.Info, $"Focused the map on Drone {current.DroneId}.");
                }
                break;
            }
        }
    }

    static void SwitchMonitor(string[] args)
    {
        var round = StartOfRound.Instance;
        var monitor = round != null ? round.mapScreen : null;
        if (monitor == null || monitor.radarTargets == null || monitor.radarTargets.Count == 0)
        {
            AddLocalLine(DroneLogKind.Error, "The ship monitor isn't available.");
            return;
        }

        // With no name, the ship monitor steps forward one target.
        if (args.Length == 0)
        {
            MapLabels.ResetShipMonitorView();
            monitor.SwitchRadarTargetForward(true);
            return;
        }

        var name = string.Join(" ", args);
        var index = FindMonitorTarget(monitor, name);
        if (index < 0)
        {
            AddLocalLine(DroneLogKind.Error, $"There is no monitor target '{name}'.");
            return;
        }

        // The monitor view is reset before switching, as it is for every target change here.
        MapLabels.ResetShipMonitorView();
        monitor.SwitchRadarTargetAndSync(index);
    }

    static int FindMonitorTarget(ManualCameraRenderer monitor, string name)
    {
        if (monitor.radarTargets == null) return -1;
        // Null targets stay as null names, so array positions still match radarTargets indices.
        var targets = monitor.radarTargets.Select(target => target?.name).ToArray();
        // The callback lets MonitorTargets turn a drone number into that drone's radar index.
        return MonitorTargets.Find(targets, name, droneId => DroneRegistry.TryGet(droneId, out var drone) && drone != null ? drone.FindRadarTargetIndex(monitor) : -1);
    }

    static void FocusMonitor(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'focus' takes no arguments.");
            return;
        }

        var drone = CurrentDrone;
        if (drone == null)
        {
            AddLocalLine(DroneLogKind.Error, "There is no drone to focus.");
            return;
        }

        var round = StartOfRound.Instance;
        var monitor = round != null ? round.mapScreen : null;
        if (monitor == null || monitor.radarTargets == null || monitor.radarTargets.Count == 0)
        {
            AddLocalLine(DroneLogKind.Error, "The ship monitor isn't available.");
            return;
        }

        var index = drone.FindRadarTargetIndex(monitor);
        if (index < 0)
        {
            AddLocalLine(DroneLogKind.Error, $"Drone {drone.DroneId} isn't on the ship monitor.");
            return;
        }

        MapLabels.ResetShipMonitorView();
        monitor.SwitchRadarTargetAndSync(index);
        AddLocalLine(DroneLogKind.Info, $"Focused the ship monitor on Drone {drone.DroneId}.");
    }

    /// <summary>
    /// Counts as shown only with a persistent image set and the terminal image component present
    /// and enabled.
    /// </summary>
    static bool IsMonitorShown(Terminal terminal) => terminal.displayingPersistentImage != null && terminal.terminalImage != null && terminal.terminalImage.enabled;

    static TerminalNode GetMonitorNode(Terminal terminal)
    {
        // The search runs until a node is found and cached; after that the cache is returned.
        if (monitorNode != null) return monitorNode;
        var keywords = terminal.terminalNodes != null ? terminal.terminalNodes.allKeywords : null;
        if (keywords == null) return null;
        foreach (var keyword in keywords)
        {
            if (keyword == null || !keyword.isVerb || keyword.word != ViewVerb || keyword.compatibleNouns == null) continue;
            foreach (var compat in keyword.compatibleNouns)
            {
                if (compat != null && compat.noun != null && compat.noun.word == MonitorNoun && compat.result != null)
                {
                    monitorNode = compat.result;
                    return monitorNode;
                }
            }
        }
        return null;
    }

    static void HideMonitor(Terminal terminal)
    {
        var shown = terminal.displayingPersistentImage;
        if (shown == null) return;
        terminal.displayingPersistentImage = null;
        // Disables the image only if it still shows the persistent texture that was cleared.
        if (terminal.terminalImage != null && terminal.terminalImage.texture == shown) terminal.terminalImage.enabled = false;
    }

    static void ListDrones(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'drones' takes no arguments.");
            return;
        }

        // Null entries are skipped and the list is ordered by drone number.
        var drones = DroneRegistry.All.Where(drone => drone != null).OrderBy(drone => drone.DroneId).ToArray();
        if (drones.Length == 0)
        {
            AddLocalLine(DroneLogKind.Info, "No drones.");
            return;
        }

        foreach (var drone in drones)
            AddLocalLine(DroneLogKind.Info, DroneScreenText.FormatDroneListLine(drone.DroneId, drone.ActiveBehaviorName, GetLockText(drone), drone.Health, drone.MaxHealth, drone.ResetCharges, drone.IsDisabled, drone.MaxResetCharges));
    }

    static bool Select(string[] args, bool focusShipMonitor)
    {
        // Per the usage text, both "select 2" and "select d2" name drone 2.
        if (!DroneScreenInput.TryParseDroneNumber(args, out var number))
        {
            AddLocalLine(DroneLogKind.Error, "Usage: select <n|d<n>>");
            return false;
        }

        if (!DroneRegistry.TryGet(number, out var drone) || drone == null)
        {
            AddLocalLine(DroneLogKind.Error, $"There is no drone {number}.");
            return false;
        }

        // Only terminal selections reset the ship monitor view and ask the drone to focus it.
        if (focusShipMonitor) MapLabels.ResetShipMonitorView();
        drone.RequestSelect(focusShipMonitor);
        return true;
    }

    static void Release(string[] args)
    {
        if (args.Length != 0)
        {
            AddLocalLine(DroneLogKind.Error, "'release' takes no arguments.");
            return;
        }

        // Prefers any drone the local player holds the lock on, and falls back to the selected
        // drone.
        var drone = DroneRegistry.All.FirstOrDefault(candidate => candidate != null && candidate.IsLockedByLocalPlayer)
            ?? CurrentDrone;
        if (drone == null)
        {
            AddLocalLine(DroneLogKind.Info, "You don't control a drone.");
            return;
        }

        drone.RequestRelease();
    }

    static void Enter(Terminal terminal)
    {
        if (screenNode == null) screenNode = CreateScreenNode();

        activeTerminal = terminal;
        // Turned on only while the screen is open; Close turns it back off.
        screenNode.acceptAnything = true;
        terminal.currentNode = screenNode;
        terminal.textAdded = 0;

        // Hides a persistent image left over from an earlier node, so the log gets the screen.
        if (terminal.terminalImage != null && terminal.terminalImage.enabled)
        {
            terminal.terminalImage.enabled = false;
            terminal.displayingPersistentImage = null;
        }

        Subscribe();
        Redraw(scroll: true);
    }

    static void Exit(Terminal terminal)
    {
        // Closes first so that the node loaded next finds the screen inactive in OnNodeLoaded and
        // doesn't close it a second time.
        Close("exit");

        var help = terminal.terminalNodes != null && terminal.terminalNodes.specialNodes != null && terminal.terminalNodes.specialNodes.Count > HelpNodeIndex
            ? terminal.terminalNodes.specialNodes[HelpNodeIndex]
            : null;

        if (help != null)
            terminal.LoadNewNode(help);
        else
        {
            Plugin.Logger.LogWarning("Couldn't find the terminal's help node, showing an empty screen.");
            // Fallback when the help node index is out of range.
            var blank = "\n\n\n";
            terminal.currentText = blank;
            terminal.screenText.text = blank;
            terminal.textAdded = 0;
        }

        ScrollTo(terminal, ScrollTop);
    }

    static void Close(string reason)
    {
        // Checked by reference so a destroyed terminal still counts, while HideMonitor below is
        // skipped for it by Unity's null test.
        var hadState = (object)activeTerminal != null;
        var terminal = activeTerminal;

        DroneAudio.CloseTerminal();

        if (terminal != null) HideMonitor(terminal);

        Unsubscribe();

        if (screenNode != null) screenNode.acceptAnything = false;
        activeTerminal = null;
        pendingTerminal = null;
        redrawPending = false;
        redrawPendingScrolls = false;
        // The ship monitor pan resets only when a terminal had been in use.
        if (hadState) ShipMonitorPan.Reset();
    }

    static void AddLocalLine(DroneLogKind kind, string text) => DroneLog.AddLocal(kind, text);

    static void AddLocalLines(DroneLogLine[] lines)
    {
        foreach (var line in lines) AddLocalLine(line.Kind, line.Text);
    }

    static void RequestRedraw(bool scroll)
    {
        // Inside a batch the redraw is deferred, with its scroll wish merged in.
        if (batchDepth > 0) { redrawPending = true; redrawPendingScrolls |= scroll; return; }
        Redraw(scroll);
    }

    static void Redraw(bool scroll)
    {
        redrawPending = false;
        redrawPendingScrolls = false;

        // A station takes precedence and is rendered without monitor space.
        if (activeStation != null)
        {
            activeStation.Render(Compose(monitor: false), scroll);
            return;
        }

        var terminal = activeTerminal;
        if ((object)terminal == null) return;

        // A stored terminal that has since been destroyed closes the screen.
        if (!terminal)
        {
            Close("the terminal is gone");
            return;
        }

        if (terminal.screenText == null) return;

        var monitor = IsMonitorShown(terminal);
        var content = Compose(monitor);
        // Keeps the player's unfinished input. For example, with "sel" typed, the new text is the
        // composed log followed by "sel", and textAdded becomes 3.
        var typed = DroneScreenText.GetTypedText(terminal.screenText.text, terminal.textAdded);
        var next = content + typed;

        var wasScrolledUp = terminal.scrollBarVertical != null && terminal.scrollBarVertical.value > ScrolledUpThreshold;

        terminal.textAdded = typed.Length;
        terminal.currentText = next;
        terminal.screenText.text = next;

        // Scrolls when asked to, or when the viewer was already at the bottom (value 0.05 or
        // less).
        if (scroll || !wasScrolledUp) ScrollToBottom(terminal);
    }

    static string Compose(bool monitor)
    {
        var drone = CurrentDrone;

        // With a drone selected the status reads "disabled" or its behavior status, plus health
        // such as "3/5 HP". With none, it shows number 0 and empty text.
        var header = drone != null
            ? DroneScreenText.FormatHeader(drone.DroneId, GetLockText(drone), $"{(drone.IsDisabled ? "disabled" : DroneScreenText.FormatStatus(drone.ActiveBehaviorName))} | {drone.Health}/{drone.MaxHealth} HP")
            : DroneScreenText.FormatHeader(0, "", "");

        // Shows the last 14 log lines; the status line appears only when more than one drone is
        // registered.
        return DroneScreenText.Compose(header, DroneLog.GetLast(14), showTags: DroneRegistry.Count > 1, noDrone: drone == null, monitor: monitor);
    }

    static string GetLockText(DroneController drone) => DroneScreenText.FormatLock(drone.IsLocked, drone.IsLockedByLocalPlayer, drone.LockHolderName);

    static void Focus(Terminal terminal)
    {
        if (terminal.screenText != null)
        {
            terminal.screenText.ActivateInputField();
            terminal.screenText.Select();
        }
    }

    static void ScrollTo(Terminal terminal, float value)
    {
        if (terminal.scrollBarVertical == null) return;

        // Set right away, then held by the coroutine below.
        terminal.scrollBarVertical.value = value;

        // Unity can't start a coroutine on an inactive object, so only the immediate value is set.
        if (!terminal.isActiveAndEnabled) return;

        // The terminal restores the last remembered scroll position each frame, so keep the request
        // alive long enough for the new layout to apply.
        if (terminal.forceScrollbarCoroutine != null) terminal.StopCoroutine(terminal.forceScrollbarCoroutine);
        terminal.forceScrollbarCoroutine = terminal.StartCoroutine(KeepScrolled(terminal, value));
    }

    static IEnumerator KeepScrolled(Terminal terminal, float value)
    {
        // Yields first, so the value is reapplied on each of the next five frames. It stops early
        // if the terminal or its scrollbar is gone.
        for (var i = 0; i < ScrollFrames; i++)
        {
            yield return null;
            if (terminal == null || terminal.scrollBarVertical == null) yield break;
            terminal.scrollBarVertical.value = value;
        }
    }

    static TerminalNode CreateScreenNode()
    {
        // HideAndDontSave keeps this runtime node hidden and keeps it from being unloaded as an
        // unused asset.
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "LCDroneScreen";
        node.hideFlags = HideFlags.HideAndDontSave;
        node.displayText = "";
        node.terminalEvent = "";
        node.creatureName = "";
        node.clearPreviousText = true;
        node.maxCharactersToType = MaxCharactersToType;
        node.acceptAnything = false;
        node.overrideOptions = false;
        node.terminalOptions = Array.Empty<CompatibleNoun>();
        return node;
    }

    static string GetLocalPlayerName()
    {
        var manager = GameNetworkManager.Instance;
        var player = manager != null ? manager.localPlayerController : null;
        // Falls back to "You" when there is no local player or the name is blank.
        return player != null && !string.IsNullOrWhiteSpace(player.playerUsername) ? player.playerUsername : "You";
    }

    static void Subscribe()
    {
        // Unsubscribing first keeps each handler attached at most once.
        Unsubscribe();
        DroneLog.OnLine += OnLogLine;
        DroneLog.LinesChanged += OnLinesChanged;
        DroneController.StateChanged += OnDroneStateChanged;
        DroneRegistry.Registered += OnDroneCameOrWent;
        DroneRegistry.Unregistered += OnDroneCameOrWent;
        DroneSelection.Changed += OnLinesChanged;
    }

    static void Unsubscribe()
    {
        DroneLog.OnLine -= OnLogLine;
        DroneLog.LinesChanged -= OnLinesChanged;
        DroneController.StateChanged -= OnDroneStateChanged;
        DroneRegistry.Registered -= OnDroneCameOrWent;
        DroneRegistry.Unregistered -= OnDroneCameOrWent;
        DroneSelection.Changed -= OnLinesChanged;
    }

    /// <summary>
    /// Every handler asks for a non-scrolling redraw, so a player scrolled up keeps their place,
    /// and inside a batch the handler only marks one as pending.
    /// </summary>
    static void OnLogLine(int droneId, DroneLogKind kind, string text) => RequestRedraw(scroll: false);

    static void OnLinesChanged() => RequestRedraw(scroll: false);

    static void OnDroneCameOrWent(int droneId) => RequestRedraw(scroll: false);

    static void OnDroneStateChanged(DroneController drone)
    {
        // State changes of drones other than the selected one don't affect the header, so they are
        // ignored.
        if (drone == CurrentDrone) RequestRedraw(scroll: false);
    }
}
