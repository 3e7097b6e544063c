/*
 * Renders a second picture of the ship monitor's current subject, for the radar map pane to show.
 * TryCreate clones the map screen's head-mounted camera and gives the clone its own render
 * texture. Each frame, Update picks a view for the subject and enables the camera only on the
 * frames it should render. Just before this camera renders, OnBeginCameraRendering poses it, hides
 * the subject drone's renderers, turns on night vision and shows rooms the culling has hidden. The
 * end callbacks, or the start of any other camera, undo that state. The first exception turns the
 * camera off for good, and Dispose undoes the state and destroys what the instance owns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LCDrone.Core.TerminalScreen;
using LCDrone.Drone;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using StationHeadCamView = LCDrone.Core.TerminalScreen.StationHeadCamView;

namespace LCDrone.TerminalScreen
{
    // The extra camera the ship monitor shows for its current subject: a copy of the map's
    // head-mounted camera with its own texture. It hangs off no parent, so its pose is set by hand
    // each time it renders.
    internal sealed class StationHeadCam : IDisposable
    {
        // Where the camera sits relative to a player's head.
        private const float PlayerHeadUp = 0.237f;

        private const float PlayerHeadForward = 0.100f;

        /// <summary>
        /// Multiplied after the head's rotation in Pose, so the tilt is applied in the head's own
        /// axes.
        /// </summary>
        private static readonly Quaternion PlayerHeadTilt = Quaternion.Euler(14.656f, -4.93f, 0f);

        // Where the camera sits relative to any other radar object.
        private const float ObjectUp = 1.557f;
        private const float ObjectForward = 0.449f;
        private static readonly Quaternion ObjectTilt = Quaternion.Euler(8.941f, -177.83f, 0f);

        // Below this height the subject is inside the facility.
        private const float InsideBelowY = -80f;

        // The dungeon type of the Mineshaft.
        private const int MineshaftDungeonType = 4;

        // How close a player and a cave node must be to count as "in the caves".
        private const float CaveNodeRangeSqr = 64f;
        /// <summary>
        /// Seconds between cave-node scans for the same player; a different player forces a new
        /// scan at once.
        /// </summary>
        private const float CaveCheckInterval = 1f;

        /// <summary>
        /// Seconds after which the drone's renderer list is gathered again even if none of its
        /// renderers was destroyed.
        /// </summary>
        private const float DroneRendererRefreshInterval = 1f;
        /// <summary>
        /// Seconds between FindObjectOfType searches for the breaker box while none is known.
        /// </summary>
        private const float BreakerSearchInterval = 1f;

        /// <summary>
        /// Private fields of the game's room culling, looked up once by name; when a lookup or cast
        /// yields null, RefreshCulling leaves the matching dictionary null and logs a warning.
        /// </summary>
        private static readonly FieldInfo tileRenderersField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "tileRenderers");

        private static readonly FieldInfo lightSourcesField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "lightSources");

        private static readonly FieldInfo doorRenderersField =
            AccessTools.Field(typeof(AdjacentRoomCullingModified), "doorRenderers");

        /// <summary>
        /// Static, so the missing-lists warning is written once for all instances together.
        /// </summary>
        private static bool loggedMissingCulling;

        /// <summary>
        /// Owned by this instance: Dispose destroys the camera object and releases and destroys the
        /// texture.
        /// </summary>
        private readonly GameObject cameraObject;
        private readonly Camera camera;
        private readonly HDAdditionalCameraData cameraData;
        private readonly RenderTexture texture;

        /// <summary>
        /// disposed is final; failed is set by Fail and never cleared, so Update and the render
        /// callbacks do nothing afterwards and Shown stays false.
        /// </summary>
        private bool disposed;
        private bool failed;

        /// <summary>
        /// target is the subject passed to Update; head is the transform the pose is built from,
        /// which for a player may be a head, an enemy's radar head or a body part, and is null when
        /// none is found.
        /// </summary>
        private Transform target;
        private Transform head;
        /// <summary>
        /// Chooses the clear colour in Pose and whether ShowRooms runs.
        /// </summary>
        private bool headInside;
        /// <summary>
        /// Recomputed on every Update; Off disables the camera and makes the begin callback return
        /// early.
        /// </summary>
        private StationHeadCamView view = StationHeadCamView.Off;

        // The target the camera last rendered. Until it has rendered the current target, the
        // texture still holds the previous subject.
        private Transform framedTarget;

        // Whether the target stands in a Mineshaft cave, checked at most once a second per player.
        private PlayerControllerB cavesFor;
        /// <summary>
        /// Only meaningful while cavesFor is the player being checked.
        /// </summary>
        private float nextCaveCheck;
        private bool inCaves;

        // The room culling's lists, read by reflection whenever the interior map changes.
        private object cullingFor;
        /// <summary>
        /// The game's room culler, taken from StartOfRound each time the interior map changes.
        /// </summary>
        private AdjacentRoomCullingModified culler;
        private Dictionary<Tile, List<Renderer>> tileRenderers;
        private Dictionary<Tile, List<Light>> lightSources;
        private Dictionary<Door, List<Renderer>> doorRenderers;
        private BreakerBox breakerBox;
        private float nextBreakerSearch;
        /// <summary>
        /// Reused across frames and cleared at the start of each use; startTiles holds indices into
        /// the map's tile list.
        /// </summary>
        private readonly List<Tile> visibleTiles = new List<Tile>();
        private readonly List<int> startTiles = new List<int>();

        // What this camera switched on for its own frame, and switches back off afterwards.
        private readonly List<(Renderer renderer, Tile first, Tile second)> shownRenderers =
            new List<(Renderer, Tile, Tile)>();

        /// <summary>
        /// Each light is kept with its tile so HideRooms can leave it on when the culler shows that
        /// tile.
        /// </summary>
        private readonly List<(Light light, Tile tile)> shownLights = new List<(Light, Tile)>();
        /// <summary>
        /// The light switched on for this frame, and whether it was on before, so RestoreState puts
        /// back its previous state.
        /// </summary>
        private Light nightVision;
        private bool nightVisionWasEnabled;

        // The drone whose picture this is, its renderers hidden for its own picture.
        private readonly List<Renderer> droneRenderers = new List<Renderer>();
        /// <summary>
        /// Only renderers that were enabled are hidden and listed here, so ones already off stay
        /// off after ShowTargetDrone.
        /// </summary>
        private readonly List<Renderer> hiddenDroneRenderers = new List<Renderer>();
        /// <summary>
        /// The drone droneRenderers was gathered from, and when that list is next rebuilt.
        /// </summary>
        private DroneController rendererDrone;
        private float nextDroneRendererRefresh;

        // Between BeginCameraRendering and the end of this camera's rendering.
        private bool stateApplied;

        /// <summary>
        /// The picture this camera renders into.
        /// </summary>
        internal Texture Texture => texture;

        // Whether the radar map pane should show it: a live subject, and a camera that has already
        // rendered it.
        internal bool Shown =>
            !failed && view != StationHeadCamView.Off
                    && target != null
                    && framedTarget == target;

        /// <summary>
        /// Instances only come from TryCreate.
        /// </summary>
        private StationHeadCam(GameObject cameraObject, Camera camera,
            HDAdditionalCameraData cameraData, RenderTexture texture)
        {
            this.cameraObject = cameraObject;
            this.camera = camera;
            this.cameraData = cameraData;
            this.texture = texture;
        }

        // Built as a copy of the map screen's head-mounted camera, with a texture matching its own.
        internal static StationHeadCam TryCreate(ManualCameraRenderer mapScreen)
        {
            // Without a head-mounted camera on the map screen there is no station camera.
            Camera source = mapScreen.headMountedCam;
            if (source == null)
            {
                return null;
            }

            // Instantiating under an inactive parent keeps the copy's components from running
            // Awake or OnEnable until the copy is stripped and activated.
            var inactive = new GameObject("LCDrone Station Camera (inactive)");
            inactive.SetActive(false);
            GameObject copy = null;
            RenderTexture texture = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(source.gameObject, inactive.transform, false);
                copy.name = "LCDrone Station Camera";
                // The copy drops the source's tag, so lookups by tag still find only the original.
                copy.tag = "Untagged";
                StationMonitor.StripCopy(copy);

                var camera = copy.GetComponent<Camera>();
                // The descriptor copies the source texture's size and format; with no source
                // texture a small fixed-size one is made instead.
                RenderTexture matching = source.targetTexture;
                texture = matching != null
                    ? new RenderTexture(matching.descriptor)
                    : new RenderTexture(34, 24, 24);
                texture.name = "LCDrone Station Camera";
                // The filter mode isn't part of the descriptor, so it is copied separately.
                if (matching != null)
                {
                    texture.filterMode = matching.filterMode;
                }
                texture.Create();
                camera.targetTexture = texture;
                // Enabled only on the frames it should render (see Update).
                camera.enabled = false;

                // Keeps the camera's history buffers across the frames it doesn't render, since it
                // is enabled only on some frames.
                var cameraData = copy.GetComponent<HDAdditionalCameraData>();
                if (cameraData != null)
                {
                    cameraData.hasPersistentHistory = true;
                }

                // Detached before the finally block destroys the inactive parent, which would
                // otherwise take the copy with it, and placed at the source camera's pose before
                // activation.
                copy.transform.SetParent(null, false);
                copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                copy.SetActive(true);
                return new StationHeadCam(copy, camera, cameraData, texture);
            }
            catch (Exception e)
            {
                // Partly built objects are cleaned up and null is returned, as when the source
                // camera is missing.
                Plugin.Logger.LogError($"Couldn't create the Command Station's camera: {e}");
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
                if (texture != null)
                {
                    texture.Release();
                    UnityEngine.Object.Destroy(texture);
                }
                return null;
            }
            finally
            {
                // Runs on both paths; on success the copy is already detached, so only the empty
                // parent goes.
                UnityEngine.Object.Destroy(inactive);
            }
        }

        // newTarget is the monitor's current subject; mapShown whether the map is what the monitor
        // shows. renderThisFrame enables the camera for this frame.
        internal void Update(Transform newTarget, bool mapShown, bool renderThisFrame)
        {
            // After a failure nothing changes on this instance.
            if (disposed || failed)
            {
                return;
            }

            try
            {
                // A new subject clears framedTarget, so Shown stays false until the camera has
                // rendered the new subject, and drops the cached cave result.
                if (newTarget != target)
                {
                    target = newTarget;
                    framedTarget = null;
                    cavesFor = null;
                }

                // ChooseView also sets head and headInside as side effects.
                view = mapShown && target != null ? ChooseView(target) : StationHeadCamView.Off;
                if (view == StationHeadCamView.Off)
                {
                    head = null;
                    framedTarget = null;
                    camera.enabled = false;
                    return;
                }

                // On frames not asked to render, the camera is off but view and framedTarget are
                // kept, so Shown can stay true.
                camera.enabled = renderThisFrame;
            }
            catch (Exception e)
            {
                // Any exception here turns the camera off for good through Fail.
                Fail(e);
            }
        }

        private StationHeadCamView ChooseView(Transform shown)
        {
            StartOfRound round = StartOfRound.Instance;
            // With no StartOfRound the rules get treated as in the ship phase.
            bool inShip = round == null || round.inShipPhase;

            // A drone is checked first, then a player; any other transform counts as a plain radar
            // object.
            var drone = shown.GetComponent<DroneController>();
            if (drone != null)
            {
                head = shown;
                // Drones and radar objects count as inside below the height limit; players use
                // their own inside flag.
                headInside = shown.position.y < InsideBelowY;
                return StationHeadCamRules.ForDrone(inShip, drone.OnShip || drone.IsDocked);
            }

            var player = shown.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                head = FindPlayerHead(player);
                headInside = player.isInsideFactory;
                // False when there is no network manager, since the player itself is not null.
                var localPlayer = player == GameNetworkManager.Instance?.localPlayerController;
                // The cave check needs a head position, so without one the player counts as
                // outside the caves.
                var inCaves = head != null && IsInCaves(player, head.position);
                return StationHeadCamRules.ForPlayer(inShip, localPlayer,
                    player.isPlayerControlled, player.isPlayerDead, head != null, inCaves);
            }

            head = shown;
            headInside = shown.position.y < InsideBelowY;
            return StationHeadCamRules.ForRadarObject(inShip);
        }

        // The player's own head: their head while alive, the enemy holding the body or the body's
        // first part while dead.
        private static Transform FindPlayerHead(PlayerControllerB player)
        {
            if (!player.isPlayerDead)
            {
                return player.playerGlobalHead;
            }
            if (player.redirectToEnemy != null)
            {
                return player.redirectToEnemy.GetRadarHeadTransform();
            }
            DeadBodyInfo body = player.deadBody;
            // Null when the body is inactive, has no parts or its first part is gone; ChooseView
            // passes that as a missing head to the rules.
            return body != null && body.gameObject.activeSelf
               && body.bodyParts is { Length: > 0 } && body.bodyParts[0] != null
                ? body.bodyParts[0].transform
                : null;
        }

        // A player inside the Mineshaft within range of a cave node is in the caves. The check is
        // throttled per subject instead of running every frame.
        private bool IsInCaves(PlayerControllerB player, Vector3 position)
        {
            RoundManager round = RoundManager.Instance;
            // Leaving these conditions drops the cache, so the next call inside the Mineshaft
            // scans at once.
            if (!player.isInsideFactory || round == null
                                        || round.currentDungeonType != MineshaftDungeonType
                                        || round.allCaveNodes == null)
            {
                cavesFor = null;
                inCaves = false;
                return false;
            }
            // Within the interval the same player gets the cached answer.
            if (cavesFor == player && Time.time < nextCaveCheck)
            {
                return inCaves;
            }
            cavesFor = player;
            // The timer is set before the scan, so a result is kept for a full interval whatever
            // it is.
            nextCaveCheck = Time.time + CaveCheckInterval;
            inCaves = false;
            foreach (GameObject node in round.allCaveNodes)
            {
                // Squared distances avoid a square root: a node 7 units away gives 49 < 64 and
                // counts, one 9 units away gives 81 and doesn't.
                if (node != null && (node.transform.position - position).sqrMagnitude
                    < CaveNodeRangeSqr)
                {
                    inCaves = true;
                    break;
                }
            }
            return inCaves;
        }

        // Pulls the camera in front of the nearest hit between the subject and the computed pose,
        // using the ship's collidersAndRoomMaskAndDefault and ignoring triggers. The subject's own
        // drone doesn't count as a hit.
        private const float WallMargin = 0.30f;
        /// <summary>
        /// A shared buffer, so each cast sees at most eight hits.
        /// </summary>
        private static readonly RaycastHit[] wallHits = new RaycastHit[8];

        /// <summary>
        /// Casts from the subject toward the pose, a margin past it, and puts the camera a margin
        /// short of the nearest hit; with the pose 1.6 units away and a wall at 1.0, the camera
        /// ends 0.7 from the subject, and a wall at 1.8 still pulls it to 1.5.
        /// </summary>
        private static Vector3 KeepOutOfWalls(Transform target, Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return position;
            }
            Vector3 from = target.position;
            Vector3 toCam = position - from;
            float distance = toCam.magnitude;
            // A pose on top of the subject gives no direction to cast along.
            if (distance < 0.01f)
            {
                return position;
            }
            Vector3 direction = toCam / distance;
            int hitCount = Physics.RaycastNonAlloc(from, direction, wallHits,
                distance + WallMargin, round.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            // The drone the subject belongs to, found up the parent chain, so its own colliders
            // don't block the picture.
            var ownDrone = target.GetComponentInParent<DroneController>();
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = wallHits[i];
                // The hits come unordered, so the nearest one is tracked by hand.
                if (hit.collider == null || hit.distance >= nearest)
                {
                    continue;
                }
                if (ownDrone != null
                    && hit.collider.GetComponentInParent<DroneController>() == ownDrone)
                {
                    continue;
                }
                nearest = hit.distance;
            }
            // A hit within the margin clamps to zero: a wall 0.2 away puts the camera at the
            // subject's origin.
            return nearest == float.MaxValue
                ? position
                : from + direction * Mathf.Max(0f, nearest - WallMargin);
        }

        private void Pose()
        {
            // Without a head the camera keeps its last pose.
            if (head == null)
            {
                return;
            }
            Vector3 position;
            Quaternion rotation;
            switch (view)
            {
                case StationHeadCamView.DroneNose:
                    // Exactly where the drone's own eye is looking.
                    DroneVision.GetCameraPose(head, out position, out rotation);
                    break;
                case StationHeadCamView.PlayerHead:
                    // Offsets run along the head's own up and forward axes, so they follow its
                    // turns.
                    position = head.position + head.up * PlayerHeadUp + head.forward * PlayerHeadForward;
                    rotation = head.rotation * PlayerHeadTilt;
                    break;
                default:
                    position = head.position + head.up * ObjectUp + head.forward * ObjectForward;
                    rotation = head.rotation * ObjectTilt;
                    break;
            }
            // Every view is pulled out of walls, the drone's nose included.
            position = KeepOutOfWalls(head, position);
            cameraObject.transform.SetPositionAndRotation(position, rotation);

            if (cameraData != null)
            {
                // Inside, the camera clears to a solid colour; outside it clears to the sky.
                var mode = headInside
                    ? HDAdditionalCameraData.ClearColorMode.Color
                    : HDAdditionalCameraData.ClearColorMode.Sky;
                // Only assigned when it changes.
                if (cameraData.clearColorMode != mode)
                {
                    cameraData.clearColorMode = mode;
                }
            }
        }

        // Poses the camera and applies its own state (hidden drone, night vision, rooms) just
        // before it renders; any other camera starting restores that state first.
        internal void OnBeginCameraRendering(Camera rendered)
        {
            // Another camera starting undoes this camera's state first, so the hidden drone and
            // shown rooms aren't seen in other pictures.
            if (rendered != camera)
            {
                if (stateApplied)
                {
                    RestoreState();
                }
                return;
            }
            // stateApplied stops the state from being applied twice before it is restored.
            if (disposed || failed || stateApplied || view == StationHeadCamView.Off)
            {
                return;
            }

            try
            {
                Pose();
                // Set before the changes, so if one of them throws, Fail still restores what was
                // already switched.
                stateApplied = true;
                HideTargetDrone();
                ShowNightVision();
                if (headInside)
                {
                    // Rooms are only shown for subjects inside the facility.
                    ShowRooms();
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        internal void OnEndCameraRendering(Camera rendered)
        {
            if (rendered != camera)
            {
                return;
            }
            if (stateApplied)
            {
                RestoreState();
            }
            // Recorded after rendering, so Shown turns true only once the texture holds this
            // subject.
            if (view != StationHeadCamView.Off)
            {
                framedTarget = target;
            }
        }

        // Restores the state in case the camera's own end callback didn't run.
        internal void OnEndContextRendering()
        {
            if (stateApplied)
            {
                RestoreState();
            }
        }

        // Turns on the target player's night vision light for this camera's frame.
        private void ShowNightVision()
        {
            // Only players have a night vision light; for other subjects nothing is switched.
            nightVision = target != null && target.TryGetComponent<PlayerControllerB>(out var player)
                ? player.nightVisionRadar
                : null;
            if (nightVision != null)
            {
                nightVisionWasEnabled = nightVision.enabled;
                nightVision.enabled = true;
            }
        }

        // A drone's own renderers would otherwise block its own picture.
        private void HideTargetDrone()
        {
            // Only the drone-nose view hides the drone.
            if (view != StationHeadCamView.DroneNose || target == null
                || !target.TryGetComponent<DroneController>(out var drone))
            {
                return;
            }
            RefreshDroneRenderers(drone);
            foreach (Renderer renderer in droneRenderers)
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hiddenDroneRenderers.Add(renderer);
                }
            }
        }

        private void RefreshDroneRenderers(DroneController drone)
        {
            // The list is rebuilt when the drone changes, the interval has passed, or any cached
            // renderer was destroyed.
            bool stale = drone != rendererDrone || Time.time >= nextDroneRendererRefresh;
            if (!stale)
            {
                // Destroyed renderers compare equal to null.
                foreach (Renderer renderer in droneRenderers)
                {
                    if (renderer == null)
                    {
                        stale = true;
                        break;
                    }
                }
            }
            if (!stale)
            {
                return;
            }
            rendererDrone = drone;
            nextDroneRendererRefresh = Time.time + DroneRendererRefreshInterval;
            // Fills droneRenderers with renderers on active objects of the drone only.
            drone.GetComponentsInChildren(false, droneRenderers);
        }

        private void ShowTargetDrone()
        {
            foreach (Renderer renderer in hiddenDroneRenderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            hiddenDroneRenderers.Clear();
        }

        // Undoes what this camera switched for its own frame: the hidden drone, the rooms and
        // lights it showed, and the night vision.
        private void RestoreState()
        {
            // Cleared first, so the state counts as restored even if a step below throws.
            stateApplied = false;
            ShowTargetDrone();
            HideRooms();
            if (nightVision != null)
            {
                nightVision.enabled = nightVisionWasEnabled;
                nightVision = null;
            }
        }

        // Shows the rooms around the camera and the subject that the room culling has hidden,
        // with their lights while the power is on.
        private void ShowRooms()
        {
            InteriorMap map = MapService.Map;
            if (map == null || !map.IsValid || head == null)
            {
                return;
            }
            // Only re-reads the culling's lists when the map object has changed.
            RefreshCulling(map);
            if (culler == null || !culler.Ready || tileRenderers == null)
            {
                return;
            }

            startTiles.Clear();
            // Tiles at both the camera and the subject, since the camera can sit in a different
            // tile from the subject.
            map.AddTilesAt(cameraObject.transform.position, startTiles);
            map.AddTilesAt(head.position, startTiles);
            FindVisibleTiles(map);
            if (visibleTiles.Count == 0)
            {
                return;
            }

            bool powerOn = IsPowerOn();
            foreach (Tile tile in visibleTiles)
            {
                // Tiles the culler already shows are left to the culler.
                if (culler.IsTileVisible(tile))
                {
                    continue;
                }
                if (tileRenderers.TryGetValue(tile, out var renderers))
                {
                    ShowRenderers(renderers, tile, tile);
                }
                // Lights come on only while the power is on.
                if (powerOn && lightSources != null && lightSources.TryGetValue(tile, out var lights))
                {
                    ShowLights(lights, tile);
                }
                if (doorRenderers == null)
                {
                    continue;
                }
                // Door renderers are recorded with the tiles on both sides, so HideRooms leaves
                // them on while the culler shows either side.
                foreach (Doorway doorway in tile.UsedDoorways)
                {
                    Door door = doorway != null ? doorway.DoorComponent : null;
                    if (door != null && doorRenderers.TryGetValue(door, out var doorRendererList))
                    {
                        Tile other = doorway.ConnectedDoorway != null ? doorway.ConnectedDoorway.Tile : null;
                        ShowRenderers(doorRendererList, tile, other != null ? other : tile);
                    }
                }
            }
        }

        // The start tiles and the tiles reachable from them through doorways, as deep as the
        // culling's own adjacent depth (at least one step), stopping at closed doors when the
        // culling does.
        private void FindVisibleTiles(InteriorMap map)
        {
            visibleTiles.Clear();
            foreach (int index in startTiles)
            {
                // Indices outside the tile list are skipped.
                Tile tile = index >= 0 && index < map.Tiles.Count ? map.Tiles[index] : null;
                if (tile != null && !visibleTiles.Contains(tile))
                {
                    visibleTiles.Add(tile);
                }
            }

            // Grows one layer of neighbours per step: with depth 2, the start tiles, then their
            // neighbours, then the neighbours' neighbours; start and end bound the layer being
            // expanded.
            int depth = Mathf.Max(culler.AdjacentTileDepth, 1);
            int start = 0;
            for (int step = 0; step < depth; step++)
            {
                int end = visibleTiles.Count;
                for (int i = start; i < end; i++)
                {
                    foreach (Doorway doorway in visibleTiles[i].UsedDoorways)
                    {
                        Tile next = doorway != null && doorway.ConnectedDoorway != null
                            ? doorway.ConnectedDoorway.Tile
                            : null;
                        if (next == null || visibleTiles.Contains(next))
                        {
                            continue;
                        }
                        // Closed doors stop the search only when the culler itself culls behind
                        // them.
                        if (culler.CullBehindClosedDoors && doorway.DoorComponent != null
                            && doorway.DoorComponent.ShouldCullBehind)
                        {
                            continue;
                        }
                        visibleTiles.Add(next);
                    }
                }
                start = end;
            }
        }

        private void ShowRenderers(List<Renderer> renderers, Tile tileA, Tile tileB)
        {
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                // Already enabled renderers are skipped, so only what this camera turned on is
                // recorded and turned off later.
                if (renderer == null || renderer.enabled)
                {
                    continue;
                }
                // A renderer the culler forces hidden stays hidden.
                if (culler.OverrideRendererVisibilities.TryGetValue(renderer, out bool visible) && !visible)
                {
                    continue;
                }
                renderer.enabled = true;
                shownRenderers.Add((renderer, tileA, tileB));
            }
        }

        private void ShowLights(List<Light> lights, Tile tile)
        {
            for (int i = 0; i < lights.Count; i++)
            {
                Light light = lights[i];
                if (light == null || light.enabled)
                {
                    continue;
                }
                // Same rule as for renderers: forced-hidden lights stay off.
                if (culler.OverrideLightVisibilities.TryGetValue(light, out bool visible) && !visible)
                {
                    continue;
                }
                light.enabled = true;
                shownLights.Add((light, tile));
            }
        }

        // Switches back off what ShowRooms switched on, unless the culling itself shows that room.
        private void HideRooms()
        {
            // A renderer stays on if the culler now shows either of its tiles.
            foreach (var (renderer, first, second) in shownRenderers)
            {
                if (renderer != null && !IsCullerShowing(first) && !IsCullerShowing(second))
                {
                    renderer.enabled = false;
                }
            }
            shownRenderers.Clear();

            foreach (var (light, tile) in shownLights)
            {
                if (light != null && !IsCullerShowing(tile))
                {
                    light.enabled = false;
                }
            }
            shownLights.Clear();
        }

        /// <summary>
        /// False for a missing culler or tile.
        /// </summary>
        private bool IsCullerShowing(Tile tile)
        {
            return culler != null && tile != null && culler.IsTileVisible(tile);
        }

        // The facility's power: off for good, or the breaker box's state (searched for at most
        // once a second while none is known).
        private bool IsPowerOn()
        {
            RoundManager round = RoundManager.Instance;
            if (round == null)
            {
                // Without a RoundManager the power counts as on.
                return true;
            }
            if (round.powerOffPermanently)
            {
                return false;
            }
            // Searched while none is known, at most once per interval.
            if (breakerBox == null && Time.time >= nextBreakerSearch)
            {
                nextBreakerSearch = Time.time + BreakerSearchInterval;
                breakerBox = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            }
            // With no breaker box found, the power counts as on.
            return breakerBox == null || breakerBox.isPowerOn;
        }

        // Re-reads the room culling's lists whenever the interior map changes.
        private void RefreshCulling(InteriorMap map)
        {
            // Compared by reference, so a new map object triggers a full re-read.
            if (cullingFor == map)
            {
                return;
            }
            cullingFor = map;

            StartOfRound round = StartOfRound.Instance;
            culler = round != null ? round.occlusionCuller : null;
            tileRenderers = culler != null
                ? tileRenderersField?.GetValue(culler) as Dictionary<Tile, List<Renderer>>
                : null;
            lightSources = culler != null
                ? lightSourcesField?.GetValue(culler) as Dictionary<Tile, List<Light>>
                : null;
            doorRenderers = culler != null
                ? doorRenderersField?.GetValue(culler) as Dictionary<Door, List<Renderer>>
                : null;
            // The breaker box is searched anew for each map, and the search timer restarts.
            breakerBox = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            nextBreakerSearch = Time.time + BreakerSearchInterval;

            // A culler missing any of the three lists disables ShowRooms only when the tile list
            // is missing; missing light or door lists just skip those parts.
            if (culler != null
                && (tileRenderers == null || lightSources == null || doorRenderers == null)
                && !loggedMissingCulling)
            {
                loggedMissingCulling = true;
                Plugin.Logger.LogWarning("The Command Station camera can't read the room culling's lists " +
                    "(logged once): rooms away from the ship monitor's target may look dark or empty in its picture.");
            }
        }

        private void Fail(Exception e)
        {
            // Never cleared on this instance, so the camera stays off and this runs at most once.
            failed = true;
            if (stateApplied)
            {
                RestoreState();
            }
            if (camera != null)
            {
                camera.enabled = false;
            }
            Plugin.Logger.LogError("The Command Station camera failed and is off until the station is " +
                $"opened again (logged once): {e}");
        }

        public void Dispose()
        {
            // Calling Dispose more than once does nothing.
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (stateApplied)
            {
                RestoreState();
            }
            if (camera != null)
            {
                camera.enabled = false;
                // The texture is detached from the camera before it is released and destroyed.
                camera.targetTexture = null;
            }
            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject);
            }
            if (texture != null)
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
        }
    }
}
