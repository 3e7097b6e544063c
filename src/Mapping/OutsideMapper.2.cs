using System;
using System.Collections.Generic;
using LCDrone.Core.Mapping;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace LCDrone.Mapping
{
    /// Resolves the moon side of the map: the ship, the entrances and the spots a
    /// piece of scrap is lying at.
    internal static class OutsideMapper
    {
        /// How far off the navigation mesh a spot can be and still be snapped onto it.
        private const float NavMeshSnapDistance = 3f;

        /// How far an entrance may be from a room for that room to count as its own.
        private const float EntranceRoomDistance = 2f;

        /// <summary>
        /// Exceptions are logged and swallowed, so a failed build changes nothing in MapService and
        /// never reaches the caller.
        /// </summary>
        internal static void OnExitIdsSet()
        {
            try
            {
                Build();
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"Failed to map the outside targets: {exception}");
            }
        }

        private static void Build()
        {
            var roundManager = RoundManager.Instance;
            var start = StartOfRound.Instance;
            if (roundManager == null || start == null)
            {
                // Without both singletons nothing is built and the previous targets stay.
                return;
            }

            var outsideEntrances = new List<EntranceTeleport>();
            var insideEntrances = new List<EntranceTeleport>();
            // isEntranceToBuilding separates the outside ends from the inside ends.
            foreach (var teleport in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                (teleport.isEntranceToBuilding ? outsideEntrances : insideEntrances).Add(teleport);
            }

            // FindObjectsOfType has no promised order, so sort for the same order everywhere.
            outsideEntrances.Sort(CompareEntrances);
            // Inside ends are sorted the same way, so the Find below returns the same end that
            // FindInsideEntrance would.
            insideEntrances.Sort(CompareEntrances);

            var targets = new List<OutsideTarget>();

            // The middle of the ship, falling back to its landing position; the target
            // follows it live.
            var shipPosition = start.middleOfShipNode != null ? start.middleOfShipNode : start.shipLandingPosition;
            // Without either transform there's no ship target, but entrances and outside spots are
            // still built.
            if (shipPosition != null)
            {
                targets.Add(new OutsideTarget("ship", "Ship", OutsideTargetKind.Ship, 0, shipPosition.position, onNavMesh: false, liveAnchor: shipPosition));
            }

            // Only the first outside entrance for each id is mapped.
            var lastIdentified = -1;
            foreach (var outside in outsideEntrances)
            {
                // The list is sorted by id, so duplicates are adjacent and comparing with the
                // previous id is enough.
                if (outside.entranceId == lastIdentified)
                {
                    Plugin.Logger.LogWarning($"Several outside entrances use entranceId {outside.entranceId}, only mapping the first one.");
                    continue;
                }

                lastIdentified = outside.entranceId;
                // This can be null; the target then looks its inside end up later on its own.
                var inside = insideEntrances.Find(candidate => candidate.entranceId == outside.entranceId);
                targets.Add(CreateEntranceTarget(outside, inside));
            }

            var nodes = GetDryOutsideNodes(roundManager);

            // Nodes are ordered by their distance from the ship.
            Vector3 reference = start.shipLandingPosition != null ? start.shipLandingPosition.position : Vector3.zero;

            // Ties fall back to the nodes' positions, so the order doesn't depend on the
            // order they were found in.
            Array.Sort(nodes, (a, b) => CompareByDistance(a.transform.position, b.transform.position, reference));

            // positions keeps the same indices as nodes, which lets cluster.AnchorIndex index
            // nodes directly.
            var positions = new List<Vec3>(nodes.Length);
            foreach (var node in nodes)
            {
                positions.Add(InteriorMapper.ToVec3(node.transform.position));
            }

            // Nearby nodes are merged into one numbered outside spot.
            foreach (var cluster in OutsideClusterer.Cluster(positions, InteriorMapper.Settings.OutsideMergeRadius))
            {
                // Off the navigation mesh, the raw node position is kept and onNavMesh records the
                // miss.
                var onNavMesh = TrySnap(nodes[cluster.AnchorIndex].transform.position, out var position);
                targets.Add(new OutsideTarget(
                    $"outside {cluster.Number}",
                    $"Outside {cluster.Number}",
                    OutsideTargetKind.OutsidePoint,
                    cluster.Number,
                    position,
                    onNavMesh));
            }

            // The scene comes from the first outside entrance, else the first node; with neither,
            // nothing is set and MapService keeps what it held.
            var scene = GetMoonScene(outsideEntrances, nodes);
            if (!scene.IsValid())
            {
                Plugin.Logger.LogWarning("Couldn't find the moon scene, outside targets are unavailable this round.");
                return;
            }

            MapService.SetOutsideTargets(targets.ToArray(), scene);
        }

        private static OutsideTarget CreateEntranceTarget(EntranceTeleport outside, EntranceTeleport insideEntrance)
        {
            var entranceId = outside.entranceId;

            var onNavMesh = TrySnap(GetEntrancePoint(outside), out var position);
            // Id 0 becomes the single target of kind Entrance with number 0; every other id
            // becomes "fire exit N", with N as both its number and its entrance id.
            if (entranceId == 0)
            {
                return new OutsideTarget("entrance", "Entrance", OutsideTargetKind.Entrance, 0, entranceId, position, onNavMesh, outside, insideEntrance);
            }

            return new OutsideTarget($"fire exit {entranceId}", $"Fire exit {entranceId}", OutsideTargetKind.FireExit, entranceId, entranceId, position, onNavMesh, outside, insideEntrance);
        }

        /// The inside end of an entrance by its id. When several share it, the lowest
        /// by <see cref="CompareEntrances"/> wins rather than whichever
        /// FindObjectsOfType happens to yield first.
        internal static EntranceTeleport FindInsideEntrance(int entranceId)
        {
            EntranceTeleport best = null;
            foreach (var teleport in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (!teleport.isEntranceToBuilding && teleport.entranceId == entranceId
                    && (best == null || CompareEntrances(teleport, best) < 0))
                {
                    best = teleport;
                }
            }

            return best;
        }

        /// The walkable point an entrance arrives at, and the room nearest to it.
        internal static void GetInsidePoint(EntranceTeleport inside, out Vector3 position, out int room)
        {
            TrySnap(GetEntrancePoint(inside), out position);
            // The snapped point is tried first, then the entrance's own transform, both within 2
            // m. If both miss, room is whatever the failed lookup left, which is 0 while no map is
            // ready.
            if (!MapService.TryGetNearestRoom(position, EntranceRoomDistance, out room))
            {
                MapService.TryGetNearestRoom(inside.transform.position, EntranceRoomDistance, out room);
            }
        }

        private static Vector3 GetEntrancePoint(EntranceTeleport entrance) =>
            entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;

        /// The dry spots outside, falling back to all outside nodes. Fills the dry
        /// nodes in first when they aren't there yet.
        private static GameObject[] GetDryOutsideNodes(RoundManager roundManager)
        {
            // Only the first element is checked, so a list that is empty or starts with null
            // triggers the refill.
            if (!HasNodes(roundManager.outsideAIDryNodes))
            {
                roundManager.GetOutsideAINodes(true);
            }

            var nodes = HasNodes(roundManager.outsideAIDryNodes) ? roundManager.outsideAIDryNodes : roundManager.outsideAINodes;
            if (nodes == null)
            {
                return Array.Empty<GameObject>();
            }

            // Null entries are removed so that sorting and clustering can use every node.
            return Array.FindAll(nodes, node => node != null);
        }

        private static bool HasNodes(GameObject[] nodes) => nodes != null && nodes.Length > 0 && nodes[0] != null;

        private static Scene GetMoonScene(List<EntranceTeleport> outsideEntrances, GameObject[] nodes)
        {
            if (outsideEntrances.Count > 0)
            {
                return outsideEntrances[0].gameObject.scene;
            }

            if (nodes.Length > 0)
            {
                return nodes[0].scene;
            }

            return default;
        }

        private static bool TrySnap(Vector3 position, out Vector3 snapped)
        {
            // The search covers 3 m across all areas; on a miss the input position is returned
            // along with false.
            if (NavMesh.SamplePosition(position, out var hit, NavMeshSnapDistance, NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }

            snapped = position;
            return false;
        }

        private static int CompareEntrances(EntranceTeleport a, EntranceTeleport b)
        {
            var byId = a.entranceId.CompareTo(b.entranceId);
            // Ties are broken by position, so entrances that share an id sort the same way on
            // every machine.
            return byId != 0 ? byId : InteriorMapper.ComparePositions(a.transform.position, b.transform.position);
        }

        private static int CompareByDistance(Vector3 a, Vector3 b, Vector3 origin)
        {
            // Squared distances order the same way as plain distances, without taking a square
            // root.
            var byDistance = (a - origin).sqrMagnitude.CompareTo((b - origin).sqrMagnitude);
            return byDistance != 0 ? byDistance : InteriorMapper.ComparePositions(a, b);
        }
    }
}
