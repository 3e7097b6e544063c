/*
 * Wires the cargo verbs into one core's command registry and turns each typed command into a
 * CommandResult. Every handler first rejects extra words, then checks that the core has what the
 * command needs (a navigator to move, a cargo to carry) before acting. Collect and deliver return
 * behaviours for the core's runner to play out over time, while drop, cargo and the yes/no answers
 * finish at once with a message. Drop and the answers look at the runner's active behaviour, so
 * they can act in the middle of a collect or a question without stopping it.
 */
using LCDrone.Core.Behaviors;
using LCDrone.Core.Commands;
using LCDrone.Core.Navigation;

namespace LCDrone.Core.Cargo;

/// <summary>Registers the collect, deliver, drop, cargo and question commands for one core.</summary>
public static class CargoCommands
{
    public const string CollectScrap = "collect scrap";

    /// <summary>Short form. The long name is what the help shows.</summary>
    public const string Collect = "collect";

    public const string Deliver = "deliver";
    public const string Drop = "drop";
    public const string DropAll = "drop all";
    public const string Cargo = "cargo";
    public const string Yes = "yes";
    public const string No = "no";
    /// <summary>
    /// Collect and deliver both show this single line, while drop, drop all and cargo share
    /// DropHelpLine.
    /// </summary>
    const string CollectHelpLine = "collect scrap / deliver - Get scrap, bring it.";

    internal const string DropHelpLine = "drop [all]/cargo/tow [d<n>] - Drop, list, tow.";
    const string EquipmentAnswerHelpLine = "yes/y, no/n - Answer the drone's question.";

    /// <summary>How long the tow gets to settle inside the ship before it is dropped.</summary>
    public const float TowSettleSeconds = 0.8f;

    /// <summary>
    /// Collect and deliver are registered as Behavior commands, which start a run. Cargo is marked
    /// readOnly because it only reads the hold. The short forms "collect", "y" and "n" are aliases
    /// of the full command names.
    /// </summary>
    internal static void Register(DroneCore core)
    {
        var commands = core.Commands;
        commands.Register(new DroneCommand(CollectScrap,
            "Pick up the scrap in this room (outside: around the drone).",
            (context, args) => ExecuteCollect(core, args),
            aliases: new[] { Collect }, kind: DroneCommandKind.Behavior, helpLine: CollectHelpLine));
        commands.Register(new DroneCommand(Deliver, "Fly to the ship and drop the cargo there.",
            (context, args) => ExecuteDeliver(core, args),
            kind: DroneCommandKind.Behavior, helpLine: CollectHelpLine));
        commands.Register(new DroneCommand(Drop, "Drop the last collected item.",
            (context, args) => ExecuteDrop(core, all: false, args), helpLine: DropHelpLine));
        commands.Register(new DroneCommand(DropAll, "Drop everything.",
            (context, args) => ExecuteDrop(core, all: true, args), helpLine: DropHelpLine));
        commands.Register(new DroneCommand(Cargo, "List what the drone carries.",
            (context, args) => args.Length == 0 ? ExecuteCargo(core) : BuiltInCommands.NoArguments(Cargo),
            readOnly: true, helpLine: DropHelpLine));
        commands.Register(new DroneCommand(Yes, "Say yes to the drone's question.",
            (context, args) => ExecuteEquipmentAnswer(core, pickup: true, args),
            aliases: new[] { "y" }, helpLine: EquipmentAnswerHelpLine));
        commands.Register(new DroneCommand(No, "Say no to the drone's question.",
            (context, args) => ExecuteEquipmentAnswer(core, pickup: false, args),
            aliases: new[] { "n" }, helpLine: EquipmentAnswerHelpLine));
    }

    static CommandResult CantCarry()
    {
        return CommandResult.Error("This drone can't carry anything.");
    }

    static CommandResult ExecuteCollect(DroneCore core, string[] args)
    {
        // Collect takes no arguments. Any extra word is refused before the navigator or cargo is
        // looked at.
        if (args.Length != 0)
        {
            return BuiltInCommands.NoArguments(CollectScrap);
        }

        var navigator = core.Navigator;
        if (navigator == null)
        {
            return BuiltInCommands.CantMove();
        }

        var cargo = core.Cargo;
        if (cargo == null)
        {
            return CantCarry();
        }

        // Whether the core has a "tow" module decides canTow. The name is never set from this
        // command.
        bool hasTow = core.Modules.Get("tow") != null;
        // The scope of the sweep, the room or the area around the drone, is not picked here. Only
        // the parts the behaviour needs are handed over.
        return CommandResult.StartBehavior(new CollectScrapBehavior(
            cargo, navigator, core.Report, canTow: hasTow));
    }

    static CommandResult ExecuteDeliver(DroneCore core, string[] args)
    {
        if (args.Length != 0)
        {
            return BuiltInCommands.NoArguments(Deliver);
        }

        var navigator = core.Navigator;
        if (navigator == null)
        {
            return BuiltInCommands.CantMove();
        }

        var cargo = core.Cargo;
        if (cargo == null)
        {
            return CantCarry();
        }

        // An empty hold is refused up front, so deliver never flies to the ship with nothing to
        // drop.
        if (cargo.Hold.IsEmpty)
        {
            return CommandResult.Error("The drone isn't carrying anything.");
        }

        // A tow only counts as delivered once it is dragged inside. The plain path stops at
        // MoveTarget.Ship, which could leave the tow outside.
        if (cargo.Hold.IsTowing)
        {
            // The tow trails the drone: step inside, let it settle, drop, then move on.
            return CommandResult.StartBehavior(new SequenceBehavior(Deliver, new DroneBehavior[]
            {
                new MoveToBehavior(navigator, MoveTarget.ShipInside),
                new WaitBehavior(TowSettleSeconds, "let the tow settle"),
                new DropCargoBehavior(cargo, all: true, core.Report, true, "drop the cargo"),
                new MoveToBehavior(navigator, MoveTarget.Ship)
            }));
        }

        return CommandResult.StartBehavior(new SequenceBehavior(Deliver, new DroneBehavior[]
        {
            new MoveToBehavior(navigator, MoveTarget.Ship),
            new DropCargoBehavior(cargo, all: true, core.Report, true, "drop the cargo")
        }));
    }

    static CommandResult ExecuteDrop(DroneCore core, bool all, string[] args)
    {
        if (args.Length != 0)
        {
            // Drop and drop all share this usage text, since either one with extra words lands
            // here.
            return CommandResult.Error("Usage: drop [all]");
        }

        var cargo = core.Cargo;
        if (cargo == null)
        {
            return CantCarry();
        }

        if (cargo.Hold.IsEmpty)
        {
            return CommandResult.Error("The drone isn't carrying anything.");
        }

        // Every item in the hold is marked, even when only the newest is dropped.
        if (core.Runner.Active is CollectScrapBehavior collect)
        {
            // A running collect must not pick the dropped items back up.
            foreach (var item in cargo.Hold.Items)
            {
                // The ids are marked before the drop, because dropping removes the items from the
                // hold and they could not be read afterwards.
                collect.IgnoreDroppedItem(item.Id);
            }
        }

        // DropLast keeps taking the newest item until one lands. For example, with A, B and C in
        // the hold, if C lands nowhere it is counted as lost and B is dropped.
        var drop = all ? CargoDrops.DropAll(cargo) : CargoDrops.DropLast(cargo);
        return CommandResult.Instant(CargoText.FormatDropped(drop));
    }

    static CommandResult ExecuteCargo(DroneCore core)
    {
        // Telemetry: reads the hold, spends no time, passes during a run.
        var cargo = core.Cargo;
        return cargo == null
            ? CantCarry()
            : CommandResult.Instant(cargo.Hold.Format());
    }

    static CommandResult ExecuteEquipmentAnswer(DroneCore core, bool pickup, string[] args)
    {
        if (args.Length != 0)
        {
            return CommandResult.Error("Answer y/yes or n/no without extra words.");
        }

        // A waiting upgrade prompt takes the answer before any behaviour's question, so the
        // behaviour keeps waiting.
        if (core.UpgradePrompt.IsWaiting)
        {
            return core.UpgradePrompt.Answer(core.Upgrades, pickup, core.CurrentSender,
                BuiltInCommands.StationPurchaseMustWait(core, core.CurrentSender));
        }

        // A behaviour's own yes/no belongs only to that behaviour: a stray answer while
        // the drone is doing something else is an error, not an abandoned run.
        if (core.Runner.Active is IAsksQuestion asker && asker.WaitingForAnswer &&
            asker.TryAnswer(pickup, out string response))
        {
            // TryAnswer may give no text. The fallback still confirms that the answer was taken.
            return CommandResult.Instant(response ?? "Answer recorded.");
        }

        // The prefix names the drone, for example "d3:", so the reply says which drone had nothing
        // to answer.
        return CommandResult.Error($"d{core.DroneId}: Nothing is waiting for an answer.");
    }
}
