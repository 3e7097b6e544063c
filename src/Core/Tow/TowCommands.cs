/*
 * Builds the tow command's reply texts and runs the command. A bare "tow" grabs a two-handed item
 * or body, "tow d<n>" hooks disabled drone n, and either form drops the load when something is
 * already towed. Execute checks argument syntax, the host's module switch, the fitted tow module,
 * a navigator and tow-capable cargo in that order, so an earlier failure hides any later ones.
 */
using LCDrone.Core.Cargo;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;
using LCDrone.Core.Navigation;
using LCDrone.Core.TerminalScreen;

namespace LCDrone.Core.Tow;

public static class TowCommands
{
    public const string Tow = "tow";
    public const string Usage = "Usage: tow [d<n>]";
    public const string CantTowItself = "A drone can't tow itself.";

    public static string NoTowModule(int droneId)
    {
        return string.Format("Drone {0} has no tow. Buy one: {1} {2}", droneId, "module buy", Tow);
    }

    public static string TowFull(string name)
    {
        return "The tow already holds " + name + ". Send tow to drop it.";
    }

    public static string OutOfRange(int droneId, bool inside)
    {
        return string.Format("Drone {0} isn't {1}.", droneId, RangeText(inside));
    }

    public static string RangeText(bool inside)
    {
        if (!inside)
            return string.Format("within {0:0} m", ITowDroneCargo.TowDroneRange);
        return string.Format("in this room or within {0:0} m", ITowDroneCargo.TowDroneRangeInside);
    }

    /// <summary>
    /// Maps each refusal to its sentence; None and any unlisted value fall through to the generic
    /// text, so callers test for None first.
    /// </summary>
    public static string DroneRefused(DroneTowRefusal refusal, int droneId)
    {
        switch (refusal)
        {
            case DroneTowRefusal.NotFound:
                return string.Format("There is no drone {0}.", droneId);
            case DroneTowRefusal.NotDisabled:
                return string.Format("Drone {0} isn't disabled; only disabled drones are towed.", droneId);
            case DroneTowRefusal.TowedByOther:
                return string.Format("Drone {0} is already being towed.", droneId);
            case DroneTowRefusal.OnShip:
                return string.Format("Drone {0} is already on the ship.", droneId);
            default:
                return string.Format("Can't tow drone {0}.", droneId);
        }
    }

    internal static void Register(DroneCore core)
    {
        core.Commands.Register(new DroneCommand(Tow, "Tow a two-handed item or body, or disabled drone n (tow module). While towing: drop it.",
            (context, args) => Execute(core, args),
            "[d<n>]", false, null, DroneCommandKind.Behavior, false, "drop [all]/cargo/tow [d<n>] - Drop, list, tow."));
    }

    private static CommandResult Execute(DroneCore core, string[] args)
    {
        // 0 stands for "no drone given"; a bare command leaves it at 0 and takes the item-tow path
        // below.
        int droneNumber = 0;
        if (args.Length != 0 && !DroneScreenInput.TryParseDroneNumber(args, out droneNumber))
            return CommandResult.Error(Usage);

        IDroneModuleBay bay = core.ModuleBay;
        if (bay != null && !bay.Enabled)
            return CommandResult.Error("Modules are switched off by the host.");
        if (core.Modules.Get(Tow) == null)
            return CommandResult.Error(NoTowModule(core.DroneId));

        IDroneNavigator navigator = core.Navigator;
        if (navigator == null)
            return BuiltInCommands.CantMove();

        IDroneCargo cargo = core.Cargo;
        if (!(cargo is ITowDroneCargo towCargo))
            return CommandResult.Error("This drone can't tow.");

        // Sending tow while something is towed acts as drop, but with a drone argument it is
        // rejected rather than dropping.
        if (cargo.Hold.TryGetTowed(out CargoItem towed))
        {
            if (args.Length != 0)
                return CommandResult.Error(TowFull(towed.Name));
            return DropTowed(core, cargo, towed);
        }

        if (droneNumber == 0)
            return CommandResult.StartBehavior(new TowItemBehavior(cargo, navigator, core.Report));
        if (droneNumber == core.DroneId)
            return CommandResult.Error(CantTowItself);

        // Refusal is checked before range, so a missing or active drone is reported as such rather
        // than as out of range; the range limit follows whether the drone is inside.
        DroneTowRefusal refusal = towCargo.CheckTowDrone(droneNumber);
        if (refusal != DroneTowRefusal.None)
            return CommandResult.Error(DroneRefused(refusal, droneNumber));
        if (!towCargo.IsDroneInRange(droneNumber))
            return CommandResult.Error(OutOfRange(droneNumber, towCargo.IsInside));

        // The behavior itself rechecks the tow slot and the refusal on each tick until it hooks.
        return CommandResult.StartBehavior(new TowDroneBehavior(cargo, navigator, droneNumber, core.Report));
    }

    private static CommandResult DropTowed(DroneCore core, IDroneCargo cargo, CargoItem towed)
    {
        // If a scrap-collecting behavior is running, it is told to ignore the towed item's id
        // before the drop happens.
        CollectScrapBehavior collect = core.Runner.Active as CollectScrapBehavior;
        collect?.IgnoreDroppedItem(towed.Id);
        return CommandResult.Instant(CargoText.FormatDropped(CargoDrops.DropTowed(cargo)));
    }
}
