/*
 * Keeps the server's record of owned drones, module stock and turret ammo stock as one JSON string
 * under a single key in DawnLib's current save container. BeginSession resets all state and starts
 * RestoreWhenReady, which waits for the save and drone prefab, loads the record, respawns the
 * restorable drones and only then sets sessionReady. From then on, purchase, update, loss and
 * removal calls change the in-memory fleet and set dirty. FlushOnVanillaSave writes that state
 * when the vanilla save runs in ship phase. The restoring and clearing flags make these update
 * methods return early while this class is spawning or despawning drones itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dawn;
using LCDrone.Core.Modules;
using LCDrone.Core.Save;
using LCDrone.Core.Turret;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

internal static class DroneFleetSave
{
    /// <summary>
    /// True only on the server after a load that succeeded and while the container isn't flagged
    /// corrupt; TryCharge in the module bay refuses purchases while this is false.
    /// </summary>
    internal static bool Ready => SessionLoaded && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    /// <summary>
    /// Container health is checked again on every read, so a container flagged corrupt later turns
    /// Ready false mid-session.
    /// </summary>
    private static bool SessionLoaded => sessionReady && !loadRejected && save != null && IsContainerHealthy(save);
    private static readonly NamespacedKey SaveKey = NamespacedKey.From("lcdrone", "fleet");

    /// <summary>
    /// Looked up once by reflection, public or not; if the property isn't found this is null and
    /// IsContainerHealthy treats every container as unhealthy, which turns persistence off.
    /// </summary>
    private static readonly PropertyInfo? CorruptedContainers = typeof(PersistentDataContainer).GetProperty(
        "HasCorruptedData",
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

    private static PersistentDataContainer? save;
    private static StartOfRound? session;
    private static bool sessionReady;
    private static bool restoring;
    private static bool clearing;
    /// <summary>
    /// Once set, it stays set until the next BeginSession and blocks every Write.
    /// </summary>
    private static bool loadRejected;
    /// <summary>
    /// Set by any change to the fleet or stock; cleared only after a Write that didn't throw.
    /// </summary>
    private static bool dirty;

    private const float GiveDockDelay = 3f;

    private static DroneFleetState fleet = DroneFleetState.CreateEmpty();
    private static ModuleInventory moduleStock = new();
    private static TurretAmmoStock ammoStock = new(0);
    /// <summary>
    /// SchemaVersion of the loaded snapshot; 0 when there was no saved JSON or loading failed.
    /// </summary>
    private static int loadedSchema;
    private const int FirstSchemaWithDock = 6;

    internal static ModuleInventory ModuleStock => moduleStock;
    internal static TurretAmmoStock AmmoStock => ammoStock;

    /// <summary>
    /// Server only; a second call with the same StartOfRound returns early, so the restore isn't
    /// started twice.
    /// </summary>
    internal static void BeginSession(StartOfRound startOfRound)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        if (session == startOfRound) return;

        session = startOfRound;
        save = null;
        sessionReady = false;
        restoring = false;
        clearing = false;
        loadRejected = false;
        dirty = false;
        fleet = DroneFleetState.CreateEmpty();
        moduleStock = new ModuleInventory();
        ammoStock = new TurretAmmoStock(0);
        // The coroutine runs on the StartOfRound object, so it ends if that object is destroyed.
        startOfRound.StartCoroutine(RestoreWhenReady(startOfRound));
    }

    // A fleet someone already has gets the dock here, once, shortly after it's back.
    private static IEnumerator GiveDockToOldSave(StartOfRound startOfRound)
    {
        yield return new WaitForSeconds(GiveDockDelay);
        // Skipped if a new session began or the ship object is gone during the wait.
        if (session != startOfRound || startOfRound == null) yield break;
        if (fleet.ActiveCount > 0) DockGrant.EnsureDockUnlocked("the save has drones from before the dock");
    }

    /// <summary>
    /// Polls once per frame until both the save and the drone prefab exist. A container found
    /// corrupt aborts at once, and a warning is logged once after 10 seconds of real time.
    /// </summary>
    private static IEnumerator RestoreWhenReady(StartOfRound startOfRound)
    {
        var waitStarted = Time.realtimeSinceStartup;
        var warned = false;
        while (session == startOfRound && startOfRound != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            save = DawnLib.GetCurrentSave();
            if (save != null && !IsContainerHealthy(save))
            {
                loadRejected = true;
                Plugin.Logger.LogError("DawnLib's current save is corrupt or its corruption guard is unavailable. Drone persistence is disabled to protect the shared save file.");
                yield break;
            }
            if (save != null && DroneSpawner.FindPrefab() != null) break;
            if (!warned && Time.realtimeSinceStartup - waitStarted > 10f)
            {
                warned = true;
                Plugin.Logger.LogWarning("Waiting for DawnLib save data and the drone prefab before restoring the fleet.");
            }
            yield return null;
        }
        // The wait loop also exits when the session changes or the server stops, so these
        // conditions are checked again before loading.
        if (session != startOfRound || startOfRound == null || save == null
            || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) yield break;

        if (!Load())
        {
            loadRejected = true;
            Plugin.Logger.LogError("Drone fleet save could not be loaded. Purchases are disabled for this session to protect saved drones.");
            yield break;
        }

        // Stock and ammo are copied before spawning so the finally block can put them back if the
        // restore doesn't finish.
        restoring = true;
        var spawned = new List<DroneController>();
        var docked = new List<DroneController>();
        var stock = moduleStock.ToRecords();
        var ammo = ammoStock.Count;
        try
        {
            foreach (var record in fleet.GetRestorable())
            {
                // A yield break inside the try still runs the finally block, which despawns
                // whatever was spawned so far.
                if (session != startOfRound || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) yield break;
                var drone = DroneSpawner.SpawnOnShip(out var status, record.Id, record.Health, false, record.ResetCharges, record.Disabled, record.Upgrades, record.Modules, record.TurretAmmo);
                if (drone == null)
                {
                    Plugin.Logger.LogError($"Could not restore drone {record.Id}: {status}. Purchases are disabled to avoid replacing saved drones.");
                    // One failed drone aborts the whole restore; sessionReady stays false, so
                    // Ready stays false for this session.
                    yield break;
                }
                spawned.Add(drone);
                if (record.Docked) docked.Add(drone);
            }

            // Set before RestoreDocked and UpdateOwned run, because UpdateOwned returns early
            // unless Ready is true and restoring is false.
            sessionReady = true;
            restoring = false;
            foreach (var drone in docked) drone.RestoreDocked();
            foreach (var drone in spawned) UpdateOwned(drone);
            UpdateModuleStock();
            // Example: a save with schema 5 and two active drones gets the dock grant; schema 0,
            // meaning no saved JSON, never does.
            if (fleet.ActiveCount > 0 && loadedSchema > 0 && loadedSchema < FirstSchemaWithDock)
                startOfRound.StartCoroutine(GiveDockToOldSave(startOfRound));
        }
        finally
        {
            if (!sessionReady)
            {
                // Drones spawned before the restore stopped are taken down again.
                foreach (var drone in spawned) drone.DespawnFromServer();
                // Stock is put back only for the same session, since a new BeginSession has
                // already replaced these fields.
                if (session == startOfRound)
                {
                    moduleStock = ModuleInventory.FromRecords(stock);
                    ammoStock = new TurretAmmoStock(ammo);
                }
            }
            restoring = false;
        }
    }

    /// <summary>
    /// State is emptied first, so every false return leaves an empty fleet. A missing key counts as
    /// success with an empty fleet, but an empty or whitespace string fails.
    /// </summary>
    private static bool Load()
    {
        loadedSchema = 0;
        fleet = DroneFleetState.CreateEmpty();
        moduleStock = new ModuleInventory();
        ammoStock = new TurretAmmoStock(0);
        if (save == null || !IsContainerHealthy(save)) return false;
        try
        {
            if (!save.TryGet<string>(SaveKey, out var json)) return true;
            if (string.IsNullOrWhiteSpace(json))
            {
                Plugin.Logger.LogError("Drone fleet save JSON is empty.");
                return false;
            }

            var snapshot = JsonUtility.FromJson<DroneFleetSnapshot>(json);
            loadedSchema = snapshot != null ? snapshot.SchemaVersion : 0;
            // On failure, error holds the message that is logged below.
            var cleaned = DroneFleetState.TryLoad(snapshot, out var loaded, out var error, Plugin.BoundConfig.LegacyMaxHealthValue, CompletedQuotas);
            if (!cleaned)
            {
                Plugin.Logger.LogError(error);
                return false;
            }
            fleet = loaded;
            // Lost drones are kept for LostDroneRetentionQuotas quotas after their loss.
            if (fleet.PruneLost(CompletedQuotas, Plugin.BoundConfig.LostDroneRetentionQuotas.Value).Count > 0) dirty = true;
            moduleStock = ModuleInventory.FromRecords(fleet.GetStock());
            ammoStock = new TurretAmmoStock(fleet.AmmoStock);
            return true;
        }
        catch (System.Exception exception)
        {
            Plugin.Logger.LogError($"Failed to read drone fleet save: {exception}");
            fleet = DroneFleetState.CreateEmpty();
            moduleStock = new ModuleInventory();
            ammoStock = new TurretAmmoStock(0);
            return false;
        }
    }

    /// <summary>
    /// Only spawned, owned drones are added; the save is marked dirty if any add reported a change.
    /// </summary>
    internal static void CommitPurchase(IReadOnlyList<DroneController> drones)
    {
        if (!Ready || restoring || clearing) return;
        var changed = false;
        foreach (var drone in drones)
        {
            if (drone != null && drone.IsSpawned && drone.IsOwned)
                changed |= fleet.TryAddOwned(
                    drone.PersistentId, drone.Health, drone.ResetCharges, drone.IsDisabled, drone.Upgrades.ToRecords(), drone.ModuleLayout.ToRecords());
        }
        if (changed) dirty = true;
    }

    internal static void UpdateOwned(DroneController drone)
    {
        if (!Ready || restoring || clearing || !drone.IsOwned) return;
        // The compound assignment `|=` on bools doesn't short-circuit, so all five updates run
        // even after one reports a change.
        var changed = fleet.TryUpdateHull(drone.PersistentId, drone.Health, drone.ResetCharges, drone.IsDisabled);
        changed |= fleet.TryUpdateUpgrades(drone.PersistentId, drone.Upgrades.ToRecords());
        changed |= fleet.TryUpdateModules(drone.PersistentId, drone.ModuleLayout.ToRecords());
        changed |= fleet.TryUpdateTurretAmmo(drone.PersistentId, drone.TurretAmmo);
        changed |= fleet.TryUpdateDocked(drone.PersistentId, drone.DockedForSave);
        if (changed) dirty = true;
    }

    internal static void UpdateModuleStock()
    {
        if (!Ready || restoring || clearing) return;
        var changed = fleet.TryUpdateStock(moduleStock.ToRecords());
        changed |= fleet.TryUpdateAmmoStock(ammoStock.Count);
        if (changed) dirty = true;
    }

    /// <summary>
    /// 0 when TimeOfDay doesn't exist yet.
    /// </summary>
    private static int CompletedQuotas => TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;

    internal static void MarkLost(DroneController drone)
    {
        if (!Ready || restoring || clearing || !drone.IsOwned) return;
        if (fleet.TryMarkLost(drone.PersistentId, drone.Health, drone.ResetCharges, drone.IsDisabled, CompletedQuotas))
            dirty = true;
    }

    internal static void RemoveOwned(DroneController drone)
    {
        if (!Ready || restoring || clearing || !drone.IsOwned) return;
        if (fleet.RemoveOwned(drone.PersistentId))
            dirty = true;
    }

    /// <summary>
    /// Runs even when not Ready. It despawns every registered drone and empties the in-memory data,
    /// but writes the empty fleet only if the session was trusted before clearing; otherwise the
    /// stored JSON is left as it was.
    /// </summary>
    internal static void ClearForRunReset()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        clearing = true;
        try
        {
            var sessionTrusted = sessionReady && !loadRejected && save != null && IsContainerHealthy(save);
            // Iterates over a copy, so the registry can change while drones are despawned.
            foreach (var drone in DroneRegistry.All.ToArray()) drone?.DespawnFromServer();
            fleet.Clear();
            moduleStock.Clear();
            ammoStock.Clear();
            // Fetched here if missing, but an untrusted session still only logs and never writes.
            save ??= DawnLib.GetCurrentSave();
            if (sessionTrusted && save != null)
            {
                Write();
            }
            else if (save != null)
            {
                Plugin.Logger.LogWarning("Fleet was not loaded safely; quota reset left its saved data untouched.");
            }
            // An untrusted session stays not ready, so purchases stay refused after the reset.
            sessionReady = sessionTrusted;
        }
        finally
        {
            clearing = false;
        }
    }

    /// <summary>
    /// Writes only on the host, outside challenge files, while the ship is in orbit and no level is
    /// loading or dungeon generating.
    /// </summary>
    internal static void FlushOnVanillaSave(GameNetworkManager gameNetworkManager)
    {
        if (!dirty || !SessionLoaded || restoring || clearing || !gameNetworkManager.isHostingGame) return;
        var start = StartOfRound.Instance;
        if (start == null || start.isChallengeFile || !start.inShipPhase || start.beganLoadingNewLevel
            || RoundManager.Instance != null && RoundManager.Instance.dungeonIsGenerating)
            return;
        Write();
    }

    private static void Write()
    {
        if (save == null || loadRejected || !IsContainerHealthy(save)) return;
        try
        {
            var json = JsonUtility.ToJson(fleet.Snapshot());
            // dirty is cleared only after Set returns, so a write that throws is tried again at
            // the next flush.
            save.Set(SaveKey, json);
            dirty = false;
        }
        catch (System.Exception exception)
        {
            Plugin.Logger.LogError($"Failed to save drone fleet: {exception}");
        }
    }

    /// <summary>
    /// The reflected property must return an enumerable of containers; a container listed there by
    /// reference is unhealthy. A missing property, a non-enumerable value or any exception also
    /// counts as unhealthy.
    /// </summary>
    private static bool IsContainerHealthy(PersistentDataContainer container)
    {
        try
        {
            if (CorruptedContainers?.GetValue(null) is not System.Collections.IEnumerable corrupted) return false;
            foreach (var item in corrupted) if (ReferenceEquals(item, container)) return false;
            return true;
        }
        catch (System.Exception exception)
        {
            Plugin.Logger.LogError($"Could not inspect DawnLib save corruption state: {exception}");
            return false;
        }
    }
}
