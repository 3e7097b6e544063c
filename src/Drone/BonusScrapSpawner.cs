using System;
using System.Collections.Generic;
using System.Linq;
using LCDrone.Cargo;
using LCDrone.Core.Scanning;
using LCDrone.Mapping;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone
{
    // Host-side spawner of the bonus scrap the drone's sensors turn up. Native spawn
    // points are preferred, otherwise a navmesh location in the target's room.
    internal sealed class BonusScrapSpawner : IBonusScrapSpawner
    {
        // Mask of the navmesh areas scrap may rest on: everything but area 13.
        private const int ScrapAreaMask = ~(1 << 13);

        // How many native spawn points in the room are tried before falling back to
        // a point of the room itself.
        private const int SpawnAttempts = 8;

        // The size of the box around a room's point a fallback spot is searched in.
        private const float FallbackRadius = 3f;

        /// <summary>
        /// One instance is shared by every spawner; it drives the pick, the spawn spot and the
        /// variants.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        private readonly DroneController drone;

        internal BonusScrapSpawner(DroneController drone)
        {
            this.drone = drone;
        }

        /// <summary>
        /// The config is a percentage. For example, 25 gives 0.25 and 250 is clamped to 1.0.
        /// </summary>
        public double Chance => Mathf.Clamp(Plugin.BoundConfig.ScanBonusChance.Value, 0f, 100f) / 100d;

        public bool TrySpawn(int room, out BonusScrapFound found, out string? error)
        {
            found = default;
            var rounds = RoundManager.Instance;
            var level = rounds != null ? rounds.currentLevel : null;
            // Spawning runs only on the server; any missing piece makes it fail before anything is
            // picked.
            if (rounds == null || level == null || level.spawnableScrap == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                error = "there is no level.";
                return false;
            }

            // The moon's scrap roster, each option keeping its index in the level's list.
            var options = new List<BonusScrapOption>();
            for (var index = 0; index < level.spawnableScrap.Count; index++)
            {
                var item = level.spawnableScrap[index]?.spawnableItem;
                if (item != null && item.spawnPrefab != null && item.isScrap)
                {
                    // Each option keeps its index so that the picked option maps back to
                    // level.spawnableScrap below.
                    options.Add(new BonusScrapOption(index, level.spawnableScrap[index].rarity, item.minValue, item.maxValue));
                }
            }

            // The pick and the value roll are delegated, with the value scaled by the round's
            // multiplier.
            if (!BonusScrap.TryPick(options, rounds.scrapValueMultiplier, random, out var picked, out var value))
            {
                error = "this moon has no scrap to hide.";
                return false;
            }

            var scrap = level.spawnableScrap[picked.Index].spawnableItem;
            if (!TryFindSpawnPoint(rounds, room, scrap, out var position))
            {
                error = $"no place for it in room {room}.";
                return false;
            }

            var go = UnityEngine.Object.Instantiate(scrap.spawnPrefab, position, Quaternion.identity);
            var grabbable = go.GetComponent<GrabbableObject>();
            var networked = go.GetComponent<NetworkObject>();
            // A prefab lacking either component is destroyed before Spawn, so nothing half-made
            // goes onto the network.
            if (grabbable == null || networked == null)
            {
                UnityEngine.Object.Destroy(go);
                error = $"{scrap.itemName} isn't a networked item.";
                return false;
            }

            // Its resting rotation, no fall, and the rolled value.
            go.transform.rotation = Quaternion.Euler(scrap.restingRotation);
            grabbable.fallTime = 0f;
            grabbable.scrapValue = value;
            // These fields are set before Spawn so they're in place when the object goes live.
            networked.Spawn();

            var meshVariants = scrap.meshVariants;
            // -1 means the item has no variants; the chosen indices are passed along with the item
            // to SendBonusScrap.
            var shown = meshVariants != null && meshVariants.Length > 0 ? random.Next(meshVariants.Length) : -1;
            var materialVariants = scrap.materialVariants;
            var colored = materialVariants != null && materialVariants.Length > 0 ? random.Next(materialVariants.Length) : -1;

            drone.SendBonusScrap(grabbable, value, shown, colored);
            Plugin.Logger.LogInfo($"[Drone {drone.DroneId}] Scan uncovered {scrap.itemName} ({value}) in room {room}.");
            found = new BonusScrapFound(scrap.itemName, value);
            error = null;
            return true;
        }

        private static bool TryFindSpawnPoint(RoundManager rounds, int room, Item item, out Vector3 position)
        {
            // The native scrap points in the room that could still hold an item.
            var candidates = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>()
                .Where(spawn =>
                    spawn != null && spawn.spawnWithParent == null && (!spawn.spawnedItemsCopyPosition || !spawn.spawnUsed)
                    && ScrapItems.RoomOf(spawn.transform.position) == room)
                .ToList();

            // The item's own spawn groups narrow it to the spots native spawning draws
            // from for that type; if the room has none of those, any spot in the room.
            var groups = item.spawnPositionTypes;
            if (groups != null && groups.Count > 0)
            {
                // Narrowing happens only when at least one spot matches, so an item's groups never
                // empty the list.
                var typed = candidates.Where(spawn => groups.Contains(spawn.spawnableItems)).ToList();
                if (typed.Count > 0)
                {
                    candidates = typed;
                }
            }

            var lift = Vector3.up * item.verticalOffset;
            // At most 8 tries, and the same spot can be drawn more than once.
            for (var attempt = 0; attempt < SpawnAttempts && candidates.Count > 0; attempt++)
            {
                var spawn = candidates[random.Next(candidates.Count)];
                if (spawn.spawnedItemsCopyPosition)
                {
                    // Marking the spot used keeps later spawns off it through the filter above.
                    spawn.spawnUsed = true;
                    position = spawn.transform.position;
                    return true;
                }

                // The random point has to land back in the same room to be accepted; otherwise
                // another spot is tried.
                var point = rounds.GetRandomNavMeshPositionInBoxPredictable(spawn.transform.position, spawn.itemSpawnRange, default, random, ScrapAreaMask, 1f);
                if (ScrapItems.RoomOf(point) == room)
                {
                    position = point + lift;
                    return true;
                }
            }

            // No native point worked out: put it somewhere in the room itself.
            if (MapService.TryGetRoomPoint(room, out var centre))
            {
                var point = rounds.GetRandomNavMeshPositionInBoxPredictable(centre, FallbackRadius, default, random, ScrapAreaMask, 1f);
                // This always succeeds once the room has a point: if the random spot leaves the
                // room, the room point itself is used.
                position = (ScrapItems.RoomOf(point) == room ? point : centre) + lift;
                return true;
            }

            position = default;
            return false;
        }
    }
}
