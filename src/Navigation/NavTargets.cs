/*
 * Turns move targets into reachable navmesh positions, returning false with a user-facing error
 * text when a target is missing or unreachable. TryResolve dispatches on the target kind. Each
 * resolver sets its out values first, checks that the source object exists, then samples a point
 * with the shared AreaMask. Items and drones use ring probes to find a point within grab reach.
 * Doors are probed along their facing and scored, with a heavy penalty for points that have no
 * complete path to the ship. All connectivity checks reuse one static NavMeshPath.
 */
using System.Diagnostics.CodeAnalysis;
using GameNetcodeStuff;
using LCDrone.Cargo;
using LCDrone.Core.Cargo;
using LCDrone.Core.Navigation;
using LCDrone.Drone;
using LCDrone.Mapping;
using PathfindingLib.Utilities;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Experimental.AI;

namespace LCDrone.Navigation;

internal static class NavTargets
{
    /// <summary>
    /// Area mask passed to every sample, path and query call in this class.
    /// </summary>
    internal const int AreaMask = 6141;
    internal const float SampleDistance = 3f;
    /// <summary>
    /// Entrance probes try this tighter radius first and fall back to SampleDistance.
    /// </summary>
    private const float EntranceNearSampleDistance = 1.5f;
    /// <summary>
    /// Height differences up to this much from the door point add nothing to a candidate's score.
    /// </summary>
    private const float EntranceHeightTolerance = 1f;
    /// <summary>
    /// Added to a door candidate's score when it has no complete path to the ship, so any connected
    /// candidate at an ordinary distance wins.
    /// </summary>
    private const float DisconnectedPenalty = 1000f;
    private const float ItemProbeSampleDistance = 0.5f;
    /// <summary>
    /// Reach is ItemGrabMargin plus ItemGrabRange, 0.95 horizontally, measured from a point
    /// ItemGrabHeight above the navmesh point.
    /// </summary>
    private const float ItemGrabMargin = 0.15f;
    private const float ItemGrabHeight = 1f;
    private const float ItemGrabRange = 0.8f;
    private const int ItemProbeDirections = 12;
    /// <summary>
    /// Agent type used by NavMeshQuery.MapLocation.
    /// </summary>
    internal const int AgentTypeId = 0;
    /// <summary>
    /// Makes the mapping failure warning appear only once per session.
    /// </summary>
    private static bool loggedMapError;

    /// <summary>Ship-interior goals sit this far toward +x of the standard spot.</summary>
    internal const float FurtherInShipDistance = 1.5f;

    /// <summary>
    /// Caps the shifted local x. For example, a rest x of 7.2 plus 1.5 gives 8.7, which is clamped
    /// to 8.
    /// </summary>
    private const float FurtherInShipMaxX = 8f;

    /// <summary>
    /// Every kind not listed falls to the default branch and resolves to this drone's ship parking
    /// spot.
    /// </summary>
    internal static bool TryResolve(MoveTarget target, int droneId,
        out Vector3 position, out string error)
    {
        error = null;
        switch (target.Kind)
        {
            case MoveTargetKind.Room:
                return TryResolveRoom(target.Number, out position, out error);
            case MoveTargetKind.Outside:
                // Outside targets are looked up by the key "outside N".
                return TryResolveOutside($"outside {target.Number}",
                    $"There is no outside {target.Number}.", out position, out error);
            case MoveTargetKind.Entrance:
            case MoveTargetKind.FireExit:
                return TryResolveOutside(GetEntranceKey(target),
                    GetMissingEntranceText(target), out position, out error);
            case MoveTargetKind.Player:
                return TryResolvePlayer(target, out _, out _, out position, out error);
            case MoveTargetKind.Item:
                return TryResolveItem(target, out position, out error);
            case MoveTargetKind.Drone:
                return TryResolveDrone(target, out position, out error);
            case MoveTargetKind.Dock:
                return TryResolveDock(out position, out error);
            default:
                if (TryGetShipPoint(droneId, out position, target.IsFurtherInShip))
                    return true;
                error = "Can't find the ship's floor.";
                return false;
        }
    }

    /// <summary>
    /// Also hands back the player and their raw position, so callers can keep tracking a moving
    /// player after the sampled point is chosen.
    /// </summary>
    internal static bool TryResolvePlayer(MoveTarget target,
        [NotNullWhen(true)] out PlayerControllerB player, out Vector3 playerPosition,
        out Vector3 position, out string error)
    {
        playerPosition = default;
        position = default;
        if (!DronePlayers.TryGetLivingPlayer(target.PlayerClientId, out player))
        {
            error = MovingTargetTracker.FormatGone(target.PlayerName);
            return false;
        }
        playerPosition = player.transform.position;
        if (!TrySample(playerPosition, out position))
        {
            error = $"There is no reachable point near {target.PlayerName}.";
            // Clearing the player keeps the NotNullWhen(true) contract: on false the player is
            // always null.
            player = null;
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Resolves a scrap item to a reachable spot near it.</summary>
    internal static bool TryResolveItem(MoveTarget target, out Vector3 position, out string error)
    {
        position = default;
        // The item must both exist and pass the availability check for this target's pickup flag.
        if (!ScrapItems.TryGet(target.ItemId, out var item) || !ScrapItems.IsAvailable(item, target.Pickup))
        {
            error = CargoText.Gone(target.ItemName);
            return false;
        }
        if (!TrySampleGrabPoint(item.transform.position, out position))
        {
            error = $"There is no reachable point near {target.ItemName}.";
            return false;
        }
        error = null;
        return true;
    }

    private static bool TryResolveDrone(MoveTarget target,
        out Vector3 position, out string error)
    {
        position = default;
        // A registry entry that is null or not spawned counts as no drone.
        if (!DroneRegistry.TryGet(target.Number, out var other) || other == null || !other.IsSpawned)
        {
            error = $"There is no drone {target.Number}.";
            return false;
        }
        if (!TrySampleGrabPoint(other.transform.position, out position))
        {
            error = $"There is no reachable point near drone {target.Number}.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Picks the navmesh point horizontally nearest a position within grab reach, sampled at the position and on rings around it.</summary>
    private static bool TrySampleGrabPoint(Vector3 itemPosition, out Vector3 position)
    {
        var bestDistance = float.MaxValue;
        position = default;
        var found = false;
        // The item's own position is sampled with the wide radius first; the rings below add
        // tightly sampled points around it.
        if (NavMesh.SamplePosition(itemPosition, out var hit, SampleDistance, AreaMask))
            ConsiderItemPoint(itemPosition, hit.position, ref found, ref bestDistance, ref position);
        // Six radii times twelve directions gives 72 ring probes, each sampled within 0.5.
        for (var r = 0; r < itemProbeRadii.Length; r++)
        {
            var radius = itemProbeRadii[r];
            for (var i = 0; i < ItemProbeDirections; i++)
            {
                // Directions are 30 degrees apart, starting along +x.
                var angle = i * (Mathf.PI * 2 / ItemProbeDirections);
                var probe = itemPosition + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius;
                if (NavMesh.SamplePosition(probe, out var probeHit, ItemProbeSampleDistance, AreaMask))
                    ConsiderItemPoint(itemPosition, probeHit.position, ref found, ref bestDistance, ref position);
            }
        }
        return found;
    }

    private static void ConsiderItemPoint(Vector3 itemPosition, Vector3 navPosition,
        ref bool found, ref float bestDistance, ref Vector3 best)
    {
        var grabPoint = navPosition + Vector3.up * ItemGrabHeight;
        var outward = itemPosition - grabPoint;
        var reach = ItemGrabMargin + ItemGrabRange;
        // A candidate is rejected when the item lies more than 2.5 vertically from the raised grab
        // point, or more than 0.95 horizontally from it.
        if (Mathf.Abs(outward.y) > 2.5f || outward.x * outward.x + outward.z * outward.z > reach * reach)
            return;
        // Compared as squared horizontal distance. An item 0.6 and 0.3 away on x and z scores
        // 0.45, which is within the 0.9025 limit.
        var distance = outward.x * outward.x + outward.z * outward.z;
        // Ties keep the earlier candidate, so the direct sample beats an equally close ring point.
        if (distance >= bestDistance) return;
        found = true;
        bestDistance = distance;
        best = navPosition;
    }

    internal static bool TryResolveInsideDoor(MoveTarget target,
        out EntranceTeleport door, out Vector3 position, out string error)
    {
        door = null;
        position = default;
        error = null;
        // Returns false with a null error both for other kinds and for unknown entrance keys, so
        // callers can tell "not a door target" apart from a real failure.
        if (target.Kind != MoveTargetKind.Entrance && target.Kind != MoveTargetKind.FireExit)
            return false;
        if (!MapService.TryGetOutsideTarget(GetEntranceKey(target), out _))
            return false;
        // Fire exit number 0 stands for the main entrance throughout the door helpers.
        var fireExit = target.Kind == MoveTargetKind.Entrance ? 0 : target.Number;
        return TryResolveEntranceDoor(fireExit, true, out door, out position, out error);
    }

    internal static bool TryResolveEntranceDoor(int fireExit, bool insideDoor,
        out EntranceTeleport door, out Vector3 position, out string error)
    {
        door = null;
        position = default;
        var kindWord = fireExit == 0 ? "The main entrance" : $"Fire exit {fireExit}";
        if (!MapService.HasOutsideTargets)
        {
            error = "There are no outside targets yet.";
            return false;
        }
        if (!MapService.TryGetOutsideTarget(fireExit == 0 ? "entrance" : $"fire exit {fireExit}",
                out var outside))
        {
            error = fireExit == 0
                ? "This moon has no main entrance."
                : $"There is no fire exit {fireExit}.";
            return false;
        }
        // The inside door is required even when the outside door is requested.
        if (outside.InsideEntrance == null)
        {
            error = $"{kindWord} has no inside door in this interior.";
            return false;
        }
        door = insideDoor ? outside.InsideEntrance : outside.OutsideEntrance;
        // A missing door of the requested side is reported as unreachable, the same as a failed
        // sample.
        if (door == null || !TrySampleEntrancePoint(door, out position))
        {
            error = "There is no reachable point at the "
                    + (insideDoor ? "inside" : "outside") + " door of " + kindWord.ToLowerInvariant() + ".";
            door = null;
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Maps a point onto the navmesh with a NavMeshQuery, the way the route planner does.</summary>
    internal static bool TryMapLikePlanner(Vector3 point, out Vector3 position)
    {
        // On failure the caller gets the input point back, not a navmesh point.
        position = point;
        NavMeshQuery query = default;
        var allocated = false;
        try
        {
            // The Temp query is disposed in finally only if construction succeeded, so a throwing
            // constructor is not disposed.
            query = new NavMeshQuery(NavMeshWorld.GetDefaultWorld(), Allocator.Temp);
            allocated = true;
            var location = query.MapLocation(point, NavMeshQueryUtils.GetQueryExtents(), AgentTypeId, AreaMask);
            // A location MapLocation could not place is invalid; position stays the input point.
            if (!query.IsValid(location)) return false;
            position = location.position;
            return true;
        }
        catch (System.Exception e)
        {
            if (!loggedMapError)
            {
                loggedMapError = true;
                Plugin.Logger.LogWarning($"Couldn't map a point like the route planner (logged once): {e}");
            }
            return false;
        }
        finally
        {
            if (allocated) query.Dispose();
        }
    }

    internal static bool AreConnected(Vector3 from, Vector3 to)
    {
        return IsConnected(from, to);
    }

    internal static bool TrySampleEntrancePoint(EntranceTeleport door, out Vector3 position)
    {
        // Falls back to the door's own transform when it has no entrance point.
        var point = door.entrancePoint != null ? door.entrancePoint : door.transform;
        var start = point.position;
        var outward = Vector3.ProjectOnPlane(point.forward, Vector3.up);
        // Only the horizontal part of the facing is used; a door facing nearly straight up or down
        // gets zero, so every probe samples the start point.
        outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.zero;
        var shipPoint = default(Vector3);
        // Only doors that are entrances to the building check connectivity, and they always test
        // against drone 0's ship point.
        var hasShipPoint = door.isEntranceToBuilding
                           && TryGetShipPoint(0, out shipPoint);
        position = start;
        var found = false;
        var bestScore = float.MaxValue;
        // Probes sit at the door, one and two units out along the facing, and one unit behind it.
        foreach (var step in entranceProbeOffsets)
        {
            var probe = start + outward * step;
            if (!NavMesh.SamplePosition(probe, out var hit, EntranceNearSampleDistance, AreaMask)
                && !NavMesh.SamplePosition(probe, out hit, SampleDistance, AreaMask))
                continue;
            var candidate = hit.position;
            // Candidates with no route to the ship are penalised rather than dropped, so a
            // door without such a route still resolves to its best point.
            var vertical = Mathf.Max(0, Mathf.Abs(candidate.y - start.y) - EntranceHeightTolerance);
            var horizontal = new Vector2(candidate.x - start.x, candidate.z - start.z).magnitude;
            // Vertical excess counts double. A candidate 1 away horizontally and 1.6 above the
            // door scores 1 + 0.6 × 2 = 2.2, or 1002.2 if it cannot reach the ship.
            var score = horizontal + vertical * 2f;
            var connected = !hasShipPoint || IsConnected(candidate, shipPoint);
            if (!connected) score += DisconnectedPenalty;
            // A strict comparison keeps the earliest probe among equal scores.
            if (score < bestScore) { bestScore = score; position = candidate; found = true; }
        }
        return found;
    }

    private static bool IsConnected(Vector3 from, Vector3 to)
    {
        // A path that is only partial counts as not connected.
        return NavMesh.CalculatePath(from, to, AreaMask, connectionPath)
               && connectionPath.status == NavMeshPathStatus.PathComplete;
    }

    private static string GetEntranceKey(MoveTarget target)
    {
        // These key strings must match the keys used in TryResolveEntranceDoor and by MapService.
        return target.Kind == MoveTargetKind.Entrance ? "entrance" : $"fire exit {target.Number}";
    }

    private static string GetMissingEntranceText(MoveTarget target)
    {
        return target.Kind == MoveTargetKind.Entrance
            ? "This moon has no main entrance."
            : $"There is no fire exit {target.Number}.";
    }

    internal static bool TryResolveDock(out Vector3 position, out string error)
    {
        position = default;
        var dock = DroneDock.Current;
        // An unavailable reason takes precedence over the generic no-dock text when both apply.
        var unavailable = DroneDock.GetUnavailableReason();
        if (dock == null || unavailable != null)
        {
            error = unavailable ?? "no dock is placed in the ship";
            return false;
        }
        if (!TrySample(dock.ExitFloor, out position))
        {
            error = "Can't find the floor in front of the dock.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>The navmesh spot inside the ship where this drone always parks.</summary>
    internal static bool TryGetShipPoint(int droneId, out Vector3 position, bool furtherIn = false)
    {
        position = default;
        var start = StartOfRound.Instance;
        if (start == null || start.elevatorTransform == null) return false;
        // The rest position is local to the ship's elevator transform and is converted to world
        // space before sampling.
        var local = DroneSpawner.GetShipRestPosition(droneId);
        if (furtherIn)
            local.x = Mathf.Min(local.x + FurtherInShipDistance, FurtherInShipMaxX);
        return TrySample(start.elevatorTransform.TransformPoint(local), out position);
    }

    internal static bool TrySample(Vector3 point, out Vector3 position)
    {
        // On failure the input point is returned unchanged, so callers must check the result
        // before using it.
        if (NavMesh.SamplePosition(point, out var hit, SampleDistance, AreaMask))
        {
            position = hit.position;
            return true;
        }
        position = point;
        return false;
    }

    private static bool TryResolveRoom(int number, out Vector3 position, out string error)
    {
        position = default;
        if (!MapService.HasMap)
        {
            error = "There is no map of the building yet.";
            return false;
        }
        // The room number is validated first, so an out-of-range number gets the 1-to-RoomCount
        // hint rather than the unreachable message.
        if (!MapService.TryGetRoom(number, out _))
        {
            error = $"There is no room {number} (rooms 1-{MapService.RoomCount}).";
            return false;
        }
        // A room without a point and a room whose point misses the navmesh both report the same
        // unreachable error.
        if (!MapService.TryGetRoomPoint(number, out var point) || !TrySample(point, out position))
        {
            error = $"There is no reachable point in room {number}.";
            return false;
        }
        error = null;
        return true;
    }

    private static bool TryResolveOutside(string key, string missing,
        out Vector3 position, out string error)
    {
        position = default;
        if (!MapService.HasOutsideTargets)
        {
            error = "There are no outside targets yet.";
            return false;
        }
        if (!MapService.TryGetOutsideTarget(key, out var target))
        {
            error = missing;
            return false;
        }
        // A target with an outside door resolves to a point at that door; others sample their position.
        var resolved = target.OutsideEntrance != null
            ? TrySampleEntrancePoint(target.OutsideEntrance, out position)
            : TrySample(target.Position, out position);
        // The door-based and position-based branches share this one error message.
        if (!resolved)
        {
            error = $"There is no reachable point at {target.DisplayName.ToLowerInvariant()}.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Offsets along the door's horizontal facing, tried in this order.
    /// </summary>
    private static readonly float[] entranceProbeOffsets = { 0f, 1f, 2f, -1f };
    /// <summary>
    /// Ring radii for item and drone probes, from 0.25 to 1.5 in steps of 0.25.
    /// </summary>
    private static readonly float[] itemProbeRadii = { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f };
    /// <summary>
    /// Shared by every IsConnected call; each call overwrites its contents.
    /// </summary>
    private static readonly NavMeshPath connectionPath = new();
}
