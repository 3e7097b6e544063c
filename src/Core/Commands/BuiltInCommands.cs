using System;
using System.Linq;

namespace LCDrone.Core.Commands;

/// <summary>
/// The drone's built-in commands, and how they apply to a <see cref="DroneCore"/>.
///
/// Each command here is a word you type after the drone's name, on its screen.
/// </summary>
public static class BuiltInCommands
{
    /// <summary>Cancels whatever the drone is doing.</summary>
    public const string Stop = "stop";

    /// <summary>Reports whatever the drone is doing.</summary>
    public const string Status = "status";

    /// <summary>Flies the drone to a room by its number.</summary>
    public const string GoToRoom = "go to room";

    /// <summary>Flies the drone to outside by its number.</summary>
    public const string GoToOutside = "go to outside";

    /// <summary>Flies the drone to the main entrance.</summary>
    public const string GoToEntrance = "go to entrance";

    /// <summary>Flies the drone to a fire exit (outside) by its number.</summary>
    public const string GoToFireExit = "go to fire exit";

    /// <summary>Flies the drone back to its ship.</summary>
    public const string GoToShip = "go to ship";

    /// <summary>Flies the drone to the named player.</summary>
    public const string GoToPlayer = "go to player";

    /// <summary>Flies the drone to whoever is speaking.</summary>
    public const string GoToMe = "go to me";

    /// <summary>Flies the drone into the building, through an exit it has found.</summary>
    public const string GoInside = "go inside";

    /// <summary>Flies the drone out of the building, through an exit it has found.</summary>
    public const string GoOutside = "go outside";

    /// <summary>Opens one of the ship's big secure doors, by its code.</summary>
    public const string OpenSecureDoor = "open";

    /// <summary>Shuts one of the ship's big secure doors again, by its code.</summary>
    public const string CloseSecureDoor = "close";

    /// <summary>Holds the drone still, until another command arrives.</summary>
    public const string DebugWait = "debug wait";

    /// <summary>Reports where the drone is.</summary>
    public const string DebugWhere = "debug where";

    /// <summary>
    /// Every keyword given to GotoAlias or GoAlias must begin with these words, since both cut
    /// exactly this many characters off the front: "go to room" gives "goto room" and "go room".
    /// </summary>
    public const string GoToWords = "go to";
    public const string GotoWord = "goto";
    public const string AliasHelp = "forward/backward <m>, turn <deg>; goto = go to.";
    private const string NumberedHelpLine = "go to room/outside/fire exit <n>; r/o <n> - Fly.";
    internal const string PlaceHelpLine = "go to entrance/ship/me - Fly; dock [n]/undock.";
    private const string PlayerHelpLine = "go to player/p <name> or p<id> - Fly there.";
    private const string DoorHelpLine = "go inside/outside [fire exit <n>] - Use a door.";
    private const string DoorUsage = "[entrance | fire exit <n>]";

    /// <summary>Whether a "go to X" must wait for the ship terminal before it starts: the drone typed at the
    /// command station, and its crewman is buying something.</summary>
    internal static bool StationPurchaseMustWait(DroneCore core, CommandSender? sender) =>
        sender is { FromCommandStation: true }
        && (core.ShipTerminalInUse?.Invoke() ?? false);

    internal const string ShipTerminalBusyForStation =
        "Someone is using the ship terminal. Buy when they're done.";

    /// <summary>Registers this drone's built-in commands onto <paramref name="core"/>.</summary>
    internal static void Register(DroneCore core)
    {
        // Registration order is the order DroneCommandCatalog.BuiltIn and the help command list
        // report. Any keyword that clashes with one registered earlier throws here, including
        // keywords from the command sets registered below.
        var registry = core.Commands;

        // Not read-only, so a player who doesn't hold the lock can't stop the holder's task.
        registry.Register(new DroneCommand(Stop, "Cancel the current task and hover.", (_, args) =>
            args.Length == 0 ? CommandResult.StopBehavior() : NoArguments(Stop),
            kind: DroneCommandKind.Behavior));

        // Read-only, so it is still answered while another player holds the drone.
        registry.Register(new DroneCommand(Status, "Show what the drone is doing.", (_, args) =>
            args.Length == 0 ? CommandResult.Instant(GetStatus(core)) : NoArguments(Status),
            kind: DroneCommandKind.Instant, readOnly: true));

        registry.Register(new DroneCommand(
            OpenSecureDoor, "Open a secure big door by its code.", (_, args) => ExecuteSecureDoor(core, args, open: true),
            usage: "<code>",
            kind: DroneCommandKind.Instant,
            helpLine: "open/close <code> - Door; lamp on/off - Light."));

        registry.Register(new DroneCommand(
            CloseSecureDoor, "Close a secure big door by its code.", (_, args) => ExecuteSecureDoor(core, args, open: false),
            usage: "<code>",
            kind: DroneCommandKind.Instant,
            helpLine: "open/close <code> - Door; lamp on/off - Light."));

        Lamp.LampCommands.Register(core);

        // The "r" and "o" aliases are what TryParse turns "r5", "o5" and "go to r5" into, as "r 5"
        // and "o 5". Fire exits get no short form.
        RegisterGoTo(core, GoToRoom, "Fly to a room.", Navigation.MoveTargetKind.Room, NumberedHelpLine, "r");
        RegisterGoTo(core, GoToOutside, "Fly to outside n.", Navigation.MoveTargetKind.Outside, NumberedHelpLine, "o");
        RegisterGoTo(core, GoToFireExit, "Fly to a fire exit (outside).", Navigation.MoveTargetKind.FireExit, NumberedHelpLine);
        RegisterGoTo(core, GoToEntrance, "Fly to the main entrance (outside).", Navigation.MoveTargetKind.Entrance, PlaceHelpLine);
        RegisterGoTo(core, GoToShip, "Fly back to the ship.", Navigation.MoveTargetKind.Ship, PlaceHelpLine);

        registry.Register(new DroneCommand(
            GoToMe, "Fly to you.", (_, args) => ExecuteGoToMe(core, args),
            aliases: [GotoAlias(GoToMe), GoAlias(GoToMe)],
            helpLine: PlaceHelpLine));

        // Bare "go to", "goto" and "go" make any unknown place a player name. "go to bob" looks
        // for player "bob", while "go to room 3" still picks "go to room" because the longer
        // keyword wins.
        registry.Register(new DroneCommand(
            GoToPlayer, "Fly to that player.", (_, args) => ExecuteGoToPlayer(core, args),
            usage: "<name>",
            aliases: [GotoAlias(GoToPlayer), "go to p", "goto p", GoToWords, GotoWord, "go"],
            helpLine: PlayerHelpLine));

        registry.Register(new DroneCommand(GoInside, "Go inside through that door.", (_, args) =>
            ExecuteThroughDoor(core, GoInside, inside: true, args), usage: DoorUsage,
            helpLine: DoorHelpLine));

        registry.Register(new DroneCommand(GoOutside, "Go outside through that door.", (_, args) =>
            ExecuteThroughDoor(core, GoOutside, inside: false, args), usage: DoorUsage,
            helpLine: DoorHelpLine));

        Navigation.SteerCommands.Register(core);
        Cargo.CargoCommands.Register(core);
        Dock.DockCommands.Register(core);
        Tow.TowCommands.Register(core);
        Turret.TurretCommands.Register(core);
        Upgrades.UpgradeCommands.Register(core);
        Modules.ModuleCommands.Register(core);
        Scanning.ScanCommands.Register(core);
    }

    /// <summary>One word, "goto", for "go to".</summary>
    internal static string GotoAlias(string goToKeyword) => GotoWord + goToKeyword[GoToWords.Length..];

    /// <summary>Just "go" for "go to".</summary>
    internal static string GoAlias(string goToKeyword) => "go" + goToKeyword[GoToWords.Length..];

    /// <summary>
    /// Being docked wins over the navigator's location phrase, e.g. "Status: running 'x', in the
    /// dock", followed by any cargo suffix.
    /// </summary>
    private static string GetStatus(DroneCore core)
    {
        var active = core.Runner.Active;
        var status = active is { IsRunning: true } ? $"Status: running '{active.Name}'" : "Status: idle";

        var navigator = core.Navigator;
        if (core.Dock is { IsDocked: true })
            status += ", in the dock";
        else if (navigator is not null)
            status += $", {navigator.LocationPhrase}";

        if (core.Cargo is { } cargo)
            status += cargo.Hold.FormatStatusSuffix();

        return status;
    }

    internal static CommandResult NoArguments(string name) => CommandResult.Error($"'{name}' takes no arguments.");

    internal static CommandResult CantMove() => CommandResult.Error("This drone can't move.");

    /// <summary>
    /// The code must be one word. The door controller's own message is passed on, as an error or as
    /// an answer.
    /// </summary>
    private static CommandResult ExecuteSecureDoor(DroneCore core, string[] args, bool open)
    {
        if (args.Length != 1)
            return CommandResult.Error($"Usage: {(open ? OpenSecureDoor : CloseSecureDoor)} <code>");

        if (core.SecureDoors is not { } secureDoors)
            return CommandResult.Error("Secure door control isn't available.");

        var result = open ? secureDoors.OpenByCode(args[0]) : secureDoors.CloseByCode(args[0]);
        return result.IsError ? CommandResult.Error(result.Message) : CommandResult.Instant(result.Message);
    }

    /// <summary>
    /// Registers a "go to" command for one kind of place, with its "goto" and "go" spellings and any
    /// <paramref name="extraAliases"/>.  Rooms, outside spots and fire exits take a number; the rest take none.
    /// </summary>
    private static void RegisterGoTo(
        DroneCore core, string keyword, string help, Navigation.MoveTargetKind kind, string helpLine, params string[] extraAliases)
    {
        // Only these kinds take a number, and it is 1-based.
        bool numbered = kind is Navigation.MoveTargetKind.Room or Navigation.MoveTargetKind.Outside
                                or Navigation.MoveTargetKind.FireExit;

        var aliases = new System.Collections.Generic.List<string> { GotoAlias(keyword) };

        // "go outside" is already the command that leaves the building through a door.
        if (kind is not Navigation.MoveTargetKind.Outside)
            aliases.Add(GoAlias(keyword));

        // Extra aliases come last, after the "goto" and "go" forms.
        aliases.AddRange(extraAliases);

        core.Commands.Register(new DroneCommand(keyword, help,
            (_, args) => ExecuteGoTo(core, keyword, kind, numbered, args),
            usage: numbered ? "<n>" : null, aliases: aliases.ToArray(), helpLine: helpLine));
    }

    private static CommandResult ExecuteGoTo(
        DroneCore core, string keyword, Navigation.MoveTargetKind kind, bool numbered, string[] args)
    {
        // Unnumbered places leave this at zero, and CreateTarget ignores it for them.
        int number = 0;
        if (numbered)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "+3", "-1" and "1,000"
            // fail, as does anything past int.MaxValue. Zero is refused too.
            if (args.Length != 1
                || !int.TryParse(args[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out number)
                || number < 1)
            {
                return CommandResult.Error($"Usage: {keyword} <n>");
            }
        }
        else if (args.Length != 0)
        {
            return NoArguments(keyword);
        }

        if (core.Navigator is not { } navigator)
            return CantMove();

        var target = CreateTarget(kind, number);
        return CommandResult.StartBehavior(new Navigation.MoveToBehavior(navigator, target));
    }

    /// <summary>
    /// Only the five kinds passed to RegisterGoTo reach here, and the default arm is the ship.
    /// </summary>
    private static Navigation.MoveTarget CreateTarget(Navigation.MoveTargetKind kind, int number) => kind switch
    {
        Navigation.MoveTargetKind.Room => Navigation.MoveTarget.Room(number),
        Navigation.MoveTargetKind.Outside => Navigation.MoveTarget.Outside(number),
        Navigation.MoveTargetKind.FireExit => Navigation.MoveTarget.FireExit(number),
        Navigation.MoveTargetKind.Entrance => Navigation.MoveTarget.Entrance,
        _ => Navigation.MoveTarget.Ship,
    };

    private static CommandResult ExecuteGoToPlayer(DroneCore core, string[] args)
    {
        if (args.Length == 0)
            return CommandResult.Error($"Usage: {GoToPlayer} <name>");

        if (core.Navigator is not { } navigator)
            return CantMove();

        if (core.Players is not { } players)
            return CommandResult.Error("This drone can't find players.");

        string typed = string.Join(" ", args);
        var all = players.GetPlayers();
        var names = all.Select(player => player.Name).ToArray();
        // The whole line is tried as a name first, so a player whose name really starts with "p"
        // or "player" is found before either word is taken off.
        int index = NameMatch.Find(names, typed);
        // Tracks the words left once "player" or "p" is dropped, since the compact forms below
        // accept only one word.
        string[] nameArgs = args;
        if (index < 0)
        {
            // No name matched as typed: a leading "player" or "p" may be part of the command, not the name.
            if (string.Equals(args[0], "player", StringComparison.OrdinalIgnoreCase)
                || string.Equals(args[0], "p", StringComparison.OrdinalIgnoreCase))
            {
                nameArgs = args.Skip(1).ToArray();
                // "go to player" with nothing after it.
                if (nameArgs.Length == 0)
                    return CommandResult.Error($"Usage: {GoToPlayer} <name>");

                typed = string.Join(" ", nameArgs);
                index = NameMatch.Find(names, typed);
            }
        }
        // One word like "p372" or "#372" names a player by client id.
        if (index < 0 && nameArgs.Length == 1 && TryGetCompactPlayerId(typed, out string? compactId))
        {
            // Once the word reads as an id, a missing player is an error straight away, and the
            // "p<name>" reading below isn't tried.
            index = FindPlayerByPlayerClientId(all, compactId!);
            if (index < 0)
                return CommandResult.Error($"There is no player '{typed}'.");
            typed = compactId!;
        }
        // One word starting with "p" may be "p<name>" written without a space.
        if (index < 0 && nameArgs.Length == 1 && typed.Length > 1
            && char.ToLowerInvariant(typed[0]) == 'p')
        {
            // "pbob" gives "bob". This is only reached when the rest of the word isn't all digits.
            string prefixedName = typed[1..];
            index = NameMatch.Find(names, prefixedName);
            if (index >= 0)
                typed = prefixedName;
        }
        if (index < 0)
            return CommandResult.Error($"There is no player '{typed}'.");

        // names was built from all in the same order, so the index carries over.
        var match = all[index];
        // A dead player can't be flown to. "go to me" refuses the same way.
        if (!match.IsAlive)
            return CommandResult.Error($"{match.Name} is dead.");

        // The compact form matched PlayerClientId, but the target is keyed by ClientId.
        var target = Navigation.MoveTarget.Player(match.ClientId, match.Name);
        return CommandResult.StartBehavior(new Navigation.MoveToBehavior(navigator, target));
    }

    /// <summary>
    /// Returns the first entry whose PlayerClientId equals the parsed number. Returns -1 when the
    /// text isn't plain digits or overflows a ulong.
    /// </summary>
    private static int FindPlayerByPlayerClientId(System.Collections.Generic.IReadOnlyList<Navigation.PlayerInfo> players, string typed)
    {
        if (!ulong.TryParse(typed, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out ulong playerId))
        {
            return -1;
        }

        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].PlayerClientId == playerId)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Only "p" or "#" followed by plain digits qualifies, so "p", "#", "p-3" and "pbob" don't. The
    /// digits come back as typed: "p007" gives "007", which later parses as 7.
    /// </summary>
    private static bool TryGetCompactPlayerId(string typed, out string? clientId)
    {
        // "p372" and "#372" name a player by client id.
        string digits;
        if (typed.Length > 1 && char.ToLowerInvariant(typed[0]) == 'p')
        {
            digits = typed[1..];
        }
        else if (typed.Length > 1 && typed[0] == '#')
        {
            digits = typed[1..];
        }
        else
        {
            clientId = "";
            return false;
        }

        if (!ulong.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            clientId = "";
            return false;
        }

        clientId = digits;
        return true;
    }

    /// <summary>
    /// Flies to whoever sent the command, looked up by the sender's ClientId. With no sender there
    /// is no one to fly to.
    /// </summary>
    private static CommandResult ExecuteGoToMe(DroneCore core, string[] args)
    {
        if (args.Length != 0)
            return NoArguments(GoToMe);

        if (core.Navigator is not { } navigator)
            return CantMove();

        if (core.Players is not { } players)
            return CommandResult.Error("This drone can't find players.");

        if (core.CurrentSender is not { } sender)
            return CommandResult.Error("'go to me' needs a player who sent it.");

        if (!players.TryGetPlayer(sender.ClientId, out var player))
            return CommandResult.Error("Couldn't find your player.");

        if (!player.IsAlive)
            return CommandResult.Error("You aren't alive.");

        var target = Navigation.MoveTarget.Player(player.ClientId, player.Name);
        return CommandResult.StartBehavior(new Navigation.MoveToBehavior(navigator, target));
    }

    /// <summary>
    /// A fire exit of 0 from TryParseDoor means the main entrance.
    /// </summary>
    private static CommandResult ExecuteThroughDoor(DroneCore core, string keyword, bool inside, string[] args)
    {
        if (!TryParseDoor(args, out int fireExit))
            return CommandResult.Error($"Usage: {keyword} {DoorUsage}");

        if (core.Navigator is not { } navigator)
            return CantMove();

        var target = inside ? Navigation.MoveTarget.InsideVia(fireExit) : Navigation.MoveTarget.OutsideVia(fireExit);
        return CommandResult.StartBehavior(new Navigation.MoveToBehavior(navigator, target));
    }

    /// <summary>
    /// How a "go inside"/"go outside" names the door: the main entrance, or fire exit n.  No words at all
    /// name the main entrance too.
    /// <paramref name="fireExit"/> is the 1-based fire exit number, or zero for the main entrance.
    /// </summary>
    internal static bool TryParseDoor(string[] args, out int fireExit)
    {
        // Set before any return, so the no-words and "entrance" forms report zero.
        fireExit = 0;

        if (args.Length == 0 || (args.Length == 1 && string.Equals(args[0], "entrance", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Accepts exactly "fire exit <n>", case blind, with n at least 1. "fire exit 0" and "fire
        // exit -2" are usage errors.
        return args.Length == 3
            && string.Equals(args[0], "fire", StringComparison.OrdinalIgnoreCase)
            && string.Equals(args[1], "exit", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(args[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out fireExit)
            && fireExit >= 1;
    }
}
