// Stand-in for PathfindingLib (the library that plans routes across the game's entrances, elevators
// and internal teleports), with only the members the plug-in calls. It plans over the navmesh
// stand-in: straight to the destination when the navmesh joins them, else through the first
// entrance whose two sides join origin and destination.
using System;
using PathfindingLib.API.SmartPathfinding;
using UnityEngine;
using UnityEngine.AI;

namespace PathfindingLib.API.SmartPathfinding
{
    [Flags]
    public enum SmartPathfindingLinkFlags
    {
        None = 0,
        InternalTeleports = 1,
        MainEntrance = 2,
        FireExits = 4,
        Elevators = 8,
    }

    public enum SmartDestinationType { Self, Stairway, Elevator, Teleporter }

    public interface IInternalTeleport
    {
        string Name { get; }
        Transform Destination { get; }
    }

    public interface IElevator
    {
        ElevatorFloor TargetFloor { get; }
    }

    public abstract class ElevatorFloor
    {
        public abstract IElevator Elevator { get; }
        public abstract Transform CallButtonNavMeshNode { get; }
        public abstract void CallElevator();
    }

    public struct SmartPathDestination
    {
        public SmartDestinationType Type;
        public Vector3 Position;
        public EntranceTeleport EntranceTeleport;
        public ElevatorFloor ElevatorFloor;
        public IInternalTeleport InternalTeleport;

        public bool CanActivateDestination(Vector3 position) => (position - Position).sqrMagnitude <= 1f;
    }

    public static class SmartPathfinding
    {
        public static void RegisterSmartAgent(NavMeshAgent agent) { }
    }
}

namespace PathfindingLib.Utilities
{
    public static class NavMeshQueryUtils
    {
        public static Vector3 GetQueryExtents() => new Vector3(1f, 1f, 1f);
    }

    public static class AgentExtensions
    {
        public static Vector3 GetPathOrigin(this NavMeshAgent agent) => agent.transform.position - Vector3.up * agent.baseOffset;
    }

    public sealed class SmartPathTask : IDisposable
    {
        SmartPathDestination? result;

        public bool IsStarted { get; private set; }
        public bool IsComplete { get; private set; }

        public bool IsResultReady(int index) => IsComplete && index == 0;
        public SmartPathDestination? GetResult(int index) => index == 0 ? result : null;

        /// <summary>
        /// This plans at once on the calling thread, so IsComplete is already true when the method
        /// returns. PathfindingLib runs the search in the background and finishes it on a later
        /// frame.
        /// </summary>
        public void StartPathTask(NavMeshAgent agent, Vector3 origin, Vector3 destination, SmartPathfindingLinkFlags flags)
        {
            IsStarted = true;
            result = Plan(origin, destination, flags);
            IsComplete = true;
        }

        static SmartPathDestination? Plan(Vector3 origin, Vector3 destination, SmartPathfindingLinkFlags flags)
        {
            if (Joined(origin, destination))
                return new SmartPathDestination { Type = SmartDestinationType.Self, Position = destination };
            // Only entrance pairs are tried here, and the Elevators and InternalTeleports flags
            // are ignored, unlike in PathfindingLib. Entrance id 0 counts as the main entrance,
            // and every other id counts as a fire exit.
            foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                var kind = entrance.entranceId == 0 ? SmartPathfindingLinkFlags.MainEntrance : SmartPathfindingLinkFlags.FireExits;
                if ((flags & kind) == 0 || entrance.entrancePoint == null || entrance.exitPoint == null) continue;
                if (Joined(origin, entrance.entrancePoint.position) && Joined(entrance.exitPoint.position, destination))
                    return new SmartPathDestination { Type = SmartDestinationType.Stairway, Position = entrance.entrancePoint.position, EntranceTeleport = entrance };
            }
            return null;
        }

        static bool Joined(Vector3 from, Vector3 to)
        {
            var path = new NavMeshPath();
            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        public void Dispose()
        {
            IsStarted = false;
            IsComplete = false;
            result = null;
        }
    }
}
