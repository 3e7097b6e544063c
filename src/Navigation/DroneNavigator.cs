/*
 * Drives one drone on the server: a NavMeshAgent walks each leg of a route, while a PathfindingLib
 * smart path task picks the next leg, which may be a plain walk to the goal, an entrance door, an
 * internal teleport or an elevator. ServerUpdate is the per-frame entry point. It reacts to the
 * ship landing or leaving, follows elevator rides, re-places the agent when it is off or falls off
 * the navmesh, then advances the active route and any direct steer move, and refreshes room and
 * ship presence. Routes and steer moves share the one agent: starting a steer stops the route, and
 * StopRoute ends a steer. Counters for legs, transits and planner queries let callers and the
 * planner tell stale state from fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Cargo;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Cargo;
using LCDrone.Core.Mapping;
using LCDrone.Core.Navigation;
using LCDrone.Drone;
using LCDrone.Mapping;
using PathfindingLib.API.SmartPathfinding;
using PathfindingLib.Utilities;
using UnityEngine;
using UnityEngine.AI;

namespace LCDrone.Navigation;

/// <summary>
/// Implements both the route interface and the direct-steer interface over a single agent. Dispose
/// stops movement and releases the planner task when no query is running.
/// </summary>
internal sealed class DroneNavigator : IDroneNavigator, IDroneSteering, IDisposable
{
    /// <summary>
    /// Height of the drone body above the navmesh floor. It is also the agent's baseOffset, so
    /// NavPosition subtracts it to get the floor point, and code that places the drone adds it
    /// back.
    /// </summary>
    internal const float HoverHeight = 1f;
    /// <summary>
    /// Agent tuning applied in the constructor. Speed is the base value that ApplySpeedModifiers
    /// multiplies.
    /// </summary>
    private const float Speed = 4.5f, Acceleration = 12f, AngularSpeed = 360f, StoppingDistance = 0.5f;
    /// <summary>
    /// Squared speed threshold for IsMoving: 0.25 means 0.5 m/s.
    /// </summary>
    private const float MovingSpeedSqr = 0.25f;
    /// <summary>
    /// Link sets handed to the planner. DoorRouteLinks is used while the route ends by crossing an
    /// entrance (crossOnArrival set), and AllowedLinks otherwise.
    /// </summary>
    private const SmartPathfindingLinkFlags AllowedLinks = (SmartPathfindingLinkFlags)14;
    private const SmartPathfindingLinkFlags DoorRouteLinks = (SmartPathfindingLinkFlags)2;
    /// <summary>
    /// The planner is polled and restarted at most once per this many seconds.
    /// </summary>
    private const float PlanInterval = 0.25f;
    /// <summary>
    /// Reach for counting the drone as standing at a link point: 1 m horizontally and 2 m
    /// vertically. The wider 1.5 m applies only once the agent's own path has run out; see
    /// IsAtLinkPoint.
    /// </summary>
    private const float LinkReach = 1f;
    private const float LinkReachHeight = 2f;
    private const float LinkReachAtPathEnd = 1.5f;
    /// <summary>
    /// Arrival cylinder for ordinary targets. Items and drones use the tighter ItemArriveDistance.
    /// </summary>
    private const float ArriveDistance = 1f;
    private const float ArriveHeight = 1.5f;
    internal const float ItemArriveDistance = 0.5f;
    private const float ItemCheckInterval = 0.25f;
    /// <summary>
    /// After an entrance is used, or tried, no entrance is used again for this long, and
    /// IsTraversing reports true meanwhile.
    /// </summary>
    private const float EntranceCooldown = 1f;
    private const float ElevatorCallInterval = 1f;
    private const float ElevatorDoorWait = 1f;
    private const float ElevatorWaitRange = 3f;
    private const float EnableRetryInterval = 1f;
    /// <summary>
    /// The agent may sit off the navmesh this long before it is disabled and placed again.
    /// </summary>
    private const float OffNavMeshGrace = 0.5f;
    /// <summary>
    /// Hysteresis for leaving the ship: the drone counts as off the ship only once it is this far
    /// beyond the room bounds.
    /// </summary>
    private const float ShipExitMargin = 1.5f;
    private const float SteerRefreshInterval = 1f;
    private const float PathCornersInterval = 0.25f;
    /// <summary>
    /// Upper bound for the corner buffer, which starts at 32 and doubles as needed.
    /// </summary>
    private const int MaxPathCorners = 1024;
    private const int WayAheadPoints = 4;
    /// <summary>
    /// Distance of the single look-ahead point used for door checks when the agent has no path.
    /// </summary>
    private const float WayAheadFallback = 3f;

    private readonly DroneController drone;
    private readonly NavMeshAgent agent;
    private readonly ElevatorRider elevator;
    private readonly DoorOpener doors;

    private bool routeActive;
    private MoveTarget target;
    private Vector3 destination;
    /// <summary>
    /// Entrance to cross once the final leg arrives. It is set for InsideVia, OutsideVia and
    /// inside-door targets, and cleared when the crossing succeeds or the route stops.
    /// </summary>
    private EntranceTeleport crossOnArrival;

    /// <summary>
    /// Current planner step. It is null before the first result and after every invalidation.
    /// </summary>
    private SmartPathDestination? leg;
    /// <summary>
    /// Point the agent actually walks to for the current leg. It is the route destination, a cached
    /// entrance sample, or a navmesh sample of the leg position.
    /// </summary>
    private Vector3 legPoint;
    /// <summary>
    /// Incremented whenever the leg changes or is dropped, so readers of Status can see that a new
    /// leg began.
    /// </summary>
    private int legId;
    /// <summary>
    /// Incremented on every jump (entrance, teleport, placement). transitKey names the entrance
    /// used, or is null for other jumps.
    /// </summary>
    private int transitId;
    private string transitKey;
    /// <summary>
    /// Failed planner results since the last success or invalidation.
    /// </summary>
    private int noPathResults;
    private string noPathHint;

    /// <summary>
    /// How many times a moving player target was re-sampled to a new destination.
    /// </summary>
    private int targetRevision;
    private bool targetInside;
    private int targetCrossings;
    private int targetFloor;
    /// <summary>
    /// Bumped whenever a followed player changes side or floor. queryTargetArea records the area a
    /// query was started for, and legTargetArea the area the current leg was planned for, so plans
    /// for an old area can be dropped.
    /// </summary>
    private int targetArea;
    private int queryTargetArea;
    private int legTargetArea;

    private bool arrived;
    private string failReason;
    private float nextPlanTime;
    private float nextItemCheck;
    /// <summary>
    /// queryId counts started queries and consumedQueryId is the last one whose result was read.
    /// With minQueryId this skips results from queries started before an invalidation.
    /// </summary>
    private int queryId;
    private int consumedQueryId;
    /// <summary>
    /// True while the agent has a destination set by SteerTo, and steeringTo holds that
    /// destination.
    /// </summary>
    private bool steering;
    private Vector3 steeringTo;
    private float nextSteerRefresh;
    private float entranceCooldownUntil;
    private float nextElevatorCall;
    private int cornerCount;
    private float nextCornersRead;
    /// <summary>
    /// Landed state of the previous ServerUpdate, used to detect landing and leaving edges.
    /// </summary>
    private bool wasLanded;
    private float nextEnableAttempt;
    /// <summary>
    /// Limits the no-navmesh warning to one until the agent is placed successfully.
    /// </summary>
    private bool loggedNoNavMesh;

    /// <summary>
    /// Direct steer moves run at 60% of the current agent speed and turn at 180 degrees per second.
    /// </summary>
    private const float SteerSpeedFactor = 0.6f;
    private const float SteerTurnSpeed = 180f;
    /// <summary>
    /// Clearances kept from navmesh edges and from colliders while steering.
    /// </summary>
    private const float SteerEdgeMargin = 0.35f;
    private const float SteerWallMargin = 0.3f;
    private const float SteerProbeRadius = 0.3f;
    /// <summary>
    /// A steer move that makes little headway for this many seconds ends as blocked.
    /// </summary>
    private const float SteerStallTime = 1f;
    private const float SteerDoneMargin = 0.01f;
    private const float SteerDoorLook = 3f;
    private SteerMove steerMove;
    private SteerPhase steerPhase;
    /// <summary>
    /// Degrees turned or meters moved so far in the current steer move.
    /// </summary>
    private float steerProgress;
    private string steerStoppedShort;
    private string steerFailReason;
    private Vector3 steerDirection;
    /// <summary>
    /// Time the current steer move last made real progress, or last waited on a door.
    /// </summary>
    private float steerLastHeadway;

    private int DroneId => drone.DroneId;
    /// <summary>
    /// Floor point under the hovering body.
    /// </summary>
    private Vector3 NavPosition => drone.transform.position - (Vector3.up * HoverHeight);

    /// <summary>
    /// True only while the ship is down and not taking off; false outside a game.
    /// </summary>
    private static bool IsLanded
    {
        get
        {
            var ship = StartOfRound.Instance;
            return ship != null && ship.shipHasLanded && !ship.shipIsLeaving;
        }
    }

    /// <summary>
    /// Single planner task, reused for every query; at most one query runs at a time.
    /// </summary>
    private readonly SmartPathTask task = new();
    private readonly DroneLocation location = new();
    /// <summary>
    /// Navmesh points sampled per entrance door, cached for one route and cleared by StartRoute.
    /// </summary>
    private readonly Dictionary<EntranceTeleport, Vector3> entrancePoints = [];
    /// <summary>
    /// Speed multipliers keyed by their source object; the agent speed is their product.
    /// </summary>
    private readonly Dictionary<object, float> speedModifiers = [];
    private readonly MovingTargetTracker tracker = new();
    /// <summary>
    /// Results of queries numbered below this are ignored; InvalidateLeg moves it past the running
    /// query.
    /// </summary>
    private int minQueryId = 1;
    /// <summary>
    /// cornersPath is reused to receive the agent's path. cornerBuffer holds its raw corners and
    /// corners holds their converted copies. cornersStale forces a re-read after SetDestination or
    /// StopAgent.
    /// </summary>
    private readonly NavMeshPath cornersPath = new();
    private Vector3[] cornerBuffer = new Vector3[32];
    private Vec3[] corners = new Vec3[32];
    private bool cornersStale = true;
    private readonly Vec3[] wayAhead = new Vec3[WayAheadPoints];
    /// <summary>
    /// Time the agent was first seen off the navmesh, or -1 while it is on it.
    /// </summary>
    private float offNavMeshSince = -1f;
    private readonly RaycastHit[] steerHits = new RaycastHit[8];

    /// <summary>
    /// Sets the agent up while it is disabled. It is enabled only once a navmesh point is found, by
    /// TryEnableAgent, TeleportToShip or LeaveDock.
    /// </summary>
    internal DroneNavigator(DroneController drone, NavMeshAgent agent)
    {
        this.drone = drone;
        this.agent = agent;
        this.elevator = new ElevatorRider(drone.DroneId);
        // Door work reports text through the drone core and makes a noise when a door opens.
        this.doors = new DoorOpener(drone.DroneId, text => drone.Core?.Report(text), () => drone.SendNoise(DroneNoise.Event.DoorOpened));
        agent.enabled = false;
        agent.agentTypeID = 0;
        agent.baseOffset = HoverHeight;
        agent.speed = Speed;
        agent.acceleration = Acceleration;
        agent.angularSpeed = AngularSpeed;
        agent.stoppingDistance = StoppingDistance;
        agent.autoTraverseOffMeshLink = true;
        agent.autoBraking = true;
        agent.updatePosition = true;
        agent.updateRotation = true;
        agent.areaMask = 6141;
        SmartPathfinding.RegisterSmartAgent(agent);
    }

    /// <summary>
    /// Ignores a null source or a multiplier of zero or less. A repeated source replaces its
    /// earlier value instead of stacking.
    /// </summary>
    internal void SetSpeedModifier(object source, float multiplier)
    {
        if (source == null || multiplier <= 0f)
        {
            return;
        }

        speedModifiers[source] = multiplier;
        ApplySpeedModifiers();
    }

    internal void RemoveSpeedModifier(object source)
    {
        if (source != null && speedModifiers.Remove(source))
        {
            ApplySpeedModifiers();
        }
    }

    /// <summary>
    /// Multiplies all multipliers onto the base speed. For example, 0.5 and 0.8 give 4.5 × 0.4 =
    /// 1.8 m/s, and an empty set restores 4.5.
    /// </summary>
    private void ApplySpeedModifiers()
    {
        var multiplier = 1f;
        foreach (var value in speedModifiers.Values)
        {
            multiplier *= value;
        }

        agent.speed = Speed * multiplier;
    }

    public string LocationPhrase => location.GetPhrase(drone.OnShip, drone.IsInside);
    internal int CurrentRoom => location.Room;

    public string DebugSummary
    {
        get
        {
            // Reads the route description from the target, current status and leg type, for
            // debugging text.
            var route = routeActive
                ? $"{target.DisplayName}, {Status}, leg {(leg.HasValue ? leg.Value.Type.ToString() : "none")}" : "none";
            if (routeActive && target.IsMoving)
            {
                route += $", following (route moved {targetRevision} times)";
            }

            return $"Inside: {drone.IsInside}, on ship: {drone.OnShip} (parented: {drone.IsParentedToShip}), agent: {GetAgentState()}, "
                 + "route: " + route + ", elevator: " + elevator.State + ", door: " + doors.State + ".";
        }
    }

    /// <summary>
    /// Failure is checked before arrival, so a route that failed never reports Arrived. Idle,
    /// Failed and Arrived carry zeroed figures. Only a moving route fills in distance, the squared
    /// agent velocity in the speed slot, traversal, transit and door data.
    /// </summary>
    public NavigationStatus Status
    {
        get
        {
            if (!routeActive)
            {
                return new(NavigationPhase.Idle, 0, 0f, 0f, legId, false, null, 0, null, 0, false, 0, default, false, null);
            }
            if (failReason != null)
            {
                return new(NavigationPhase.Failed, 0, 0f, 0f, legId, false, failReason, 0, null, 0, false, 0, default, false, null);
            }
            if (arrived)
            {
                return new(NavigationPhase.Arrived, 0, 0f, 0f, legId, false, null, 0, null, 0, false, 0, default, false, null);
            }

            // NoPath wins over the others. Planning means no leg has been planned yet.
            var phase = noPathResults > 0 ? NavigationPhase.NoPath : !leg.HasValue ? NavigationPhase.Planning : NavigationPhase.Moving;
            var speed = agent.enabled ? agent.velocity.sqrMagnitude : 0f;
            // Remaining distance is path length when the agent has a usable path. Otherwise it is
            // a straight line, and the estimate flag is set.
            var remaining = GetRemainingDistance(NavPosition, out var remainingEstimated);
            return new(phase, noPathResults, remaining, speed, legId,
                IsTraversing(NavPosition), null,
                transitId, transitKey, targetRevision, remainingEstimated, targetCrossings,
                InteriorMapper.ToVec3(NavPosition),
                doors.IsBusy, noPathHint);
        }
    }

    /// <summary>
    /// Returns null when the drone may move. Otherwise it returns the first blocking reason,
    /// checked in order: no game, taking off, then not landed (in orbit versus landing).
    /// </summary>
    public string GetMoveBlockReason()
    {
        var ship = StartOfRound.Instance;
        if (ship == null)
        {
            return "The drone isn't in a game.";
        }
        if (ship.shipIsLeaving)
        {
            return "Can't move while the ship is taking off.";
        }
        if (!ship.shipHasLanded)
        {
            return ship.inShipPhase
                ? "Can't move while the ship is in orbit."
                : "Can't move while the ship is landing or in flight.";
        }
        return null;
    }

    /// <summary>
    /// Resolves the new target to a point before touching any state, so a failed start leaves the
    /// current route running. Player targets record where the player is and whether they are
    /// inside. InsideVia and OutsideVia refuse when the drone is already on the requested side, and
    /// make the route end by crossing the resolved entrance.
    /// </summary>
    public bool StartRoute(MoveTarget newTarget, out string error)
    {
        error = null;
        Vector3 point;
        Vector3 center = default;
        bool targetsInside = false;
        EntranceTeleport ride = null;
        if (newTarget.Kind == MoveTargetKind.Player)
        {
            if (!NavTargets.TryResolvePlayer(newTarget, out var player, out center, out point, out error))
            { return false; }
            targetsInside = player.isInsideFactory;
        }
        else if (newTarget.Kind == MoveTargetKind.InsideVia || newTarget.Kind == MoveTargetKind.OutsideVia)
        {
            bool entering = newTarget.Kind == MoveTargetKind.InsideVia;
            if (drone.IsInside == entering)
            {
                error = entering ? "The drone is already inside." : "The drone is already outside.";
                return false;
            }
            if (!NavTargets.TryResolveEntranceDoor(newTarget.Number, !entering, out ride, out point, out error))
            { return false; }
        }
        else if (drone.IsInside && NavTargets.TryResolveInsideDoor(newTarget, out ride, out point, out error))
            error = null;
        else if (error != null || !NavTargets.TryResolve(newTarget, DroneId, out point, out error))
        { return false; }

        StopRoute();
        entrancePoints.Clear();
        routeActive = true;
        target = newTarget;
        destination = point;
        crossOnArrival = ride;
        // Seeds the tracker with the player's position. Floor -1 marks an outside target, which
        // CheckMovingTarget compares against later.
        if (newTarget.IsMoving)
        {
            tracker.Start(InteriorMapper.ToVec3(center), Time.time);
            targetInside = targetsInside;
            targetFloor = targetsInside ? ElevatorRider.GetFloor(center) : -1;
        }
        // Clears any leg and zeroes nextPlanTime, so the first plan starts on the next update.
        InvalidateLeg();
        return true;
    }

    /// <summary>
    /// Drops the current leg and any pending plan result; does nothing without a route.
    /// </summary>
    public void Repath()
    {
        if (!routeActive)
        {
            return;
        }

        InvalidateLeg();
    }

    /// <summary>
    /// Also ends a direct steer move and cancels door work. The agent stays enabled but loses its
    /// path.
    /// </summary>
    public void StopRoute()
    {
        routeActive = false;
        crossOnArrival = null;
        leg = null;
        arrived = false;
        failReason = null;
        noPathResults = 0;
        doors.Reset();
        StopAgent();
        StopSteer();
    }

    /// <summary>
    /// With the ship landed, the drone is unparented and put on the navmesh by the teleporter.
    /// Otherwise it is parented so it moves with the ship. The start point is the drone's ship rest
    /// slot, replaced by the pad of the first regular (not inverse) teleporter found, lifted by
    /// HoverHeight.
    /// </summary>
    public bool TeleportToShip(out string error)
    {
        var ship = StartOfRound.Instance;
        var shipTransform = ship != null ? ship.elevatorTransform : null;
        if (shipTransform == null)
        {
            error = "the ship can't be found";
            return false;
        }

        elevator.Reset();
        doors.Reset();
        DisableAgent();
        var landed = IsLanded;
        drone.SetParentedToShip(!landed);
        drone.SetOnShip(true);
        drone.SetInside(false);
        location.Reset();
        var parked = shipTransform.TransformPoint(DroneSpawner.GetShipRestPosition(DroneId));
        foreach (var teleporter in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
        {
            if (!teleporter.isInverseTeleporter && teleporter.teleporterPosition != null)
            {
                parked = teleporter.teleporterPosition.position + Vector3.up * HoverHeight;
                break;
            }
        }
        drone.transform.SetPositionAndRotation(parked, shipTransform.rotation);
        // A disabled drone is placed but gets no agent; ServerUpdate keeps its agent off.
        if (landed && !drone.IsDisabled && NavTargets.TrySample(parked, out var onNav))
        {
            drone.transform.position = onNav + Vector3.up * HoverHeight;
            agent.enabled = true;
            WarpTo(onNav);
        }
        // Counts the jump, so Status readers see a transit with no entrance name.
        Transit(null);
        drone.SyncTeleport();
        // An active route is replanned from the new spot instead of resuming its old leg.
        if (routeActive)
        {
            InvalidateLeg();
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Ends any route and parents the drone to the ship. It fails only when parenting fails, and
    /// then the drone is not moved. The agent stays off while docked, because ServerUpdate disables
    /// it each frame.
    /// </summary>
    internal bool StowInDock(Vector3 parked, Quaternion rotation, out string error)
    {
        StopRoute();
        elevator.Reset();
        doors.Reset();
        DisableAgent();
        if (!drone.SetParentedToShip(true))
        {
            error = "the ship can't be found";
            return false;
        }

        drone.SetOnShip(true);
        drone.SetInside(false);
        location.Reset();
        drone.transform.SetPositionAndRotation(parked, rotation);
        Transit(null);
        drone.SyncTeleport();
        error = null;
        return true;
    }

    /// <summary>
    /// The drone is parented only while the ship is not landed. If sampling fails or the ship is in
    /// flight, it is set at the raw exit point, and the agent stays off until TryEnableAgent finds
    /// a navmesh.
    /// </summary>
    internal void LeaveDock(Vector3 exitFloor, Quaternion rotation)
    {
        var landed = IsLanded;
        drone.SetParentedToShip(!landed);
        drone.SetOnShip(true);
        drone.SetInside(false);
        location.Reset();
        var onNav = exitFloor;
        var sampled = landed && NavTargets.TrySample(exitFloor, out onNav);
        drone.transform.SetPositionAndRotation(onNav + Vector3.up * HoverHeight, rotation);
        if (sampled)
        {
            agent.enabled = true;
            WarpTo(onNav);
        }
        Transit(null);
        drone.SyncTeleport();
        if (routeActive)
            InvalidateLeg();
    }

    /// <summary>
    /// Runs every server frame. Landing edges are handled first, then disabled or in-flight drones
    /// return with the agent off. Next come target checks, elevator changes, off-navmesh recovery,
    /// re-enabling, the route, the steer move, and finally location and ship presence.
    /// </summary>
    internal void ServerUpdate()
    {
        var landed = IsLanded;
        if (drone.IsDocked)
        {
            // Keeps wasLanded current while docked, so undocking doesn't fire a stale landing or
            // leaving edge.
            wasLanded = landed;
            DisableAgent();
            return;
        }

        if (wasLanded && !landed)
        {
            OnShipLeaving();
        }
        else if (!wasLanded && landed)
        {
            OnShipLanded();
        }
        wasLanded = landed;

        // A towed drone drops its elevator state, and its location follows the body lowered by
        // 0.35. An untowed disabled drone still goes through the elevator rider, so it can move
        // with a car.
        if (drone.IsDisabled)
        {
            DisableAgent();
            if (drone.IsTowed)
            {
                elevator.Reset();
                location.Update(drone.transform.position - Vector3.up * 0.35f, drone.OnShip, drone.IsInside);
            }
            else
            { elevator.Update(drone.transform.position, drone.transform.position - Vector3.up * 0.35f, true); }
            return;
        }
        if (!landed)
        {
            DisableAgent();
            return;
        }

        // These checks may set failReason or stop the agent before any planning happens this
        // frame.
        CheckMovingTarget();
        CheckItemTarget();
        var pos = NavPosition;
        // Once a ride starts, the agent is switched off and the leg is dropped. When it ends,
        // nextEnableAttempt is cleared so the agent is placed again in this same update.
        switch (elevator.Update(drone.transform.position, pos, false))
        {
            case ElevatorRider.Change.Started:
                DisableAgent();
                Transit(null);
                InvalidateLeg();
                break;
            case ElevatorRider.Change.Ended:
                nextEnableAttempt = 0f;
                Transit(null);
                InvalidateLeg();
                break;
        }

        CheckOffNavMesh();
        // The agent is re-enabled at most once per EnableRetryInterval and never during a ride.
        // pos is read again because a successful enable moves the drone.
        if (!agent.enabled && !elevator.IsRiding && Time.time >= nextEnableAttempt)
        {
            TryEnableAgent();
            pos = NavPosition;
        }

        if (agent.enabled && agent.isOnNavMesh)
        {
            UpdateRoute(pos);
        }

        // Steer moves update whether or not a route is active; StartSteer already stopped any
        // route.
        UpdateSteer(pos);
        location.Update(NavPosition, drone.OnShip, drone.IsInside);
        UpdateShipPresence();
    }

    /// <summary>
    /// Runs after the frame's movement, so the elevator rider has the last word on where a riding
    /// drone sits.
    /// </summary>
    internal void ServerLateUpdate()
        => elevator.FollowCar(drone.transform);

    internal bool IsRidingElevator => elevator.IsRiding;
    internal bool IsMoving => agent.enabled && agent.velocity.sqrMagnitude >= MovingSpeedSqr;
    internal bool HasActiveRoute => routeActive;

    internal void AdjustDisabledElevatorOffset(Vector3 displacement)
        => elevator.AdjustOffset(displacement);

    /// <summary>
    /// Only while riding: raises the drone by 0.65 and shifts the ride offset by the same amount,
    /// so the rider keeps it at the raised height.
    /// </summary>
    internal bool RestoreHoverInElevator()
    {
        if (!elevator.IsRiding)
        {
            return false;
        }

        var restored = Vector3.up * 0.65f;
        drone.transform.position += restored;
        elevator.AdjustOffset(restored);
        return true;
    }

    /// <summary>
    /// nextEnableAttempt is cleared so the agent can be placed right away once the drone is no
    /// longer disabled.
    /// </summary>
    internal void DisableForDamage()
    {
        StopRoute();
        DisableAgent();
        nextEnableAttempt = 0f;
    }

    /// <summary>
    /// The planner task is disposed only when no query is in flight. Any exception from that is
    /// logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
        StopRoute();
        DisableAgent();
        try
        {
            if (!task.IsStarted || task.IsComplete)
            {
                task.Dispose();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't dispose the route planner task: {e.Message}");
        }
    }

    /// <summary>
    /// Does nothing once the route has arrived or failed. For a followed player, tracking may end
    /// the route first. Then the planner is polled at PlanInterval, door work may pause the drone,
    /// and finally the current leg is executed.
    /// </summary>
    private void UpdateRoute(Vector3 navPosition)
    {
        if (!routeActive || arrived || failReason != null)
        {
            return;
        }

        var now = Time.time;
        if (target.IsMoving && !TrackMovingTarget(navPosition, now))
        {
            return;
        }

        if (now >= nextPlanTime)
        {
            nextPlanTime = now + PlanInterval;
            Plan();
        }

        // Plan sets failReason when the planner throws, and nothing more should run then.
        if (failReason != null)
        {
            return;
        }

        // While a door is being opened, the agent is held stopped and the leg waits.
        if (UpdateDoors(navPosition) || leg == null)
        {
            return;
        }

        ExecuteLeg(leg.Value, navPosition, now);
    }

    // Closed doors between the drone and its goal. Reports whether the drone
    // must wait until they are through.
    private bool UpdateDoors(Vector3 navPosition)
    {
        if (!drone.IsInside || (!steering && !doors.IsBusy))
        {
            doors.Cancel();
        }
        else if (doors.IsBusy)
        {
            doors.UpdateWork();
        }
        else if (doors.IsCheckDue)
        {
            var length = agent.desiredVelocity;
            if (length.sqrMagnitude < 0.01f)
            {
                length = (agent.hasPath ? agent.steeringTarget : steeringTo) - navPosition;
            }

            var aheadCount = GetWayAhead(navPosition, length);
            doors.Check(drone.transform.position, length, agent.velocity.sqrMagnitude,
                wayAhead, aheadCount, GetArriveWithin(navPosition));
        }

        var blocked = doors.IsBusy;
        if (agent.isStopped != blocked)
        {
            agent.isStopped = blocked;
        }

        return blocked;
    }

    // Waypoints ahead of the drone: the rest of the planned path, or a point
    // along the heading when there is no path.
    private int GetWayAhead(Vector3 navPosition, Vector3 direction)
    {
        wayAhead[0] = InteriorMapper.ToVec3(navPosition + Vector3.up * HoverHeight);
        var count = 1;

        if (agent.hasPath && !agent.pathPending && TryGetPathCorners() && cornerCount >= 2)
        {
            var from = PathLength.FindSegment(corners, cornerCount, InteriorMapper.ToVec3(navPosition));
            for (var corner = from + 1; corner < cornerCount && count < WayAheadPoints; corner++)
            {
                var point = corners[corner];
                wayAhead[count++] = new(point.X, point.Y + HoverHeight, point.Z);
            }
            return count;
        }

        var flat = new Vector3(direction.x, 0f, direction.z);
        if (flat.sqrMagnitude >= 0.0001f)
        {
            wayAhead[count++] = InteriorMapper.ToVec3(navPosition + Vector3.up * HoverHeight + flat.normalized * WayAheadFallback);
        }

        return count;
    }

    // How far doors may be from the goal; only the final leg limits it.
    private float GetArriveWithin(Vector3 navPosition)
    {
        if (leg == null || leg.Value.Type != SmartDestinationType.Self)
        {
            return float.PositiveInfinity;
        }
        var remaining = GetRemainingDistance(navPosition, out var estimated);
        if (estimated)
        {
            return float.PositiveInfinity;
        }

        return remaining - (target.IsMoving ? 2.5f : GetArriveDistance());
    }

    private float GetArriveDistance()
    {
        return target.Kind switch
        {
            MoveTargetKind.Item or MoveTargetKind.Drone => ItemArriveDistance,
            _ => ArriveDistance
        };
    }

    /// <summary>
    /// Fails the route when the followed player is no longer alive. When the player moves between
    /// inside and outside, or changes floor, targetArea is bumped. Plan then drops results for the
    /// old area and Retarget drops the old leg.
    /// </summary>
    private void CheckMovingTarget()
    {
        if (!routeActive || !target.IsMoving || arrived || failReason != null)
        {
            return;
        }

        if (!DronePlayers.TryGetLivingPlayer(target.PlayerClientId, out var player))
        {
            failReason = MovingTargetTracker.FormatGone(target.PlayerName);
            StopAgent();
            return;
        }

        var crossed = player.isInsideFactory != targetInside;
        if (crossed)
        {
            targetInside = player.isInsideFactory;
            targetCrossings++;
        }

        var floor = targetInside ? ElevatorRider.GetFloor(player.transform.position) : -1;
        if (crossed || floor != targetFloor)
        {
            targetFloor = floor;
            targetArea++;
        }
    }

    /// <summary>
    /// Checks at most every 0.25 s that the item can still be picked up, and fails the route when
    /// it can't.
    /// </summary>
    private void CheckItemTarget()
    {
        if (!routeActive || target.Kind != MoveTargetKind.Item || arrived || failReason != null
            || Time.time < nextItemCheck)
        {
            return;
        }

        nextItemCheck = Time.time + ItemCheckInterval;
        if (!ScrapItems.IsAvailable(target.ItemId, target.Pickup))
        {
            failReason = CargoText.Gone(target.ItemName);
            StopAgent();
        }
    }

    /// <summary>
    /// Returns false when tracking ended the route (player gone or reached). On Moved, the tracker
    /// commits the new position only if Retarget found navmesh there, so an unsampled move is
    /// reported again later.
    /// </summary>
    private bool TrackMovingTarget(Vector3 navPosition, float now)
    {
        var found = DronePlayers.TryGetLivingPlayer(target.PlayerClientId, out var player);
        var position = player != null ? player.transform.position : Vector3.zero;
        switch (tracker.Update(now, found, InteriorMapper.ToVec3(position), InteriorMapper.ToVec3(navPosition)))
        {
            case TargetCheck.Gone:
                failReason = MovingTargetTracker.FormatGone(target.PlayerName);
                StopAgent();
                return false;
            case TargetCheck.Arrived:
                arrived = true;
                StopAgent();
                return false;
            case TargetCheck.Moved:
                if (Retarget(position))
                {
                    tracker.Commit(InteriorMapper.ToVec3(position));
                }
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Points the route at the navmesh under the player and replans at once. If the player changed
    /// area since the leg was planned, the leg is dropped. If the drone is on its final walk, the
    /// walk follows the new point. Door, teleport and elevator legs are kept.
    /// </summary>
    private bool Retarget(Vector3 playerPosition)
    {
        if (!NavTargets.TrySample(playerPosition, out var sample))
        {
            return false;
        }
        destination = sample;
        targetRevision++;
        nextPlanTime = 0f;
        if (leg == null)
        {
            return true;
        }

        if (legTargetArea != targetArea)
        {
            leg = null;
            legId++;
            steering = false;
        }
        else if (leg.Value.Type == SmartDestinationType.Self)
        {
            legPoint = destination;
        }
        return true;
    }

    /// <summary>
    /// A result is read only once, and only from a query started after the last invalidation. It is
    /// used only if the target area hasn't changed since the query began. A new query starts
    /// whenever none is running, so one is almost always in flight. Any exception fails the route
    /// instead of propagating.
    /// </summary>
    private void Plan()
    {
        try
        {
            if (task.IsStarted && queryId >= minQueryId && queryId != consumedQueryId && task.IsResultReady(0))
            {
                consumedQueryId = queryId;
                if (queryTargetArea == targetArea)
                    OnPlanResult(task.GetResult(0));
            }
            if (!task.IsStarted || task.IsComplete)
            {
                // Crossing routes use the narrower link set, so the planner routes through
                // entrance doors.
                task.StartPathTask(agent, agent.GetPathOrigin(), destination,
                    crossOnArrival != null ? DoorRouteLinks : AllowedLinks);
                queryId++;
                queryTargetArea = targetArea;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Drone {DroneId}] Route planning (PathfindingLib) threw an exception: {e}");
            failReason = "route planning failed (see the log)";
            StopAgent();
        }
    }

    /// <summary>
    /// A result matching the current leg keeps legId, so readers see no new leg. The leg point
    /// depends on the type: the route destination for the final walk, the cached entrance sample
    /// for a stairway (falling back to the raw position), and a navmesh sample of the position for
    /// the rest.
    /// </summary>
    private void OnPlanResult(SmartPathDestination? result)
    {
        // noPathResults counts failures since the last success or invalidation. The hint is set
        // only on the first failure, and Status reports NoPath while the count is above zero.
        if (result == null)
        {
            noPathResults++;
            if (noPathResults == 1)
            {
                noPathHint = CanPassLockedDoor()
                    ? "locked door?"
                    : "target is on ground the drone can't reach";
            }
            return;
        }

        var current = result.Value;
        noPathResults = 0;
        legTargetArea = queryTargetArea;
        if (leg == null || !IsSameLeg(leg.Value, current))
        {
            legId++;
            steering = false;
        }
        leg = current;
        if (current.Type == SmartDestinationType.Self)
        {
            legPoint = destination;
        }
        else if (current.Type == SmartDestinationType.Stairway)
        {
            if (!TryGetEntrancePoint(current.EntranceTeleport, out legPoint))
                legPoint = current.Position;
        }
        else
        {
            if (!NavTargets.TrySample(current.Position, out legPoint))
                legPoint = current.Position;
        }
    }

    /// <summary>
    /// Picks the no-path hint. It returns true when the drone is inside, when a followed player is
    /// inside, and for other kinds apart from those listed. Outside, entrance, fire-exit, ship and
    /// outside-via targets return false.
    /// </summary>
    private bool CanPassLockedDoor()
    {
        if (drone.IsInside)
        {
            return true;
        }
        switch (target.Kind)
        {
            case MoveTargetKind.Player:
                return targetInside;
            case MoveTargetKind.Outside:
            case MoveTargetKind.Entrance:
            case MoveTargetKind.FireExit:
            case MoveTargetKind.Ship:
            case MoveTargetKind.OutsideVia:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Compiled only into DEBUG builds; elsewhere, calls to it are removed. It samples both ends
    /// within 3 m and runs a plain Unity path query on the shared static probe path.
    /// </summary>
    [Conditional("DEBUG")]
    private void LogNoPathDetails()
    {
        var from = NavPosition;
        var fromOnMesh = NavMesh.SamplePosition(from, out var startHit, 3f, 6141);
        var toOnMesh = NavMesh.SamplePosition(destination, out var goalHit, 3f, 6141);
        var probe = "not checked";
        if (fromOnMesh && toOnMesh)
        {
            noPathProbe.ClearCorners();
            probe = NavMesh.CalculatePath(startHit.position, goalHit.position,
                6141, noPathProbe)
                ? noPathProbe.status.ToString() : "failed";
        }
        var player = "";
        if (target.IsMoving && DronePlayers.TryGetLivingPlayer(target.PlayerClientId, out var p))
        {
            player = $", player at {p.transform.position} (inside: {p.isInsideFactory}, {Vector3.Distance(p.transform.position, destination):F1} m from the route point)";
        }
    }

    /// <summary>
    /// Elevator legs match when they use the same floor object and are both call steps or both ride
    /// steps. Other legs match when their positions are within 0.5 m (0.25 squared).
    /// </summary>
    private static bool IsSameLeg(SmartPathDestination a, SmartPathDestination b)
    {
        if (a.Type != b.Type)
        {
            return false;
        }
        return a.Type == SmartDestinationType.Elevator
            ? ReferenceEquals(a.ElevatorFloor, b.ElevatorFloor) && IsElevatorRideStep(a) == IsElevatorRideStep(b)
            : (a.Position - b.Position).sqrMagnitude < 0.25f;
    }

    /// <summary>
    /// A leg whose position is more than 0.1 m from the floor's call-button node counts as a ride
    /// step.
    /// </summary>
    private static bool IsElevatorRideStep(SmartPathDestination leg)
        => (leg.Position - leg.ElevatorFloor.CallButtonNavMeshNode.position).sqrMagnitude > 0.01f;

    /// <summary>
    /// Handles arrival at the current leg, then keeps the agent walking toward legPoint unless it
    /// has to wait for elevator doors. A followed player is never arrived at here, because
    /// TrackMovingTarget decides that instead. With crossOnArrival set, the route arrives only
    /// after the entrance crossing succeeds, and keeps retrying after each cooldown until then.
    /// </summary>
    private void ExecuteLeg(SmartPathDestination current, Vector3 navPosition, float now)
    {
        switch (current.Type)
        {
            case SmartDestinationType.Self:
                if (!target.IsMoving && IsNear(navPosition, destination, GetArriveDistance(), ArriveHeight))
                {
                    if (crossOnArrival != null)
                    {
                        if (now >= entranceCooldownUntil && UseEntrance(crossOnArrival, now))
                        {
                            crossOnArrival = null;
                            arrived = true;
                            StopAgent();
                        }
                        return;
                    }
                    arrived = true;
                    StopAgent();
                    return;
                }

                break;
            case SmartDestinationType.Stairway:
                // A used entrance invalidates the leg, so the next plan starts from the far side.
                if (now >= entranceCooldownUntil && IsAtLinkPoint(navPosition, current.Position))
                {
                    UseEntrance(current.EntranceTeleport, now);
                    return;
                }

                break;
            case SmartDestinationType.Teleporter:
                if (IsAtLinkPoint(navPosition, current.Position))
                {
                    UseInternalTeleport(current.InternalTeleport);
                    return;
                }

                break;
            case SmartDestinationType.Elevator:
                // Calling the elevator doesn't return: the drone keeps walking to the leg point,
                // which holds it at the call spot or the car.
                UseElevator(current, navPosition, now);
                break;
        }

        if (MustWaitForElevatorDoors(current, navPosition))
        {
            StopAgent();
            return;
        }

        SteerTo(legPoint, now);
    }

    /// <summary>
    /// True within 1 m horizontally and 2 m vertically of either the sampled leg point or the raw
    /// link position. Once the agent's path is done or within 0.6 m of its end, a 1.5 m reach is
    /// accepted too.
    /// </summary>
    private bool IsAtLinkPoint(Vector3 navPosition, Vector3 rawPoint)
    {
        if (IsNear(navPosition, legPoint, LinkReach, LinkReachHeight)
            || IsNear(navPosition, rawPoint, LinkReach, LinkReachHeight))
        {
            return true;
        }

        var arrived = steering && agent.enabled && !agent.pathPending
            && (!agent.hasPath || agent.remainingDistance <= 0.6f);

        return arrived && (IsNear(navPosition, legPoint, LinkReachAtPathEnd, LinkReachHeight)
            || IsNear(navPosition, rawPoint, LinkReachAtPathEnd, LinkReachHeight));
    }

    /// <summary>
    /// SetDestination is called when steering hasn't started, when the target moved more than 0.3 m
    /// (0.09 squared), or once a second if the agent has lost its path. Otherwise the existing path
    /// is kept, which avoids replanning every frame.
    /// </summary>
    private void SteerTo(Vector3 position, float now)
    {
        var stop = now >= nextSteerRefresh && !agent.hasPath && !agent.pathPending;
        if (steering && !stop && (position - steeringTo).sqrMagnitude <= 0.09f)
        {
            return;
        }

        nextSteerRefresh = now + SteerRefreshInterval;
        if (agent.SetDestination(position))
        {
            steering = true;
            steeringTo = position;
            cornersStale = true;
        }
    }

    /// <summary>
    /// Clears steering and corner data and cancels door work in every case. The path and stop flag
    /// are touched only while the agent is enabled and on the navmesh.
    /// </summary>
    private void StopAgent()
    {
        steering = false;
        cornerCount = 0;
        cornersStale = true;
        doors.Cancel();
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }
        if (agent.isStopped)
            agent.isStopped = false;
        if (agent.hasPath || agent.pathPending)
            agent.ResetPath();
    }

    /// <summary>
    /// minQueryId skips the result of the query still running; noPathResults resets, and planning
    /// restarts on the next update.
    /// </summary>
    private void InvalidateLeg()
    {
        leg = null;
        legId++;
        noPathResults = 0;
        minQueryId = queryId + 1;
        nextPlanTime = 0f;
        StopAgent();
    }

    /// <summary>
    /// The cooldown is set before anything is tried, so a failed crossing also waits 1 s. While on
    /// an off-mesh link, it only waits 0.2 s and retries. The far side is found or looked up, then
    /// the drone warps there, faces along the exit's yaw, and takes its inside flag from the exit
    /// door. Any failure drops the leg and returns false.
    /// </summary>
    private bool UseEntrance(EntranceTeleport entrance, float now)
    {
        entranceCooldownUntil = now + EntranceCooldown;
        if (agent.isOnOffMeshLink)
        {
            entranceCooldownUntil = now + 0.2f;
            return false;
        }

        var exit = entrance.exitScript;
        if (exit == null && entrance.FindExitPoint())
        {
            exit = entrance.exitScript;
        }

        if (exit == null || exit.entrancePoint == null)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Entrance {entrance.entranceId} has no other side, can't use it.");
            InvalidateLeg();
            return false;
        }

        if (!TryGetExitPoint(exit, out var navPoint))
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] No navmesh at the other side of entrance {entrance.entranceId}, can't use it.");
            InvalidateLeg();
            return false;
        }

        if (!WarpTo(navPoint))
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't move through entrance {entrance.entranceId}.");
            InvalidateLeg();
            return false;
        }
        // Entrance id 0 is named as the main entrance and any other id as a fire exit.
        var transitKey = entrance.entranceId == 0 ? "the main entrance" : $"fire exit {entrance.entranceId}";
        Transit(transitKey);

        var insideBuilding = !exit.isEntranceToBuilding;
        drone.transform.rotation = Quaternion.Euler(0f, exit.entrancePoint.eulerAngles.y, 0f);
        drone.SetInside(insideBuilding);
        location.OnEntranceUsed(insideBuilding, navPoint);
        drone.PlayEntranceAudio(entrance.entranceId, entrance.isEntranceToBuilding);
        drone.SyncTeleport();
        InvalidateLeg();
        return true;
    }

    private void Transit(string key)
    {
        transitId++;
        transitKey = key;
    }

    /// <summary>
    /// Uses the planner's own mapping of the exit point first, then the cached entrance sample.
    /// </summary>
    private bool TryGetExitPoint(EntranceTeleport exit, out Vector3 position)
        => NavTargets.TryMapLikePlanner(exit.entrancePoint.position, out position)
            || TryGetEntrancePoint(exit, out position);

    /// <summary>
    /// Each door is sampled once per route; failures are not cached and are retried.
    /// </summary>
    private bool TryGetEntrancePoint(EntranceTeleport door, out Vector3 position)
    {
        if (entrancePoints.TryGetValue(door, out position))
        {
            return true;
        }
        if (!NavTargets.TrySampleEntrancePoint(door, out position))
        {
            return false;
        }
        entrancePoints[door] = position;
        return true;
    }

    /// <summary>
    /// Waits while on an off-mesh link or when the teleport has no destination. On success, the
    /// jump is recorded and the leg replanned; on failure, it is only replanned.
    /// </summary>
    private void UseInternalTeleport(IInternalTeleport teleport)
    {
        if (agent.isOnOffMeshLink || teleport.Destination == null)
        {
            return;
        }

        if (!NavTargets.TrySample(teleport.Destination.position, out var navPoint) || !WarpTo(navPoint))
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't use the internal teleport '{teleport.Name}'.");
            InvalidateLeg();
            return;
        }

        Transit(null);
        drone.SyncTeleport();
        InvalidateLeg();
    }

    /// <summary>
    /// Throttled to one call per second, and only when the drone stands at the leg's link point.
    /// Activation is tried from both the floor point and the body. The elevator is called only when
    /// it isn't already bound for this floor.
    /// </summary>
    private void UseElevator(SmartPathDestination current, Vector3 navPosition, float now)
    {
        if (now < nextElevatorCall || !IsAtLinkPoint(navPosition, current.Position))
        {
            return;
        }

        if (!current.CanActivateDestination(navPosition)
            && !current.CanActivateDestination(drone.transform.position))
        {
            return;
        }

        nextElevatorCall = now + ElevatorCallInterval;
        if (current.ElevatorFloor.Elevator.TargetFloor != current.ElevatorFloor)
        {
            current.ElevatorFloor.CallElevator();
        }
    }

    /// <summary>
    /// Applies while the drone is inside the current car, or while the leg points at the car's
    /// inside point. The drone then holds still until the doors have been open for
    /// ElevatorDoorWait.
    /// </summary>
    private bool MustWaitForElevatorDoors(SmartPathDestination current, Vector3 navPosition)
    {
        var car = ElevatorRider.CurrentCar;
        if (car == null || car.elevatorInsidePoint == null)
        {
            return false;
        }

        var alreadyMoving = current.Type == SmartDestinationType.Elevator
            && (current.Position - car.elevatorInsidePoint.position).sqrMagnitude < 1f;
        if (!alreadyMoving && !ElevatorRider.IsInsideCar(car, navPosition))
        {
            return false;
        }

        return !elevator.DoorsOpenFor(ElevatorDoorWait);
    }

    /// <summary>
    /// True while crossing a link, during the entrance cooldown, while riding, when within 3 m of
    /// an elevator leg point, or when inside a car whose doors haven't been open long enough.
    /// </summary>
    private bool IsTraversing(Vector3 navPosition)
    {
        if (agent.enabled && agent.isOnOffMeshLink)
        {
            return true;
        }

        if (Time.time < entranceCooldownUntil || elevator.IsRiding)
        {
            return true;
        }

        if (leg != null)
        {
            if (leg.Value.Type == SmartDestinationType.Elevator
                && IsNear(navPosition, legPoint, ElevatorWaitRange, ElevatorWaitRange))
            {
                return true;
            }
        }

        var car = ElevatorRider.CurrentCar;
        return car != null && ElevatorRider.IsInsideCar(car, navPosition) && !elevator.DoorsOpenFor(ElevatorDoorWait);
    }

    /// <summary>
    /// Prefers the agent's remaining distance. When that is infinite or NaN, it sums the path
    /// corners from the drone's segment onward. Without a usable path, it returns the straight-line
    /// distance to the leg point (or to the destination before the first leg) and sets estimate.
    /// </summary>
    private float GetRemainingDistance(Vector3 navPosition, out bool estimate)
    {
        estimate = false;
        if (agent.enabled && agent.isOnNavMesh && agent.hasPath && !agent.pathPending)
        {
            var remaining = agent.remainingDistance;
            if (!float.IsInfinity(remaining) && !float.IsNaN(remaining))
            {
                return remaining;
            }

            if (TryGetPathCorners())
            {
                return PathLength.Remaining(corners, cornerCount, InteriorMapper.ToVec3(navPosition));
            }
        }
        estimate = true;
        return Vector3.Distance(navPosition, leg != null ? legPoint : destination);
    }

    /// <summary>
    /// Re-reads corners at most every 0.25 s, unless a new path made them stale.
    /// </summary>
    private bool TryGetPathCorners()
    {
        var now = Time.time;
        if (cornersStale || now >= nextCornersRead)
        {
            cornersStale = false;
            nextCornersRead = now + PathCornersInterval;
            cornerCount = ReadPathCorners();
        }

        return cornerCount > 0;
    }

    /// <summary>
    /// Copies the agent's path into the reused cornersPath through the CopyPathTo delegate; without
    /// it, agent.path is read instead. If the delegate throws, it is cleared for every navigator,
    /// since the field is static. The buffer doubles while full, up to 1024 corners. For example,
    /// 40 corners fill 32, the buffer grows to 64, and the re-read returns 40.
    /// </summary>
    private int ReadPathCorners()
    {
        var path = cornersPath;
        int count;
        try
        {
            if (copyPathTo != null)
            {
                copyPathTo(agent, cornersPath);
            }
            else
            {
                path = agent.path;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't copy the agent's path, reading it the allocating way from now on: {e.Message}");
            copyPathTo = null;
            path = agent.path;
        }
        count = path.GetCornersNonAlloc(cornerBuffer);
        while (count >= cornerBuffer.Length && cornerBuffer.Length < MaxPathCorners)
        {
            cornerBuffer = new Vector3[cornerBuffer.Length * 2];
            corners = new Vec3[cornerBuffer.Length];
            count = path.GetCornersNonAlloc(cornerBuffer);
        }
        for (var i = 0; i < count; i++)
        {
            corners[i] = InteriorMapper.ToVec3(cornerBuffer[i]);
        }
        return count;
    }

    /// <summary>
    /// Looks up NavMeshAgent.CopyPathTo(NavMeshPath) by reflection and binds it as an open-instance
    /// delegate. It returns null when the method is missing or can't be bound.
    /// </summary>
    private static Action<NavMeshAgent, NavMeshPath> CreateCopyPathTo()
    {
        try
        {
            var copy = AccessTools.Method(typeof(NavMeshAgent), "CopyPathTo", [typeof(NavMeshPath)]);
            return copy != null ? (Action<NavMeshAgent, NavMeshPath>)Delegate.CreateDelegate(
                typeof(Action<NavMeshAgent, NavMeshPath>), copy) : null;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"NavMeshAgent.CopyPathTo can't be used, the drone's path is read the allocating way: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Cylinder test: a vertical limit first, then a squared horizontal distance. For example, a
    /// delta of (0.6, 1.2, 0.8) with limits 1 and 2 gives a horizontal distance of 1.0, so the
    /// point counts as near.
    /// </summary>
    private static bool IsNear(Vector3 position, Vector3 point, float horizontal, float vertical)
    {
        var delta = point - position;
        if (Mathf.Abs(delta.y) > vertical)
        {
            return false;
        }
        delta.y = 0f;
        return delta.sqrMagnitude <= horizontal * horizontal;
    }

    /// <summary>
    /// Warp takes the agent's body position, so the floor point is lifted by baseOffset.
    /// </summary>
    private bool WarpTo(Vector3 navPoint)
        => agent.Warp(navPoint + Vector3.up * agent.baseOffset);

    /// <summary>
    /// Sets the next attempt time first, so failures retry one second later. It samples the floor
    /// point, then the body, moves the body above the hit, enables the agent and warps. If the
    /// agent still isn't on the navmesh, it is disabled again. Success records a jump and replans
    /// any route.
    /// </summary>
    private void TryEnableAgent()
    {
        nextEnableAttempt = Time.time + EnableRetryInterval;
        if (!NavTargets.TrySample(NavPosition, out var navPoint)
            && !NavTargets.TrySample(drone.transform.position, out navPoint))
        {
            if (!loggedNoNavMesh)
            {
                loggedNoNavMesh = true;
                Plugin.Logger.LogWarning($"[Drone {DroneId}] No navmesh near {drone.transform.position}, the drone can't move yet (retrying).");
            }
            return;
        }

        drone.transform.position = navPoint + Vector3.up * HoverHeight;
        agent.enabled = true;
        WarpTo(navPoint);

        if (!agent.isOnNavMesh)
        {
            agent.enabled = false;
            if (!loggedNoNavMesh)
            {
                loggedNoNavMesh = true;
                Plugin.Logger.LogWarning($"[Drone {DroneId}] Couldn't place the drone on the navmesh at {navPoint} (retrying).");
            }
            return;
        }

        loggedNoNavMesh = false;
        Transit(null);
        drone.SyncTeleport();
        if (routeActive)
        {
            InvalidateLeg();
        }
    }

    /// <summary>
    /// The first frame off the mesh only starts the timer. After 0.5 s, the agent is disabled and a
    /// re-enable is allowed in the same update. Links and rides reset the timer.
    /// </summary>
    private void CheckOffNavMesh()
    {
        if (!agent.enabled || agent.isOnNavMesh || agent.isOnOffMeshLink || elevator.IsRiding)
        {
            offNavMeshSince = -1f;
            return;
        }

        var now = Time.time;
        if (offNavMeshSince < 0f)
        {
            offNavMeshSince = now;
            return;
        }
        if (now - offNavMeshSince < OffNavMeshGrace)
        {
            return;
        }

        offNavMeshSince = -1f;
        DisableAgent();
        nextEnableAttempt = 0f;
    }

    /// <summary>
    /// StopAgent runs while the agent is still enabled, so its path is reset before it switches
    /// off.
    /// </summary>
    private void DisableAgent()
    {
        if (!agent.enabled)
        {
            return;
        }
        StopAgent();
        agent.enabled = false;
    }

    /// <summary>
    /// A drone carried by the ship is unparented when the ship touches down.
    /// </summary>
    private void OnShipLanded()
    {
        if (drone.IsParentedToShip)
        {
            drone.SetParentedToShip(false);
            drone.SyncTeleport();
        }
    }

    /// <summary>
    /// Stops all movement. A drone inside the ship room is parented to it and drops its cargo; any
    /// other drone drops its tow and reports that it is being left behind.
    /// </summary>
    private void OnShipLeaving()
    {
        drone.Core?.StopMovement(CancelReason.ShipLeaving);
        StopRoute();
        elevator.Reset();
        DisableAgent();

        if (IsStrictlyInShipRoom())
        {
            drone.SetParentedToShip(true);
            drone.SetOnShip(true);
            drone.SyncTeleport();
            drone.DropCargo("The ship is leaving");
        }
        else
        {
            drone.DropTowedDroneFromServer("The ship is leaving");
            drone.Core?.Report("The ship is taking off without this drone. It is lost unless it is teleported to the ship.");
        }
    }

    /// <summary>
    /// Does nothing for a drone aboard. Otherwise a rescue is tried, and failing that the drone is
    /// despawned. The reason text prefers the rescue failure message, then whether a teleport was
    /// pending.
    /// </summary>
    internal void OnShipDeparted(bool teleportWasPending = false)
    {
        if (drone.IsOnShipNow)
        {
            return;
        }

        var place = drone.OnShip ? "on the ship's edge, outside the ship room" : LocationPhrase;
        if (drone.TryReceiverRescueFromServer(place, out var rescueFailure))
        {
            return;
        }

        var why = rescueFailure
            ?? (teleportWasPending ? "the teleport came too late and this drone was lost." : "this drone was lost.");
        if (!drone.DespawnLostFromServer($"Was {place} when the ship left; {why}"))
        {
            Plugin.Logger.LogWarning($"[Drone {DroneId}] Was {place} when the ship left, but it couldn't be despawned.");
        }
    }

    /// <summary>
    /// Skipped while riding. A drone becomes on-ship only inside the exact room bounds and outside
    /// the building. It stops being on-ship only outside the bounds grown by 3 m, which is 1.5 m
    /// per side, so hovering at the doorway doesn't flip the state.
    /// </summary>
    private void UpdateShipPresence()
    {
        var ship = GetShipInnerRoom();
        if (ship == null || elevator.IsRiding)
        {
            return;
        }

        var position = drone.transform.position;
        if (!drone.OnShip)
        {
            if (!drone.IsInside && ship.bounds.Contains(position))
            {
                drone.SetOnShip(true);
            }
            return;
        }

        var soft = ship.bounds;
        soft.Expand(ShipExitMargin * 2f);
        if (!soft.Contains(position))
        {
            drone.SetOnShip(false);
        }
    }

    /// <summary>
    /// Exact room bounds, with no margin, and never while inside the building.
    /// </summary>
    internal bool IsStrictlyInShipRoom()
    {
        var ship = GetShipInnerRoom();
        return ship != null && !drone.IsInside && ship.bounds.Contains(drone.transform.position);
    }

    private static Collider GetShipInnerRoom() => StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;

    private string GetAgentState()
    {
        if (!agent.enabled)
        {
            return elevator.IsRiding ? "off (riding the elevator)" : "off";
        }
        if (agent.isOnOffMeshLink)
        {
            return "on an off-mesh link";
        }
        if (!agent.isOnNavMesh)
        {
            return "off the navmesh";
        }

        // Describes the path state in order: no path, pending, unknown length, then a measured
        // length.
        var remaining = !agent.hasPath ? "no path"
            : agent.pathPending ? "path pending"
            : float.IsInfinity(agent.remainingDistance) ? "remaining unknown (Infinity)"
            : $"remaining {agent.remainingDistance:0.0} m";
        return $"on the navmesh, speed {agent.velocity.magnitude:0.0} m/s, agent {remaining}";
    }

    public LCDrone.Core.Navigation.SteerStatus SteerStatus
        => new(steerPhase, steerProgress, steerStoppedShort, steerFailReason);

    /// <summary>
    /// Refused when moving is blocked, while riding, or when the agent isn't on plain navmesh. It
    /// stops any route, then moves along the flat forward direction, reversed for a negative
    /// amount. Agent rotation is switched off so agent.Move doesn't turn the drone; finishing,
    /// failing or stopping turns it back on.
    /// </summary>
    public bool StartSteer(SteerMove move, out string error)
    {
        error = GetMoveBlockReason();
        if (error != null)
        {
            return false;
        }
        if (elevator.IsRiding)
        {
            error = "Can't steer while riding the elevator.";
            return false;
        }
        if (!agent.enabled || !agent.isOnNavMesh || agent.isOnOffMeshLink)
        {
            error = "The drone can't be steered right now (it isn't over walkable ground).";
            return false;
        }

        StopRoute();
        steerMove = move;
        steerPhase = SteerPhase.Running;
        steerProgress = 0f;
        steerStoppedShort = null;
        steerFailReason = null;
        steerLastHeadway = Time.time;
        var forward = drone.transform.forward;
        steerDirection = new Vector3(forward.x, 0f, forward.z).normalized
            * (move.Amount > 0f ? 1f : -1f);
        agent.updateRotation = false;
        return true;
    }

    public void StopSteer()
    {
        steerPhase = SteerPhase.Idle;
        agent.updateRotation = true;
    }

    private bool IsSteering => steerPhase == SteerPhase.Running;

    /// <summary>
    /// Fails the move as soon as the agent leaves plain navmesh or a ride begins.
    /// </summary>
    private void UpdateSteer(Vector3 navPosition)
    {
        if (!IsSteering)
        {
            return;
        }

        if (!agent.enabled || !agent.isOnNavMesh || agent.isOnOffMeshLink || elevator.IsRiding)
        {
            FailSteer("the drone left the walkable ground");
            return;
        }

        if (steerMove.Kind == SteerKind.Turn)
        {
            UpdateTurn();
        }
        else
        {
            UpdateMove(navPosition);
        }
    }

    /// <summary>
    /// Turns by up to 180 degrees per second, clamped to the remainder, so it never overshoots. A
    /// 90-degree turn takes about 0.5 s.
    /// </summary>
    private void UpdateTurn()
    {
        var remaining = Mathf.Abs(steerMove.Amount) - steerProgress;
        var step = Mathf.Min(SteerTurnSpeed * Time.deltaTime, remaining);
        drone.transform.Rotate(0f, Mathf.Sign(steerMove.Amount) * step, 0f, Space.World);
        steerProgress += step;
        if (Mathf.Abs(steerMove.Amount) - steerProgress <= SteerDoneMargin)
        {
            FinishSteer(null);
        }
    }

    /// <summary>
    /// Each frame the step is speed × 0.6 × frame time, clamped to what remains; at 4.5 m/s and
    /// 0.02 s that is 0.054 m. The step is cut to keep 0.35 m from navmesh edges and 0.3 m from
    /// colliders. Only displacement along the direction counts as progress. A step that achieves
    /// under a quarter of its length for 1 s in a row ends the move as blocked.
    /// </summary>
    private void UpdateMove(Vector3 navPosition)
    {
        var remaining = Mathf.Abs(steerMove.Amount) - steerProgress;
        if (remaining <= SteerDoneMargin)
        {
            FinishSteer(null);
            return;
        }

        var now = Time.time;
        // Waiting on a door counts as headway, so a slow door doesn't end the move as stalled.
        if (UpdateSteerDoors(navPosition, remaining))
        {
            steerLastHeadway = now;
            return;
        }

        var move = Mathf.Min(agent.speed * SteerSpeedFactor * Time.deltaTime, remaining);
        // For example, an edge 0.5 m ahead allows 0.15 m; at 0.36 m or less the move ends at the
        // edge.
        if (NavMesh.Raycast(navPosition, navPosition + steerDirection * (move + SteerEdgeMargin), out var edge, agent.areaMask))
        {
            var allowed = edge.distance - SteerEdgeMargin;
            if (allowed <= SteerDoneMargin)
            {
                FinishSteer("the way ends there");
                return;
            }
            move = Mathf.Min(move, allowed);
        }
        if (TryFindSteerBlocker(move + SteerWallMargin, out var hitDistance, out var what))
        {
            var allowed = hitDistance - SteerWallMargin;
            if (allowed <= SteerDoneMargin)
            {
                FinishSteer(what);
                return;
            }
            move = Mathf.Min(move, allowed);
        }

        var from = drone.transform.position;
        agent.Move(steerDirection * move);
        var along = Vector3.Dot(drone.transform.position - from, steerDirection);
        if (along > 0f)
        {
            steerProgress += along;
        }
        if (along >= move * 0.25f)
        {
            steerLastHeadway = now;
        }
        else if (now - steerLastHeadway >= SteerStallTime)
        {
            FinishSteer("something is in the way");
            return;
        }
        if (Mathf.Abs(steerMove.Amount) - steerProgress <= SteerDoneMargin)
        {
            FinishSteer(null);
        }
    }

    // A closed door stops steering the way it stops route walking: the drone opens it and the
    // rest of the way is covered after.
    private bool UpdateSteerDoors(Vector3 navPosition, float remaining)
    {
        if (!drone.IsInside)
        {
            doors.Cancel();
            return false;
        }
        else if (doors.IsBusy)
        {
            doors.UpdateWork();
        }
        else if (doors.IsCheckDue)
        {
            var ahead = navPosition + Vector3.up * HoverHeight;
            wayAhead[0] = InteriorMapper.ToVec3(ahead);
            wayAhead[1] = InteriorMapper.ToVec3(ahead + steerDirection * Mathf.Min(remaining, SteerDoorLook));
            doors.Check(drone.transform.position, steerDirection, agent.speed * agent.speed,
                wayAhead, 2, remaining + 0.3f);
        }
        return doors.IsBusy;
    }

    /// <summary>
    /// The layer mask is built once and cached in a static. The cast starts 0.05 m behind the body,
    /// so surfaces touching it are still found. Hits on the drone's own children or at zero
    /// distance are skipped, and the nearest remaining collider is named by what it belongs to.
    /// </summary>
    private bool TryFindSteerBlocker(float distance, out float hitDistance, out string what)
    {
        hitDistance = float.MaxValue;
        what = "";
        if (steerMask == -1)
        {
            var ship = StartOfRound.Instance;
            var mask = ship != null
                ? ship.collidersAndRoomMaskAndDefault
                : LayerMask.GetMask(["Default", "Room", "Colliders"]);
            steerMask = mask | LayerMask.GetMask(["InteractableObject", "Enemies"]);
        }
        var origin = drone.transform.position - steerDirection * 0.05f;
        var found = Physics.SphereCastNonAlloc(origin, SteerProbeRadius, steerDirection,
            steerHits, distance, steerMask, QueryTriggerInteraction.Ignore);
        Collider best = null;
        for (var i = 0; i < found; i++)
        {
            var hit = steerHits[i];
            if (hit.collider == null || hit.collider.transform.IsChildOf(drone.transform)
                || hit.distance <= 0f || hit.distance >= hitDistance)
            {
                continue;
            }
            hitDistance = hit.distance;
            best = hit.collider;
        }
        if (best == null)
        {
            return false;
        }
        what = best.GetComponentInParent<DoorLock>() != null ? "a closed door"
            : best.GetComponentInParent<DroneController>() != null ? "another drone"
            : best.GetComponentInParent<EnemyAI>() != null ? "an enemy"
            : "something solid";
        return true;
    }

    /// <summary>
    /// Ends the move as done. A null text means the full amount was covered.
    /// </summary>
    private void FinishSteer(string stoppedShort)
    {
        steerStoppedShort = stoppedShort;
        steerPhase = SteerPhase.Done;
        agent.updateRotation = true;
    }

    private void FailSteer(string reason)
    {
        steerFailReason = reason;
        steerPhase = SteerPhase.Failed;
        agent.updateRotation = true;
    }

    /// <summary>
    /// Shared by all navigators; set to null once it fails, after which paths are read through
    /// agent.path.
    /// </summary>
    private static Action<NavMeshAgent, NavMeshPath> copyPathTo = CreateCopyPathTo();
    private static readonly NavMeshPath noPathProbe = new NavMeshPath();
    /// <summary>
    /// -1 means the steer mask hasn't been built yet.
    /// </summary>
    private static int steerMask = -1;
}
