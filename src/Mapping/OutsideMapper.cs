/*
 * Runs once entrance IDs are known. It gathers the EntranceTeleport objects and the dry outside AI
 * nodes and turns them into OutsideTarget objects in a fixed order. It then passes the array and
 * the moon's scene to MapService.SetOutsideTargets. When no moon scene can be found, nothing is
 * published for the round. Positions are snapped onto the navmesh where possible, and the raw
 * position is kept otherwise. OutsideTarget later calls FindInsideEntrance and GetInsidePoint to
 * look up an entrance's building-side teleport once it exists.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core.Mapping;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace LCDrone.Mapping;

/// <summary>
/// Maps a moon's outside into named navigation targets from the ship, the
/// entrance teleports and the dry outside nav nodes.
/// </summary>
/// <remarks>
/// Teleports are split by <c>isEntranceToBuilding</c> into outside and inside
/// halves and sorted by entranceId, then by position. Each outside entrance is
/// paired with the inside teleport sharing its entranceId; when several outside
/// entrances share an ID only the first is mapped. Outside nodes are sorted by
/// distance from the landing spot and clustered into numbered outside points.
/// </remarks>
internal static class OutsideMapper
{
    /// <summary>How far a target position may be snapped onto the navmesh.</summary>
    private const float NavMeshSnapDistance = 3f;

    /// <summary>Matching tolerance when attributing an inside entrance to a room.</summary>
    private const float EntranceRoomDistance = 2f;

    /// <summary>
    /// Builds the outside targets once the entrance IDs are set. Logs any
    /// failure so a bug here never breaks the caller.
    /// </summary>
    internal static void OnExitIdsSet()
    {
        try
        {
            // Build either publishes a full target set or returns early without touching
            // MapService, so an exception here leaves the previous state as it was.
            Build();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to map the outside targets: {ex}");
        }
    }

    private static void Build()
    {
        RoundManager? roundManager = RoundManager.Instance;
        StartOfRound? startOfRound = StartOfRound.Instance;
        // Both singletons must exist, because the ship, the nodes and the landing spot all come
        // from them.
        if (roundManager == null || startOfRound == null)
        {
            return;
        }

        var outsideEntrances = new List<EntranceTeleport>();
        var insideEntrances = new List<EntranceTeleport>();
        // FindObjectsOfType returns active objects in no guaranteed order, so both halves are
        // sorted below.
        foreach (EntranceTeleport teleport in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            (teleport.isEntranceToBuilding ? outsideEntrances : insideEntrances).Add(teleport);
        }

        // Sorting by ID puts outside entrances that share an ID next to each other, which the
        // previousId check relies on. The position tie-break then picks the same survivor for the
        // same layout.
        outsideEntrances.Sort(CompareEntrances);
        insideEntrances.Sort(CompareEntrances);

        var targets = new List<OutsideTarget>();
        // The middle-of-ship node is preferred; otherwise the landing position is used, and with
        // neither there is no ship target.
        Transform? shipPosition = startOfRound.middleOfShipNode != null ? startOfRound.middleOfShipNode : startOfRound.shipLandingPosition;
        if (shipPosition != null)
        {
            // The ship position isn't snapped, so onNavMesh is false. The transform is passed as a
            // live anchor, so Position follows the ship as it moves.
            targets.Add(new OutsideTarget("ship", "Ship", OutsideTargetKind.Ship, 0, shipPosition.position, onNavMesh: false, shipPosition));
        }

        // The list is sorted by ID, so comparing each entrance against the previous one is enough
        // to skip duplicate IDs.
        int previousId = -1;
        foreach (EntranceTeleport outside in outsideEntrances)
        {
            if (outside.entranceId == previousId)
            {
                Plugin.Logger.LogWarning($"Several outside entrances use entranceId {outside.entranceId}, only mapping the first one.");
                continue;
            }

            previousId = outside.entranceId;
            // Find returns the first matching inside teleport in sorted order, or null when it
            // hasn't spawned. The target then looks it up itself later.
            targets.Add(CreateEntranceTarget(outside,
                insideEntrances.Find(inside => inside.entranceId == outside.entranceId)));
        }

        GameObject[] outsideNodes = GetDryOutsideNodes(roundManager);
        // Without a landing position, the world origin serves as the distance reference.
        Vector3 shipPos = startOfRound.shipLandingPosition != null ? startOfRound.shipLandingPosition.position : Vector3.zero;
        // Ordering nodes by distance from the ship before clustering is what makes the outside
        // spot numbers grow outward from the landing spot.
        Array.Sort(outsideNodes, (a, b) => CompareByDistance(a.transform.position, b.transform.position, shipPos));

        var positions = new List<Vec3>(outsideNodes.Length);
        foreach (GameObject node in outsideNodes)
        {
            // positions keeps the same order as outsideNodes, so a cluster's AnchorIndex points
            // straight back into outsideNodes.
            positions.Add(InteriorMapper.ToVec3(node.transform.position));
        }

        foreach (OutsideCluster cluster in OutsideClusterer.Cluster(positions, InteriorMapper.Settings.OutsideMergeRadius))
        {
            // If the anchor node can't be snapped, its raw position is used and the target is
            // marked as off the navmesh.
            bool onNavMesh = TrySnap(outsideNodes[cluster.AnchorIndex].transform.position, out Vector3 snapped);
            targets.Add(new OutsideTarget($"outside {cluster.Number}", $"Outside {cluster.Number}",
                OutsideTargetKind.OutsidePoint, cluster.Number, snapped, onNavMesh));
        }

        Scene moonScene = GetMoonScene(outsideEntrances, outsideNodes);
        if (!moonScene.IsValid())
        {
            // Returning here discards the targets built above, so MapService keeps whatever it
            // held before.
            Plugin.Logger.LogWarning("Couldn't find the moon scene, outside targets are unavailable this round.");
            return;
        }

        MapService.SetOutsideTargets(targets.ToArray(), moonScene);
    }

    /// <summary>
    /// Builds the target for one outside entrance from its paired inside teleport,
    /// snapping the position onto the navmesh and locating the room it leads into.
    /// </summary>
    private static OutsideTarget CreateEntranceTarget(EntranceTeleport outside, EntranceTeleport? inside)
    {
        int entranceId = outside.entranceId;
        bool onNavMesh = TrySnap(GetEntrancePoint(outside), out Vector3 position);
        // ID 0 is the main entrance, with Number 0. Any other ID becomes a fire exit with Number
        // set to that ID, so entranceId 2 gives key "fire exit 2".
        if (entranceId == 0)
        {
            return new OutsideTarget("entrance", "Entrance", OutsideTargetKind.Entrance, 0, entranceId, position, onNavMesh, outside, inside);
        }

        return new OutsideTarget($"fire exit {entranceId}", $"Fire exit {entranceId}", OutsideTargetKind.FireExit, entranceId, entranceId, position, onNavMesh, outside, inside);
    }

    /// <summary>
    /// Returns the inside half of an entrance pair by ID, or null while the level's
    /// teleports haven't spawned yet. When several match, the first by
    /// <see cref="CompareEntrances"/> wins, so the choice is stable.
    /// </summary>
    internal static EntranceTeleport? FindInsideEntrance(int entranceId)
    {
        EntranceTeleport? best = null;
        // Scans every teleport on each call and keeps the lowest building-side match by
        // CompareEntrances; the result is null when none is found.
        foreach (EntranceTeleport teleport in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (teleport.isEntranceToBuilding || teleport.entranceId != entranceId)
            {
                continue;
            }

            if (best == null || CompareEntrances(teleport, best) < 0)
            {
                best = teleport;
            }
        }

        return best;
    }

    /// <summary>
    /// The navmesh-snapped exit point and the room it leads into, for a target's
    /// "inside connects to" drop-off.
    /// </summary>
    internal static void GetInsidePoint(EntranceTeleport inside, out Vector3 position, out int room)
    {
        // When snapping fails, position already holds the raw entrance point.
        TrySnap(GetEntrancePoint(inside), out position);
        // The room is searched within EntranceRoomDistance (2 units) of the snapped point first.
        if (!MapService.TryGetNearestRoom(position, EntranceRoomDistance, out room))
        {
            // The snapped point didn't attribute to any room; fall back to the
            // teleport's own position.
            MapService.TryGetNearestRoom(inside.transform.position, EntranceRoomDistance, out room);
        }
    }

    /// <summary>The entrance's own entrance point, or its position when it has none.</summary>
    private static Vector3 GetEntrancePoint(EntranceTeleport entrance)
    {
        return entrance.entrancePoint == null ? entrance.transform.position : entrance.entrancePoint.position;
    }

    private static GameObject[] GetDryOutsideNodes(RoundManager roundManager)
    {
        // The dry node list is rebuilt on demand when it is empty, missing or its first entry has
        // been destroyed.
        if (!HasNodes(roundManager.outsideAIDryNodes))
        {
            roundManager.GetOutsideAINodes(dryNodesOnly: true);
        }

        // If the dry list is still empty, all outside AI nodes are used instead.
        GameObject[]? nodes = HasNodes(roundManager.outsideAIDryNodes) ? roundManager.outsideAIDryNodes : roundManager.outsideAINodes;
        if (nodes is null)
        {
            return Array.Empty<GameObject>();
        }

        // Destroyed nodes are filtered out, so callers can read transform on every remaining
        // entry.
        return Array.FindAll(nodes, node => node != null);
    }

    /// <summary>
    /// Only the first element is checked for destruction; GetDryOutsideNodes filters the rest.
    /// </summary>
    private static bool HasNodes(GameObject[]? nodes) => nodes != null && nodes.Length > 0 && nodes[0] != null;

    /// <summary>
    /// The moon scene is where the entrances (or, failing that, the outside nodes) live.
    /// </summary>
    private static Scene GetMoonScene(List<EntranceTeleport> outsideEntrances, GameObject[] nodes)
    {
        // The scene of the first sorted outside entrance takes precedence over any node's scene.
        if (outsideEntrances.Count > 0)
        {
            return outsideEntrances[0].gameObject.scene;
        }

        if (nodes.Length > 0)
        {
            return nodes[0].scene;
        }

        // The default Scene fails IsValid, which Build treats as no moon scene.
        return default;
    }

    /// <summary>
    /// Snaps a position onto the navmesh for the pathfinder. Falls back to the raw
    /// position when snapping fails, so a target is always usable as a destination.
    /// </summary>
    private static bool TrySnap(Vector3 position, out Vector3 snapped)
    {
        // Samples within NavMeshSnapDistance (3 units) across all areas (mask -1) and returns the
        // closest navmesh point found.
        if (NavMesh.SamplePosition(position, out NavMeshHit hit, NavMeshSnapDistance, -1))
        {
            snapped = hit.position;
            return true;
        }

        snapped = position;
        return false;
    }

    private static int CompareEntrances(EntranceTeleport a, EntranceTeleport b)
    {
        int cmp = a.entranceId.CompareTo(b.entranceId);
        // Position breaks ties between equal IDs, so the order doesn't depend on the order
        // FindObjectsOfType returns.
        return cmp != 0 ? cmp : InteriorMapper.ComparePositions(a.transform.position, b.transform.position);
    }

    private static int CompareByDistance(Vector3 a, Vector3 b, Vector3 origin)
    {
        // Squared distances order points the same way as true distances without the square root;
        // equal distances fall back to comparing positions.
        int cmp = (a - origin).sqrMagnitude.CompareTo((b - origin).sqrMagnitude);
        return cmp != 0 ? cmp : InteriorMapper.ComparePositions(a, b);
    }
}
