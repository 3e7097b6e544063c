/*
 * Adapts one DroneController and the game's terminal to IDroneModuleBay. Prices come from config,
 * credits from the terminal's group credits, and module and ammo stock from DroneFleetSave's
 * shared instances. TryCharge takes credits on the terminal and syncs them to clients. Commit
 * pushes the drone's module layout out and records the stock in the fleet save.
 */
using System.Collections.Generic;
using LCDrone.Core.Modules;
using LCDrone.Core.Turret;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

internal sealed class DroneModuleBay : IDroneModuleBay
{
    private readonly DroneController drone;
    private Terminal? terminal;

    internal DroneModuleBay(DroneController drone) => this.drone = drone;

    public bool Enabled => Plugin.BoundConfig.ModulesEnabled.Value;
    public bool OnShip => drone.IsOnShipNow;
    public int Credits => FindTerminal()?.groupCredits ?? 0;
    public ModuleInventory Stock => DroneFleetSave.ModuleStock;
    public DroneModuleLayout Layout => drone.ModuleLayout;
    public TurretAmmoStock AmmoStock => DroneFleetSave.AmmoStock;
    public int AmmoPackPrice => Plugin.BoundConfig.TurretAmmoPrice.Value;

    public int GetPrice(ModuleDefinition definition)
    {
        // Compared by reference against the catalog entries; any other definition uses its
        // DefaultPrice.
        if (definition == ModuleCatalog.Scanner) return Plugin.BoundConfig.ScannerPrice.Value;
        if (definition == ModuleCatalog.Receiver) return Plugin.BoundConfig.ReceiverPrice.Value;
        if (definition == ModuleCatalog.Tow) return Plugin.BoundConfig.TowPrice.Value;
        if (definition == ModuleCatalog.Turret) return Plugin.BoundConfig.TurretPrice.Value;
        if (definition == ModuleCatalog.Lamp) return Plugin.BoundConfig.LampPrice.Value;
        return definition.DefaultPrice;
    }

    public bool ShipTeleporterOwned => IsShipTeleporterOwned();

    /// <summary>
    /// The first unlockable whose prefab holds a non-inverse ShipTeleporter decides the result:
    /// owned if unlocked by a player or already unlocked.
    /// </summary>
    internal static bool IsShipTeleporterOwned()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return false;
        foreach (var unlockable in StartOfRound.Instance.unlockablesList.unlockables)
        {
            if (unlockable?.prefabObject == null) continue;
            var teleporter = unlockable.prefabObject.GetComponentInChildren<ShipTeleporter>(true);
            if (teleporter != null && !teleporter.isInverseTeleporter)
                return unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked;
        }
        return false;
    }

    public bool TryCharge(int credits)
    {
        var terminal = FindTerminal();
        // Negative amounts and short balances are refused with nothing taken; for example, 100
        // credits against a cost of 150 returns false.
        if (terminal == null || credits < 0 || terminal.groupCredits < credits) return false;
        // Refused while the fleet save isn't Ready, so no credits are taken when the stock can't
        // be recorded.
        if (!DroneFleetSave.Ready)
        {
            Plugin.Logger.LogWarning($"[Drone {drone.DroneId}] Module purchase refused: the drone fleet save isn't available.");
            return false;
        }
        terminal.groupCredits -= credits;
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        return true;
    }

    public void Commit()
    {
        drone.SyncModulesFromServer();
        DroneFleetSave.UpdateModuleStock();
    }

    public IReadOnlyList<int> DronesWith(ModuleDefinition definition)
    {
        var ids = new List<int>();
        foreach (var item in DroneRegistry.All)
            if (item != null && item.ModuleLayout.Contains(definition)) ids.Add(item.DroneId);
        // Ids are returned in ascending order.
        ids.Sort();
        return ids;
    }

    /// <summary>
    /// Caches the first Terminal found; Unity's null check finds a new one if the cached terminal
    /// was destroyed.
    /// </summary>
    private Terminal? FindTerminal() => terminal != null ? terminal : terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
}
