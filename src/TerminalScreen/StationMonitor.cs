/*
 * Gives the Command Station its own copy of the ship monitor's map camera, which renders into a
 * separate texture at the ship monitor's frame rate. TryCreate clones and strips the camera, and
 * the constructor then hooks the render pipeline's camera callbacks. On each frame, Update picks
 * the target (a switched-to radar target or the selected drone), decides whether a frame is due,
 * and places the camera through Aim. The callbacks change shared scene objects only around this
 * camera's own render and put them back afterwards. The rendering flag ties setup and restore
 * together, so state is saved and restored once per render.
 */
using System.Collections.Generic;
using LCDrone.Drone;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.Rendering;

namespace LCDrone.TerminalScreen
{
    // The Command Station's map monitor: a copy of the ship monitor's map camera of its own,
    // rendering to its own texture and following the selected drone or one of the game's radar
    // targets.
    internal sealed class StationMonitor : System.IDisposable
    {
        /// <summary>
        /// Height above the target's map position; Aim adds this before any floor drop.
        /// </summary>
        private const float CameraHeight = 3.636f;
        /// <summary>
        /// Clip planes for a followed player inside the ship; they replace the ship monitor's own
        /// planes.
        /// </summary>
        private const float ShipNearPlane = -0.96f;
        private const float ShipFarPlane = 7.52f;
        /// <summary>
        /// Outside both the facility and the ship, a player's near plane is pulled down and the far
        /// plane pushed up by this much each, so planes 0 and 10 become -18 and 28.
        /// </summary>
        private const float OutsidePlaneMargin = 18f;
        /// <summary>
        /// How far below the target the contour map is placed: a target at y 12 puts it at 10.5.
        /// </summary>
        private const float ContourMapBelowTarget = 1.5f;
        /// <summary>
        /// Used when the ship monitor doesn't render at a lower framerate, or when its fps is zero
        /// or less.
        /// </summary>
        private const float DefaultFps = 30f;

        private readonly ManualCameraRenderer mapScreen;
        private readonly GameObject cameraObject;
        private readonly Camera camera;
        private readonly RenderTexture texture;
        /// <summary>
        /// Seconds between renders, fixed at construction.
        /// </summary>
        private readonly float frameInterval;
        /// <summary>
        /// The radar target picked by SwitchNext or SwitchTo; null means the selected drone is
        /// followed.
        /// </summary>
        private Transform switchedTarget;
        private Transform currentTarget;
        /// <summary>
        /// Starts at float.MaxValue so the first Update renders at once; SwitchTo and
        /// FollowSelectedDrone set it back to this value for the same reason.
        /// </summary>
        private float sinceLastFrame = float.MaxValue;
        private bool disposed;
        private GameObject contourMap;
        /// <summary>
        /// These values are saved at the start of this camera's render and written back by
        /// RestoreSharedState.
        /// </summary>
        private bool contourWasActive;
        private Vector3 contourPosition;
        private bool shipArrowWasActive;
        private bool shipIconWasActive;
        private Light nightVision;
        private bool nightVisionWasEnabled;
        /// <summary>
        /// True between the setup in OnBeginCameraRendering and RestoreSharedState; it guards
        /// against applying or restoring twice.
        /// </summary>
        private bool rendering;
        private readonly InteriorRadarMeshes radarMeshes = new InteriorRadarMeshes();

        // What the own camera renders: the selected drone, or the game's radar target switched to.
        internal Texture Texture => texture;

        // Which floor the map shows.
        internal MonitorFloor Floor { get; } = new MonitorFloor();

        // The pan offset of the map.
        internal MonitorPan Pan { get; } = new MonitorPan();

        // Whether the map is shown; while off the camera renders nothing.
        internal bool Shown { get; set; } = true;

        // The head cam, or null when it couldn't be created.
        private readonly StationHeadCam headCam;
        internal Texture HeadCamTexture => headCam?.Texture;
        /// <summary>
        /// False after Dispose, while the map is hidden, or when the head cam couldn't be created.
        /// </summary>
        internal bool HeadCamShown => !disposed && Shown && headCam != null && headCam.Shown;

        // The name of the followed target, as the game's radar list has it.
        internal string TargetName { get; private set; }
        /// <summary>
        /// Reads the last target that Update resolved; null while nothing is followed.
        /// </summary>
        internal Vector3? TargetPosition =>
            currentTarget != null ? currentTarget.position : (Vector3?)null;

        private StationMonitor(ManualCameraRenderer mapScreen, GameObject cameraObject,
                               Camera camera, RenderTexture texture)
        {
            this.mapScreen = mapScreen;
            this.cameraObject = cameraObject;
            this.camera = camera;
            this.texture = texture;
            // A ship monitor at 10 fps with the lower framerate on gives 0.1 s; otherwise the
            // interval is 1/30 s.
            frameInterval = 1f / (mapScreen.renderAtLowerFramerate && mapScreen.fps > 0f
                ? mapScreen.fps : DefaultFps);
            // These callbacks fire for every camera, so each handler filters for the own camera;
            // Dispose removes them.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            RenderPipelineManager.endContextRendering += OnEndContextRendering;
            // Remembered so that Update can tell when MapService.Map becomes a different object.
            floorMap = MapService.Map;
            // If the head cam fails, this stays null; every use of it is null-conditional.
            headCam = StationHeadCam.TryCreate(mapScreen);
        }
        private object floorMap;

        /// <summary>
        /// Returns null after logging when the round object, its map screen or its map camera is
        /// missing, or when cloning throws; in the throwing case, any half-made copy and texture
        /// are destroyed.
        /// </summary>
        internal static StationMonitor TryCreate()
        {
            var screen = StartOfRound.Instance;
            var screenManager = screen != null ? screen.mapScreen : null;
            var original = screenManager != null ? screenManager.mapCamera : null;
            if (screenManager == null || original == null)
            {
                Plugin.Logger.LogWarning("The Command Station has no map: the ship monitor's map camera wasn't found.");
                return null;
            }

            // Duplicated inside an inactive object, so nothing copied runs before it's stripped.
            var wrapper = new GameObject("LCDrone Station Map (inactive)");
            wrapper.SetActive(false);
            GameObject cameraCopy = null;
            RenderTexture renderTexture = null;
            try
            {
                // Cloned as a child of the inactive wrapper, so Awake and OnEnable of the copied
                // components can't run until after StripCopy.
                cameraCopy = Object.Instantiate(original.gameObject, wrapper.transform, false);
                cameraCopy.name = "LCDrone Station Map Camera";
                cameraCopy.tag = "Untagged";
                StripCopy(cameraCopy);
                var copiedCamera = cameraCopy.GetComponent<Camera>();
                var screenTexture = original.targetTexture;
                // Matches the size and format of the ship screen's texture when it has one;
                // otherwise 512 by 512 with a 24-bit depth buffer.
                renderTexture = screenTexture != null
                    ? new RenderTexture(screenTexture.descriptor)
                    : new RenderTexture(512, 512, 24);
                renderTexture.name = "LCDrone Station Map";
                renderTexture.Create();
                copiedCamera.targetTexture = renderTexture;
                // Kept off so that it renders only on frames where Update enables it.
                copiedCamera.enabled = false;

                // Unparented, placed where the original is, then made active.
                cameraCopy.transform.SetParent(null, false);
                cameraCopy.transform.SetPositionAndRotation(
                    original.transform.position, original.transform.rotation);
                cameraCopy.SetActive(true);
                return new StationMonitor(screenManager, cameraCopy, copiedCamera, renderTexture);
            }
            catch (System.Exception exception)
            {
                Plugin.Logger.LogError($"Couldn't create the Command Station's map: {exception}");
                if (cameraCopy != null) Object.Destroy(cameraCopy);
                if (renderTexture != null) { renderTexture.Release(); Object.Destroy(renderTexture); }
                return null;
            }
            finally
            {
                // Runs on both success and failure.
                Object.Destroy(wrapper);
            }
        }

        /// <summary>
        /// Uses DestroyImmediate because the copy is activated within the same call, and a deferred
        /// Destroy would leave the components in place when the copy wakes up. Animators are
        /// stopped by deactivating their objects instead of removing them.
        /// </summary>
        internal static void StripCopy(GameObject copy)
        {
            foreach (var component in copy.GetComponentsInChildren<ManualCameraRenderer>(true))
                Object.DestroyImmediate(component);
            foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
                animator.gameObject.SetActive(false);
            foreach (var listener in copy.GetComponentsInChildren<AudioListener>(true))
                Object.DestroyImmediate(listener);
            foreach (var source in copy.GetComponentsInChildren<AudioSource>(true))
                Object.DestroyImmediate(source);
        }

        /// <summary>
        /// Steps forward from the followed target's index, wrapping round, and takes the first
        /// entry that has a transform: with 3 targets and the current one at index 2, index 0 is
        /// tried first. A target not in the list gives index -1, so the search starts at 0. If only
        /// the current entry is usable, the last step returns to it. Returns null for a null or
        /// empty list, or when no entry is usable.
        /// </summary>
        internal string SwitchNext()
        {
            var targets = mapScreen.radarTargets;
            if (targets == null || targets.Count == 0) return null;
            var currentIndex = currentTarget != null
                ? targets.FindIndex(target => target != null && target.transform == currentTarget) : -1;
            for (var step = 1; step <= targets.Count; step++)
            {
                var candidate = targets[(currentIndex + step + targets.Count) % targets.Count];
                if (candidate != null && candidate.transform != null)
                    return SwitchTo(candidate);
            }
            return null;
        }

        // Watches whatever's at a radarTargets index; null past the end.
        internal string SwitchTo(int index)
        {
            var targets = mapScreen.radarTargets;
            if (targets == null || index < 0 || index >= targets.Count || targets[index] == null)
                return null;
            return SwitchTo(targets[index]);
        }

        /// <summary>
        /// Resets floor and pan so the new target starts without an offset, and forces a render on
        /// the next Update.
        /// </summary>
        private string SwitchTo(TransformAndName target)
        {
            Floor.Reset();
            Pan.Reset();
            switchedTarget = target.transform;
            sinceLastFrame = float.MaxValue;
            return target.name;
        }

        // Back to following the selected drone.
        internal void FollowSelectedDrone()
        {
            Floor.Reset();
            Pan.Reset();
            switchedTarget = null;
            sinceLastFrame = float.MaxValue;
        }

        /// <summary>
        /// Called each frame with the elapsed time. The camera is enabled only on frames where a
        /// render is due, so it draws at most once per frameInterval.
        /// </summary>
        internal void Update(float deltaTime)
        {
            if (disposed) return;

            // A new map drops the floor and pan choices.
            if (!ReferenceEquals(floorMap, MapService.Map))
            {
                floorMap = MapService.Map;
                Floor.Reset();
                Pan.Reset();
            }

            var resolved = ResolveTarget();
            // The pan survives only while the same target stays followed; the floor choice isn't
            // reset here.
            if (currentTarget != resolved) Pan.Reset();
            currentTarget = resolved;
            // Falls back to the object's own name when the target isn't in the radar list.
            TargetName = currentTarget != null ? FindTargetName(currentTarget) : null;

            // Nothing is rendered while hidden, without a target, or between frames.
            sinceLastFrame += deltaTime;
            var shouldRender = Shown && currentTarget != null && sinceLastFrame >= frameInterval;
            camera.enabled = shouldRender;
            // The head cam gets the same target and render decision on every frame, whether or not
            // a render happens.
            headCam?.Update(currentTarget, Shown, shouldRender);
            if (!shouldRender) return;

            // Set to zero rather than reduced by the interval, so a late frame doesn't bring the
            // next one sooner.
            sinceLastFrame = 0f;
            Aim(currentTarget);
        }

        // The switched-to target if there is one, else the selected drone.
        private Transform ResolveTarget()
        {
            if (switchedTarget != null) return switchedTarget;
            // Under Unity's object equality, a destroyed target compares equal to null; clearing
            // the field drops the stale reference so the selected drone is followed again.
            switchedTarget = null;

            var drone = DroneSelection.Current;
            return drone != null ? drone.transform : null;
        }

        private string FindTargetName(Transform target)
        {
            var targets = mapScreen.radarTargets;
            if (targets != null)
                foreach (var entry in targets)
                    if (entry != null && entry.transform == target)
                        return entry.name;
            return target.name;
        }

        private void Aim(Transform target)
        {
            Vector3 position = target.position;
            // Starts from the ship monitor's own clip planes; only a followed player changes them.
            float nearPlane = mapScreen.cameraNearPlane, farPlane = mapScreen.cameraFarPlane;

            // Players get the ship's clip planes inside the ship and widened ones outside.
            if (target.TryGetComponent<GameNetcodeStuff.PlayerControllerB>(out var player))
            {
                // As the game's own code would place their map icon.
                position = GetPlayerMapPosition(player);
                if (player.isInHangarShipRoom) { nearPlane = ShipNearPlane; farPlane = ShipFarPlane; }
                else if (!player.isInsideFactory) { nearPlane -= OutsidePlaneMargin; farPlane += OutsidePlaneMargin; }
            }

            // Above the target, moved to the selected floor, plus any pan offset in the camera's
            // own map-plane directions.
            var aim = new Vector3(position.x, position.y + CameraHeight, position.z);
            // A target at y 0 puts the camera at 3.636, plus the drop when the selected floor
            // gives one for this position.
            if (Floor.TryGetYOffset(position, out var drop)) aim.y += drop;
            camera.nearClipPlane = nearPlane;
            camera.farClipPlane = farPlane;
            var cameraTransform = cameraObject.transform;
            // The rotation is set before the pan offset, because WorldOffset is computed from this
            // transform's current orientation.
            if (mapScreen.mapCamera != null) cameraTransform.rotation = mapScreen.mapCamera.transform.rotation;
            cameraTransform.position = Pan.IsPanned
                ? aim + Pan.WorldOffset(cameraTransform)
                : aim;
        }

        /// <summary>
        /// A dead player shows at the enemy they're redirected to, else at their body if it is
        /// active, else where they died.
        /// </summary>
        private static Vector3 GetPlayerMapPosition(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player.isPlayerDead)
            {
                if (player.redirectToEnemy != null) return player.redirectToEnemy.transform.position;
                return player.deadBody != null && player.deadBody.gameObject.activeSelf
                    ? player.deadBody.transform.position
                    : player.placeOfDeath;
            }

            // Placed just above the floor below the player.
            Vector3 position = player.transform.position;
            var doorArea = StartOfRound.Instance;
            // Casts up to 5 units down from 0.1 above the player against the round's collider and
            // room mask, ignoring triggers; without a hit the raw position is kept. A floor hit at
            // y 2 gives y 2.06.
            if (doorArea != null && Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down,
                    out var floorHit, 5f, doorArea.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                position = floorHit.point + Vector3.up * 0.06f;
            return position;
        }

        // The shared map state (label floor, contour map, ship arrow and icon, night vision,
        // interior meshes) is set up only for the own camera's render and put back right after.
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera rendered)
        {
            // A leftover from a render that never ended is put back when another camera renders.
            if (rendered != camera && rendering) RestoreSharedState();
            // Forwarded for every camera before the own-camera filter.
            headCam?.OnBeginCameraRendering(rendered);

            if (rendered != camera) return;

            // A second begin while still set up is ignored, so the saved values aren't overwritten
            // by the changed ones.
            if (disposed || currentTarget == null || rendering) return;
            rendering = true;

            // Decided once per render and used for both the contour map and the interior meshes.
            var inside = InteriorRadarMeshes.IsTargetInside(currentTarget);
            MapLabels.ApplyLabelFloor(Floor.Selected);
            // Found once, from the ship monitor or by tag, and then cached.
            if (contourMap == null)
                contourMap = mapScreen.contourMap != null
                    ? mapScreen.contourMap : GameObject.FindGameObjectWithTag("TerrainContourMap");
            if (contourMap != null)
            {
                contourWasActive = contourMap.activeSelf;
                contourPosition = contourMap.transform.position;
                // Hidden inside; outside it is moved under the target, keeping its x and z.
                contourMap.SetActive(!inside);
                if (!inside)
                    contourMap.transform.position = new Vector3(contourPosition.x,
                        currentTarget.position.y - ContourMapBelowTarget, contourPosition.z);
            }
            if (mapScreen.shipArrowUI != null)
            {
                // For this render the ship arrow is hidden and the ship icon shown, each with its
                // previous state saved first.
                shipArrowWasActive = mapScreen.shipArrowUI.activeSelf;
                mapScreen.shipArrowUI.SetActive(false);
            }
            if (mapScreen.shipIcon != null)
            {
                shipIconWasActive = mapScreen.shipIcon.activeSelf;
                mapScreen.shipIcon.SetActive(true);
            }
            // A followed player's night vision light is switched on for the render.
            nightVision = currentTarget.TryGetComponent<GameNetcodeStuff.PlayerControllerB>(out var wearer)
                ? wearer.nightVisionRadar : null;
            if (nightVision != null)
            {
                nightVisionWasEnabled = nightVision.enabled;
                nightVision.enabled = true;
            }
            // Shown only inside, while Restore runs on every restore.
            if (inside) radarMeshes.Show();
        }

        private void OnEndCameraRendering(ScriptableRenderContext context, Camera rendered)
        {
            // Restores only after the own camera's render that was set up.
            if (rendered == camera && rendering) RestoreSharedState();
            headCam?.OnEndCameraRendering(rendered);
        }

        // Safety net in case the end-of-camera callback didn't come.
        private void OnEndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
        {
            // Puts the state back when the context ends while a setup is still pending.
            if (rendering) RestoreSharedState();
            headCam?.OnEndContextRendering();
        }

        private void RestoreSharedState()
        {
            // Cleared first so that no later callback restores again.
            rendering = false;
            radarMeshes.Restore();
            MapLabels.RestoreLabelFloor();
            if (contourMap != null) { contourMap.transform.position = contourPosition; contourMap.SetActive(contourWasActive); }
            if (mapScreen != null && mapScreen.shipArrowUI != null) mapScreen.shipArrowUI.SetActive(shipArrowWasActive);
            if (mapScreen != null && mapScreen.shipIcon != null) mapScreen.shipIcon.SetActive(shipIconWasActive);
            // Cleared so that a later restore can't touch a light saved for an earlier target.
            if (nightVision != null) { nightVision.enabled = nightVisionWasEnabled; nightVision = null; }
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            // Unsubscribed first so that no callback sets the state up again during teardown.
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            RenderPipelineManager.endContextRendering -= OnEndContextRendering;
            // Puts the shared objects back if disposal comes between the begin and end of a
            // render.
            if (rendering) RestoreSharedState();
            headCam?.Dispose();
            // Detached from the texture before the texture is released.
            if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
            if (cameraObject != null) Object.Destroy(cameraObject);
            if (texture != null) { texture.Release(); Object.Destroy(texture); }
        }
    }
}
