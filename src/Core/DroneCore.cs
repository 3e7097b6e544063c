using LCDrone.Core.Behaviors;
using LCDrone.Core.Cargo;
using LCDrone.Core.Commands;
using LCDrone.Core.Dock;
using LCDrone.Core.Hull;
using LCDrone.Core.Lamp;
using LCDrone.Core.Modules;
using LCDrone.Core.Navigation;
using LCDrone.Core.Scanning;
using LCDrone.Core.Turret;
using LCDrone.Core.Upgrades;
using LCDrone.Core.World;
using System;
using System.Collections.Generic;

namespace LCDrone.Core;

/// <summary>
///     The drone's brain: command registry, behavior runner and log. It knows nothing about Unity, so both the
///     game (which only adapts it to objects and the ship terminal) and the unit tests drive exactly the same
///     class.
/// </summary>
public sealed class DroneCore : IDroneContext, IDroneControl
{
    private readonly System.Action<string> log;
    private readonly System.Action<string> logError;

    // Lines of one SubmitCommand call, beside the normal log flow. Null outside a collect scope.
    private List<DroneLogLine> collectingLines;

    public int DroneId { get; }

    public DroneBehaviorRunner Runner { get; }

    public DroneCommandRegistry Commands { get; }

    /// <summary>Mounted modules: registration, updates and detach.</summary>
    public DroneModuleHost Modules { get; }

    // Interfaces: tests inject fakes, the Unity side injects the real implementations.
    public IDroneNavigator Navigator { get; set; }

    public IPlayerDirectory Players { get; set; }

    public IDroneCargo Cargo { get; set; }

    public IDroneUpgradeShop Upgrades { get; set; }

    public IDroneModuleBay ModuleBay { get; set; }

    public Func<bool> ShipTerminalInUse { get; set; }

    public RoomScanLog Scans { get; set; } = new RoomScanLog();

    public IBonusScrapSpawner BonusScrap { get; set; }

    /// <summary>
    ///     Fires the drone sonar once where it already is. Null without a sonar.
    /// </summary>
    public Action ScanPulse { get; set; }

    public IDroneDock Dock { get; set; }

    public IDroneSteering Steering { get; set; }

    public IDroneLamp Lamp { get; set; }

    public IDroneTurret Turret { get; set; }

    public ISecureDoorControl SecureDoors { get; set; }

    public UpgradePrompt UpgradePrompt { get; } = new();

    public DroneLock Lock { get; }

    /// <summary>Sender of the command being executed right now, null otherwise. Set around <see cref="DroneCommand.Execute" />.</summary>
    public CommandSender? CurrentSender { get; private set; }

    // Who currently gets a say in the drone. Checked first for every command.
    private readonly List<ICommandBlocker> blockers = new();

    public DroneBehavior ActiveBehavior => Runner.Active;

    public string ActiveBehaviorName
    {
        get
        {
            // A finished behavior still sits in Runner.Active until the next tick or command, so the name must
            // not keep claiming it then.
            return Runner.Active is { IsRunning: true } active ? active.Name : "";
        }
    }

    public event Action<DroneLogLine> LineLogged;

    public DroneCore(int droneId, Action<string> log = null, Action<string> logError = null)
    {
        DroneId = droneId;
        this.log = log;
        this.logError = logError;

        Runner = new DroneBehaviorRunner(this);

        // The registry must exist before the module host receives it. The lock is added as the
        // first blocker, so it is checked before any blocker added later.
        Commands = new DroneCommandRegistry();
        Modules = new DroneModuleHost(this, Commands);

        Lock = new DroneLock(droneId);
        AddBlocker(Lock); // the default gate: per-drone lock ownership, removable like any other blocker

        // Lifecycle lines come from runner events, so they are logged even when a behavior ends
        // during a tick with no command running.
        Runner.Started += behavior => Emit(DroneLogKind.Accepted, "Accepted '" + behavior.Name + "'");
        Runner.Interrupted += (old, behavior) =>
            Emit(DroneLogKind.Interrupted, "Interrupted '" + old.Name + "' -> '" + behavior.Name + "'");
        Runner.Stopped += (old, reason) => Emit(DroneLogKind.Stopped, GetStopText(old, reason));
        Runner.Succeeded += behavior =>
        {
            // Collecting reports what it found and what it could not reach; steering reports where it stopped
            // short.
            if (behavior is CollectScrapBehavior collecting)
            {
                // NothingFound logs only the no-scrap line. OnlyUnreachable drops the Done line
                // and leaves just the unreachable warning.
                if (collecting.NothingFound)
                {
                    Emit(DroneLogKind.Done, "No scrap to collect.");
                }
                else if (!collecting.OnlyUnreachable)
                {
                    Emit(DroneLogKind.Done, "Done '" + behavior.Name + "'");
                }

                if (collecting.UnreachableCount > 0)
                {
                    Emit(DroneLogKind.Warning, CargoText.Unreachable(collecting.UnreachableCount));
                }

                return;
            }

            if (behavior is SteerBehavior { StoppedShort: { } stoppedShort })
            {
                Emit(DroneLogKind.Done, "Done '" + behavior.Name + "': " + stoppedShort);
                return;
            }

            Emit(DroneLogKind.Done, "Done '" + behavior.Name + "'");
        };
        Runner.Failed += (behavior, reason) =>
            Emit(DroneLogKind.Failed, "Failed '" + behavior.Name + "': " + reason);
        Runner.ChangesDropped += message => Emit(DroneLogKind.Error, message);

        // Registered last, once the registry, module host, lock and runner events all exist.
        BuiltInCommands.Register(this);
    }

    /// <summary>Adds a player level rule checked before every command. Adding the same blocker twice does nothing.</summary>
    public void AddBlocker(ICommandBlocker blocker)
    {
        // Contains uses the blocker's Equals, so blockers that are equal that way count as one.
        if (!blockers.Contains(blocker))
        {
            blockers.Add(blocker);
        }
    }

    /// <summary>Removes a player level rule previously added with <see cref="AddBlocker" />.</summary>
    public bool RemoveBlocker(ICommandBlocker blocker)
    {
        return blockers.Remove(blocker);
    }

    /// <summary>
    ///     Submits one line and collects every line it logged while handling it.
    /// </summary>
    public CommandOutcome SubmitCommand(string line, CommandSender? sender = null)
    {
        List<DroneLogLine> collected = new();
        List<DroneLogLine> outer = collectingLines;
        // Saved and restored, so a SubmitCommand issued while another is running collects into its
        // own list. The outer list resumes afterwards.
        collectingLines = collected;
        try
        {
            // A null line is treated as empty.
            bool accepted = HandleCommand(line ?? "", sender, out DroneCommand command);
            return new CommandOutcome(accepted, command, collected);
        }
        finally
        {
            collectingLines = outer;
        }
    }

    /// <summary>Advances the active behavior by one frame.</summary>
    public void Tick(float deltaTime)
    {
        // Before the behavior: modules are independent of it.
        Modules.TickAll(deltaTime);
        // The runner ticks before the upgrade prompt, so a countdown line follows any line the
        // behavior logged this tick.
        Runner.Tick(deltaTime);

        if (UpgradePrompt.Tick(deltaTime) is { } countdownLine)
        {
            Emit(DroneLogKind.Info, countdownLine);
        }
    }

    /// <summary>Stops the active behavior. Calling this with nothing running does nothing.</summary>
    public void Stop(CancelReason reason)
    {
        Runner.Stop(reason);
    }

    /// <summary>
    ///     Stops the active behavior if, and only if, it is or wraps a movement. Every other behavior keeps
    ///     running. At rest, or running anything else, this does nothing and returns false.
    /// </summary>
    public bool StopMovement(CancelReason reason)
    {
        // Settles a behavior that has already finished, so only a running movement gets stopped.
        Runner.CompleteFinished();
        DroneBehavior behavior = Runner.Active;
        if (behavior == null || !IsMoving(behavior))
        {
            return false;
        }

        Runner.Stop(reason);
        return true;
    }

    /// <summary>Whether a behavior is, or wraps, an <see cref="IMovementBehavior" />.</summary>
    public static bool IsMoving(DroneBehavior behavior)
    {
        // Follows CurrentStep down nested composites while each one is running. A non-composite
        // step ends the walk through null. For example, a running composite whose current step is
        // a running movement returns true.
        for (DroneBehavior step = behavior; step is { IsRunning: true }; step = (step as CompositeBehavior)?.CurrentStep)
        {
            if (step is IMovementBehavior)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Makes a behavior start because of the drone itself, not because of a submitted command, announced with
    ///     an optional short reason.
    /// </summary>
    public void StartSelfInitiated(DroneBehavior behavior, string reason)
    {
        if (behavior == null)
        {
            // Checked now rather than in the posted callback, so the caller gets the exception.
            throw new ArgumentNullException(nameof(behavior));
        }

        // Applied at the next tick: applying it now could interrupt one that a command submitted this same frame
        // had not applied yet.
        Runner.Post(() =>
        {
            // A behavior is single-use, so a reused instance is refused rather than restarted.
            if (behavior.Status != BehaviorStatus.NotStarted)
            {
                LogError("Self-initiated behavior '" + behavior.Name + "' was already started, ignoring it.");
                return;
            }

            if (!string.IsNullOrEmpty(reason))
            {
                Emit(DroneLogKind.Info, reason);
            }

            Runner.SetBehavior(behavior);
        });
    }

    /// <summary>Emits a report line (not a log event). Only meaningful while a command is being executed.</summary>
    public void Report(string text)
    {
        // A null text still produces an empty line.
        Emit(DroneLogKind.Info, text ?? "");
    }

    /// <summary>
    ///     A warning report that the drone was lost.
    /// </summary>
    public void ReportLost(string reason)
    {
        // IsLostWarning matches this prefix, so the text must keep starting with it.
        Emit(DroneLogKind.Warning, LostWarningPrefix + (reason ?? "The drone was lost."));
    }

    /// <summary>The prefix every "warning" report starts with, shown to the player verbatim.</summary>
    public const string LostWarningPrefix = "Warning: ";

    /// <summary>What "not understood" replies add so the player knows where to look.</summary>
    public const string HelpHint = "Type help for the commands.";

    /// <summary>How the stop line of a drone that became unavailable ends.</summary>
    public const string DroneUnavailableSuffix = ": drone unavailable";

    /// <summary>Whether one log line is a <see cref="ReportLost" /> warning.</summary>
    public static bool IsLostWarning(DroneLogLine line)
    {
        // This is an ordinal prefix match: any Warning line starting with "Warning: " counts.
        return line.Kind == DroneLogKind.Warning && line.Text.StartsWith(LostWarningPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    ///     Stops everything and detaches the modules: called by the game when the controller leaves.
    /// </summary>
    public void Shutdown()
    {
        // The stop comes first, so its Stopped line goes out before the modules detach.
        Runner.Stop(CancelReason.Shutdown);

        // Detached through the runner, so it runs after anything the stop above posted.
        Runner.Post(Modules.DetachAll);
    }

    /// <summary>
    ///     Logs a message prefixed with this drone's number.
    /// </summary>
    public void Log(string message)
    {
        log?.Invoke($"[Drone {DroneId}] {message}");
    }

    /// <summary>
    ///     Logs an internal error, prefixed the same way.
    /// </summary>
    public void LogError(string message)
    {
        logError?.Invoke($"[Drone {DroneId}] {message}");
    }

    /// <summary>
    ///     How a drone module finds another mounted module from inside a command or behavior.
    /// </summary>
    public T GetModule<T>() where T : DroneModule
    {
        return Modules.Get<T>();
    }

    /// <summary>
    ///     Gives control to a sender, unless someone else holds it. Other drones held by the sender are released
    ///     first, so a sender only ever holds one.
    /// </summary>
    public LockResult Select(CommandSender sender, IEnumerable<DroneCore> otherDrones = null)
    {
        // A lock held by someone else refuses. An unlocked drone, or one this sender already
        // holds, goes on to be taken.
        if (Lock.IsLocked && !Lock.IsHeldBy(sender.ClientId))
        {
            return LockResult.LockedByOther;
        }

        if (otherDrones != null)
        {
            foreach (DroneCore other in otherDrones)
            {
                if (other != null && other != this)
                {
                    // Release only acts where this sender holds the other drone, so locks held by
                    // other players are untouched.
                    other.Release(sender);
                }
            }
        }

        LockResult result = Lock.TryTake(sender);
        Emit(DroneLogKind.Info, DroneLock.FormatTaken(DroneId, sender.Name));
        return result;
    }

    /// <summary>
    ///     Releases the lock, but only when asked by whoever holds it.
    /// </summary>
    public bool Release(CommandSender sender)
    {
        if (!Lock.Release(sender.ClientId))
        {
            return false;
        }

        Emit(DroneLogKind.Info, DroneLock.FormatReleased(DroneId, sender.Name));
        return true;
    }

    /// <summary>
    ///     Ends the lock whoever holds it, with one logged explanation for the given reason.
    /// </summary>
    public bool EndLock(LockEndReason reason)
    {
        if (!Lock.IsLocked)
        {
            return false;
        }

        // Read before Clear, so the message can still name the former holder.
        string name = Lock.HolderName;
        Lock.Clear();
        Emit(DroneLogKind.Info, DroneLock.FormatEnded(DroneId, name, reason));
        return true;
    }

    /// <summary>
    ///     Splits the line into a command and its arguments, validates them and runs it.
    /// </summary>
    private bool HandleCommand(string line, CommandSender? sender, out DroneCommand command)
    {
        // A finished behavior is settled first, so the Active and IsIdle checks below see only a
        // running one.
        Runner.CompleteFinished();

        // Echoed like terminal input, prefixed with the sender's name, before validation so a rejected line
        // still shows who sent it.
        if (sender is { } commandSender)
        {
            // Trimmed only for the echo. Parsing gets the line as given.
            Emit(DroneLogKind.Command, commandSender.Name + "> " + line.Trim());
        }

        if (!Commands.TryParse(line, out command, out string[] args, out string rejection))
        {
            // A behavior waiting for an answer gives its own hint instead of the general one.
            string tips = Runner.Active is IAsksQuestion { WaitingForAnswer: true } asker ? asker.AnswerHint : HelpHint;
            Emit(DroneLogKind.Error, rejection + " " + tips);
            return false;
        }

        // Player-level rules, checked before the command runs.
        string blocked = GetBlockReason(command, sender);
        if (blocked != null)
        {
            Emit(DroneLogKind.Rejected, "Rejected '" + command.Name + "': " + blocked);
            return false;
        }

        CommandSender? outer = CurrentSender;
        // Saved and restored, so when a command submits another one, the outer command gets its
        // sender back once the inner one returns.
        CurrentSender = sender;
        try
        {
            CommandResult result = command.Execute(this, args);

            // An "instant" command must not touch the running behavior; a handler that breaks the declared kind
            // is refused here instead of trusting every handler to get it right.
            if (command.Kind == DroneCommandKind.Instant && ChangesBehavior(result))
            {
                LogError(
                    $"Command '{command.Name}' is declared as {command.Kind} but returned {result.Kind}, ignoring it.");
                Emit(DroneLogKind.Error, "'" + command.Name + "' failed: internal error.");
                // The returned result is discarded, and the command counts as not accepted.
                return false;
            }

            switch (result.Kind)
            {
                case CommandResultKind.StartBehavior:
                    // Leaves the dock before the behavior is handed control.
                    LeaveDockFor(result.Behavior);

                    // Interrupts the current behavior and hands it control.
                    Runner.SetBehavior(result.Behavior);
                    return true;

                case CommandResultKind.StopBehavior:
                    // Stopping with nothing running is still accepted, with an info line instead
                    // of a Stopped line.
                    if (Runner.IsIdle)
                    {
                        Emit(DroneLogKind.Info, "Nothing to stop.");
                    }
                    else
                    {
                        Runner.Stop(CancelReason.Stopped);
                    }

                    return true;

                case CommandResultKind.Instant:
                    Emit(DroneLogKind.Info, result.Message ?? "");
                    return true;

                default:
                    // A result with no message gets a generic failure that names the command.
                    Emit(DroneLogKind.Error, result.Message ?? "'" + command.Name + "' failed.");
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Never let a command handler take the process down.
            LogError($"Command '{command.Name}' threw an exception: {ex}");
            // Only the exception message reaches the player. The full exception goes to the error
            // log.
            Emit(DroneLogKind.Error, "'" + command.Name + "' failed: " + ex.Message);
            return false;
        }
        finally
        {
            CurrentSender = outer;
        }
    }

    private void LeaveDockFor(DroneBehavior behavior)
    {
        if (Dock == null || behavior is DockBehavior)
        {
            return;
        }

        // Called for every task other than docking, even when the drone is not docked.
        Dock.TaskStarted();
        if (!Dock.IsDocked)
        {
            return;
        }

        // Stays docked while the drone cannot move anyway.
        if (Navigator?.GetMoveBlockReason() != null)
        {
            return;
        }

        // Without a navigator there is no block reason, so the undock is still tried.
        if (Dock.TryUndock(out string failure))
        {
            Emit(DroneLogKind.Info, "Left the dock.");
        }
        else
        {
            LogError("Couldn't leave the dock for '" + behavior.Name + "': " + failure);
        }
    }

    /// <summary>The result kinds that start or stop a behavior.</summary>
    private static bool ChangesBehavior(CommandResult result)
    {
        return result.Kind == CommandResultKind.StartBehavior || result.Kind == CommandResultKind.StopBehavior;
    }

    /// <summary>
    ///     The first player level rule that rejects this command for this sender, or null. A blocker that throws is
    ///     skipped, not allowed to lock everyone out of the drone.
    /// </summary>
    private string GetBlockReason(DroneCommand command, CommandSender? sender)
    {
        // Iterates a snapshot, so a blocker may add or remove blockers while it is being asked.
        // Blockers run in insertion order.
        foreach (ICommandBlocker blocker in blockers.ToArray())
        {
            try
            {
                string reason = blocker.GetBlockReason(command, sender);
                if (reason != null)
                {
                    return reason;
                }
            }
            catch (Exception e)
            {
                LogError($"Command blocker {blocker.GetType().Name} threw an exception, ignoring it: {e}");
            }
        }

        return null;
    }

    private void Emit(DroneLogKind kind, string text)
    {
        DroneLogLine line = new DroneLogLine(kind, text);
        // Collected before any handler runs, so a throwing handler cannot drop the line from the
        // outcome.
        collectingLines?.Add(line);

        if (LineLogged == null)
        {
            return;
        }

        // Each handler is called on its own, so one that throws does not stop the rest.
        foreach (Delegate handler in LineLogged.GetInvocationList())
        {
            try
            {
                ((Action<DroneLogLine>)handler)(line);
            }
            catch (Exception e)
            {
                LogError($"Drone log handler threw an exception: {e}");
            }
        }
    }

    /// <summary>Whether one log line is a stop because the drone became unavailable.</summary>
    public static bool IsUnavailableStop(DroneLogLine line)
    {
        // The null check covers a default DroneLogLine, whose text is null.
        return line.Kind == DroneLogKind.Stopped &&
               line.Text != null &&
               line.Text.EndsWith(DroneUnavailableSuffix, StringComparison.Ordinal);
    }

    private static string GetStopText(DroneBehavior behavior, CancelReason reason)
    {
        // Substring(2) drops the leading ": ", so for example "Stopped 'goto': drone unavailable"
        // ends exactly with DroneUnavailableSuffix and IsUnavailableStop matches it.
        return reason switch
        {
            CancelReason.Stopped => "Stopped '" + behavior.Name + "'",
            CancelReason.RoundEnd => "Stopped '" + behavior.Name + "': round ended",
            CancelReason.DroneUnavailable => "Stopped '" + behavior.Name + "': " + DroneUnavailableSuffix.Substring(2),
            CancelReason.Shutdown => "Stopped '" + behavior.Name + "': drone shut down",
            CancelReason.ShipLeaving => "Stopped '" + behavior.Name + "': the ship is leaving",
            CancelReason.Teleported => "Stopped '" + behavior.Name + "': teleporting to the ship",
            _ => $"Stopped '{behavior.Name}' ({reason})",
        };
    }
}
