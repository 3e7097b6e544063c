using System;
using System.Collections.Generic;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Modules;
using LCDrone.Core.Turret;

namespace LCDrone.Core.Modules;

// The bay operations every caller shares, so a rule (price, limit, type)
// can't drift between them. Each check returns a refusal the caller reports.
public static class ModuleActions
{
    /// <summary>
    /// Checks run in this order: switch, teleporter, stock cap, credits. The price is filled in
    /// before the later refusals, so the caller can show it with them.
    /// </summary>
    public static ModuleRefusal CheckBuy(IDroneModuleBay bay, ModuleDefinition definition,
        out int price)
    {
        price = 0;
        if (!bay.Enabled)
            return ModuleRefusal.SwitchedOff;
        price = bay.GetPrice(definition);
        if (definition.NeedsShipTeleporter && !bay.ShipTeleporterOwned)
            return ModuleRefusal.NeedsShipTeleporter;
        // The ship holds at most 99 of each module.
        if (bay.Stock.CountOf(definition) >= 99)
            return ModuleRefusal.StockFull;
        return bay.Credits >= price ? ModuleRefusal.None : ModuleRefusal.NotEnoughCredits;
    }

    // A full ammo stock is reported before missing credits.
    public static ModuleRefusal CheckBuyAmmo(IDroneModuleBay bay, out int price)
    {
        price = 0;
        if (!bay.Enabled)
            return ModuleRefusal.SwitchedOff;
        price = bay.AmmoPackPrice;
        if (!bay.AmmoStock.CanBuyPack)
            return ModuleRefusal.StockFull;
        return bay.Credits >= price ? ModuleRefusal.None : ModuleRefusal.NotEnoughCredits;
    }

    // Only the bay's ammo stock grows: the turret reloads from it when it is
    // installed.
    public static ModuleRefusal BuyAmmo(IDroneModuleBay bay, out int price)
    {
        var refusal = CheckBuyAmmo(bay, out price);
        if (refusal != ModuleRefusal.None)
            return refusal;
        // The charge comes first; if it fails, stock and ammo stay unchanged and nothing is
        // committed.
        if (!bay.TryCharge(price))
            return ModuleRefusal.Failed;
        bay.AmmoStock.AddPack();
        bay.Commit();
        return ModuleRefusal.None;
    }

    /// <summary>
    /// The layout is checked before the stock, so a full drone or taken slot is reported before a
    /// missing module.
    /// </summary>
    public static ModuleRefusal CheckInstall(IDroneModuleBay bay, ModuleDefinition definition,
        bool idle, out int slot)
    {
        slot = -1;
        if (!bay.Enabled)
            return ModuleRefusal.SwitchedOff;
        if (!bay.OnShip)
            return ModuleRefusal.NotOnShip;
        if (!idle)
            return ModuleRefusal.Busy;
        var refusal = bay.Layout.CheckPlace(definition, out slot);
        if (refusal != ModuleRefusal.None)
            return refusal;
        return bay.Stock.CountOf(definition) > 0 ? ModuleRefusal.None : ModuleRefusal.NotInStock;
    }

    public static ModuleRefusal CheckUninstall(IDroneModuleBay bay, ModuleDefinition definition,
        bool idle)
    {
        if (!bay.Enabled)
            return ModuleRefusal.SwitchedOff;
        if (!bay.Layout.Contains(definition))
            return ModuleRefusal.NotInstalled;
        if (!bay.OnShip)
            return ModuleRefusal.NotOnShip;
        if (!idle)
            return ModuleRefusal.Busy;
        // The module must fit back into the stock, which holds at most 99 of each.
        return bay.Stock.CountOf(definition) >= 99
            ? ModuleRefusal.StockFull : ModuleRefusal.None;
    }

    public static ModuleRefusal Buy(IDroneModuleBay bay, ModuleDefinition definition, out int price)
    {
        var refusal = CheckBuy(bay, definition, out price);
        if (refusal != ModuleRefusal.None)
            return refusal;
        if (!bay.TryCharge(price))
            return ModuleRefusal.Failed;
        bay.Stock.Add(definition);
        // A turret leaves the shop loaded: it comes with 5 bursts.
        if (definition == ModuleCatalog.Turret)
            bay.AmmoStock.Return(5);
        bay.Commit();
        return ModuleRefusal.None;
    }

    public static ModuleRefusal Install(DroneCore core, IDroneModuleBay bay,
        ModuleDefinition definition, out int slot)
    {
        var refusal = CheckInstall(bay, definition, core.Runner.IsIdle, out slot);
        if (refusal != ModuleRefusal.None)
            return refusal;
        // Place and take happen together: a module fitted without leaving the
        // stock, or the other way round, would be a free copy on disk.
        if (!bay.Layout.Place(definition, slot))
            return ModuleRefusal.Failed;
        if (!bay.Stock.TryTake(definition))
        {
            // Undoes the placement, so a failed take leaves the layout as it was.
            bay.Layout.Remove(definition);
            return ModuleRefusal.Failed;
        }
        Reconcile(core, bay.Layout, bay.Enabled);
        // The module failed to start; layout and stock go back to how they were before the
        // install.
        if (core.Modules.Get(definition.Id) == null)
        {
            bay.Layout.Remove(definition);
            bay.Stock.Add(definition);
            return ModuleRefusal.Failed;
        }
        // The turret reloads from the bay's ammo stock.
        if (definition == ModuleCatalog.Turret && core.Turret is { } turret)
        {
            // Only what the ammo stock actually hands over is loaded into the turret.
            var reloaded = TurretAmmo.ReloadAmount(turret.Ammo, bay.AmmoStock.Count);
            if (reloaded > 0 && bay.AmmoStock.TryTake(reloaded))
                turret.SetAmmo(turret.Ammo + reloaded);
        }
        bay.Commit();
        return ModuleRefusal.None;
    }

    // Takes a module from the frame back to the ship's stock, mirroring
    // Install: taken and stocked together, only where it's fitted and the
    // drone is idle.
    public static ModuleRefusal Uninstall(DroneCore core, IDroneModuleBay bay,
        ModuleDefinition definition)
    {
        var refusal = CheckUninstall(bay, definition, core.Runner.IsIdle);
        if (refusal != ModuleRefusal.None)
            return refusal;
        // Removed from the layout before Reconcile, so Reconcile is what detaches the running
        // module.
        bay.Layout.Remove(definition);
        bay.Stock.Add(definition);
        // The turret leaves loaded: what's in it returns to the bay's pool.
        if (definition == ModuleCatalog.Turret && core.Turret is { } turret
            && turret.Ammo > 0)
        {
            // The turret is emptied after its ammo is returned, so the same bursts aren't counted
            // twice.
            bay.AmmoStock.Return(turret.Ammo);
            turret.SetAmmo(0);
        }
        Reconcile(core, bay.Layout, bay.Enabled);
        bay.Commit();
        return ModuleRefusal.None;
    }

    // Attaches every module the layout and switch call for, detaches the rest.
    // Returns the ones that failed to start: a foreign or defective mod must not
    // wedge the drone, so the caller removes those from the layout.
    public static List<ModuleDefinition> Reconcile(DroneCore core, DroneModuleLayout layout,
        bool enabled) =>
        Reconcile(core, layout, enabled, ModuleCatalog.All);

    internal static List<ModuleDefinition> Reconcile(DroneCore core, DroneModuleLayout layout,
        bool enabled, IEnumerable<ModuleDefinition> catalog)
    {
        var failed = new List<ModuleDefinition>();
        foreach (var definition in catalog)
        {
            // Switched off, nothing is wanted, so every running module is detached.
            var wanted = enabled && layout.Contains(definition);
            var running = core.Modules.Get(definition.Id) != null;
            if (wanted && !running)
            {
                Start(core, definition);
                // Start swallows its errors, so failure is detected by the module still being
                // absent.
                if (core.Modules.Get(definition.Id) == null)
                    failed.Add(definition);
            }
            else if (!wanted && running)
            {
                // A running task is stopped before its module is pulled out from under it.
                if (!core.Runner.IsIdle)
                    core.Stop(CancelReason.Stopped);
                core.Modules.Detach(definition.Id);
            }
        }
        return failed;
    }

    // Reconcile, and what doesn't start is taken off and put back in the
    // ship's stock.
    public static List<ModuleDefinition> Settle(DroneCore core, DroneModuleLayout layout,
        ModuleInventory stock, bool enabled) =>
        Settle(core, layout, stock, enabled, ModuleCatalog.All);

    internal static List<ModuleDefinition> Settle(DroneCore core, DroneModuleLayout layout,
        ModuleInventory stock, bool enabled, IEnumerable<ModuleDefinition> catalog)
    {
        var failed = Reconcile(core, layout, enabled, catalog);
        foreach (var definition in failed)
        {
            layout.Remove(definition);
            // Add returns false at the 99 cap; the module is then lost rather than left fitted.
            core.LogError(stock.Add(definition)
                ? $"Module '{definition.Id}' could not be started; it was taken off and put back in the ship's stock."
                : $"Module '{definition.Id}' could not be started and the ship's stock of it is full; it was taken off and is lost.");
        }
        return failed;
    }

    private static void Start(DroneCore core, ModuleDefinition definition)
    {
        try
        {
            var module = definition.Create();
            // Reconcile looks modules up by the definition's id; a module with another id would
            // never be found, so it would be started again on every pass.
            if (module == null || module.Id != definition.Id)
            {
                core.LogError($"Module '{definition.Id}' created a module with another id, it isn't started.");
                return;
            }
            core.Modules.Attach(module);
        }
        catch (Exception exception)
        {
            core.LogError($"Module '{definition.Id}' could not be started: {exception}");
        }
    }
}
