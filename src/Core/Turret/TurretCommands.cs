/*
 * Handles "turret" with on, off, reload or no verb (toggle), plus "turret status", and builds
 * their reply texts. Every path first goes through TryGetTurret, which checks the host's module
 * switch, the fitted turret module and the drone's turret object in that order. Reload moves ammo
 * from the module bay's stock into the turret only while the drone is on the ship, then commits
 * the bay. The magazine size is the literal 5 in every message and in the full check.
 */
using System;
using LCDrone.Core.Commands;
using LCDrone.Core.Modules;

namespace LCDrone.Core.Turret;

public static class TurretCommands
{
    public const string Turret = "turret";
    public const string On = "on";
    public const string Off = "off";
    public const string ReloadVerb = "reload";
    public const string StatusVerb = "status";
    public const string Usage = "Usage: turret [on|off|reload|status]";
    public const string AlreadyArmed = "The turret is already armed.";
    public const string AlreadyOff = "The turret is already off.";
    public const string Disarmed = "Turret off.";
    public const string NoTurret = "This drone has no turret.";
    public const string NoAmmoInStock = "No ammo in stock. Buy some: module buy ammo";

    private const string HelpGroup = "modules / module <verb> <name> - Fit modules.";

    public static string NoTurretModule(int droneId)
    {
        return string.Format("Drone {0} has no turret. Buy one: {1} {2}", droneId, "module buy", Turret);
    }

    public static string Armed(int ammo)
    {
        // Zero or negative ammo gets the empty warning instead of a count.
        if (ammo <= 0)
            return "Turret armed, but empty: turret reload on the ship.";
        return string.Format("Turret armed, {0}/{1} bursts. It hits players in the way.", ammo, 5);
    }

    public static string Status(bool armed, int ammo, int stock)
    {
        return string.Format("Turret {0}, {1}/{2} bursts. Ammo in stock: {3}.", armed ? "armed" : Off, ammo, 5, stock);
    }

    public static string NotOnShip(int droneId)
    {
        return string.Format("Drone {0} has to be on the ship to reload.", droneId);
    }

    public static string AlreadyFull()
    {
        return string.Format("The turret is already full ({0}/{1}).", 5, 5);
    }

    public static string Reloaded(int added, int loaded, int stock)
    {
        // Pluralises by count: 1 gives "burst", while 0 or 3 give "bursts".
        return string.Format("Reloaded {0} burst{1}: {2}/{3}. Ammo in stock: {4}.", added, added == 1 ? "" : "s", loaded, 5, stock);
    }

    internal static void Register(DroneCore core)
    {
        // Registered as its own two-word command; any extra argument is rejected.
        core.Commands.Register(new DroneCommand(Turret + " " + StatusVerb, "Show the turret's state and ammo.",
            (context, args) => args.Length != 0 ? BuiltInCommands.NoArguments(Turret + " " + StatusVerb) : ExecuteStatus(core),
            null, false, null, DroneCommandKind.Instant, true, HelpGroup));
        core.Commands.Register(new DroneCommand(Turret, "Arm, disarm or reload the turret.",
            (context, args) => Execute(core, args),
            "[on|off|reload]", false, null, DroneCommandKind.Instant, false, HelpGroup));
    }

    private static CommandResult ExecuteStatus(DroneCore core)
    {
        if (!TryGetTurret(core, out IDroneTurret turret, out CommandResult error))
            return error;
        // Stock shows 0 when the drone has no module bay.
        return CommandResult.Instant(Status(turret.Armed, turret.Ammo, core.ModuleBay?.AmmoStock.Count ?? 0));
    }

    private static CommandResult Execute(DroneCore core, string[] args)
    {
        if (args.Length > 1)
            return CommandResult.Error(Usage);

        // No argument becomes the empty verb, which means toggle; verbs match case-insensitively.
        string verb = args.Length == 0 ? "" : args[0];
        bool toggle = verb.Length == 0;
        bool on = string.Equals(verb, On, StringComparison.OrdinalIgnoreCase);
        bool off = string.Equals(verb, Off, StringComparison.OrdinalIgnoreCase);
        bool reload = string.Equals(verb, ReloadVerb, StringComparison.OrdinalIgnoreCase);
        // Verbs are parsed before the turret lookup, so a bad verb reports usage even on a drone
        // without a turret.
        if (!toggle && !on && !off && !reload)
            return CommandResult.Error(Usage);

        if (!TryGetTurret(core, out IDroneTurret turret, out CommandResult error))
            return error;

        if (reload)
            return Reload(core, turret);

        // Toggle flips the current state; for example, a bare "turret" on an armed turret disarms
        // it.
        bool arm = toggle ? !turret.Armed : on;
        if (turret.Armed == arm)
            return CommandResult.Instant(arm ? AlreadyArmed : AlreadyOff);

        // Passes the sender's client id, or null when there is no current sender.
        turret.SetArmed(arm, core.CurrentSender?.ClientId);
        return CommandResult.Instant(arm ? Armed(turret.Ammo) : Disarmed);
    }

    private static CommandResult Reload(DroneCore core, IDroneTurret turret)
    {
        IDroneModuleBay bay = core.ModuleBay;
        if (bay == null)
            return CommandResult.Error("This drone has no module bay.");
        if (!bay.OnShip)
            return CommandResult.Error(NotOnShip(core.DroneId));
        if (turret.Ammo >= 5)
            return CommandResult.Instant(AlreadyFull());

        // If the amount is zero or the take from stock fails, no ammo is reported and neither
        // turret nor stock is changed.
        int added = TurretAmmo.ReloadAmount(turret.Ammo, bay.AmmoStock.Count);
        if (added <= 0 || !bay.AmmoStock.TryTake(added))
            return CommandResult.Error(NoAmmoInStock);

        // The new load is clamped and set, and the bay is committed only after the stock take
        // succeeded.
        int loaded = TurretAmmo.ClampLoaded(turret.Ammo + added);
        turret.SetAmmo(loaded);
        bay.Commit();
        return CommandResult.Instant(Reloaded(added, loaded, bay.AmmoStock.Count));
    }

    private static bool TryGetTurret(DroneCore core, out IDroneTurret turret, out CommandResult error)
    {
        turret = null;
        error = null;
        IDroneModuleBay bay = core.ModuleBay;
        if (bay != null && !bay.Enabled)
        {
            error = CommandResult.Error("Modules are switched off by the host.");
            return false;
        }
        if (core.Modules.Get(Turret) == null)
        {
            error = CommandResult.Error(NoTurretModule(core.DroneId));
            return false;
        }
        turret = core.Turret;
        if (turret == null)
        {
            error = CommandResult.Error(NoTurret);
            return false;
        }
        return true;
    }
}
