/*
 * Keeps a second, separately aimed map view for the Command Station. TryCreate copies and strips
 * the ship monitor's map camera. Update, given the elapsed time, picks the target: a radar target
 * chosen by hand, or else the selected drone. It enables the camera only when the frame interval
 * has passed, aiming it first. Render pipeline callbacks change shared scene objects just for this
 * camera's render, and RestoreSharedState undoes them when the camera ends, when the context ends,
 * or when another camera begins; the rendering flag makes sure each change is undone once. Dispose
 * unhooks the callbacks and destroys the copy and its texture.
 */
using HarmonyLib;
using LCDrone.Mapping;
using UnityEngine;
using UnityEngine.Rendering;

namespace LCDrone.TerminalScreen;

// Renders the ship monitor's map view for the Command Station. It uses a copy of the ship's map camera, aimed at the selected drone
// or at a radar target chosen by hand, and draws it into its own texture.
//
// It only renders at the monitor's frame rate. Between shots the camera stays disabled.
internal sealed class StationMonitor : System.IDisposable
{
    /// <summary>
    /// Added to the focus point's y in Aim, before any floor offset.
    /// </summary>
    private const float CameraHeight = 3.636f;
    private const float ShipNearPlane = -0.96f;
    private const float ShipFarPlane = 7.52f;
    /// <summary>
    /// Widens both clip planes for players outside the factory, so monitor planes of 0 and 50
    /// become -18 and 68.
    /// </summary>
    private const float OutsidePlaneMargin = 18f;
    /// <summary>
    /// Non-player targets count as outside above this y: a drone at y 5 is outside, one at y -120
    /// is inside.
    /// </summary>
    private const float InsideBelowY = -80f;
    /// <summary>
    /// While this camera renders, the contour map sits this far below the target.
    /// </summary>
    private const float ContourMapBelowTarget = 1.5f;
    // Used when the ship monitor doesn't render at a lower framerate.
    private const float DefaultFps = 30f;
    /// <summary>
    /// Only renderers on this layer are taken from the occlusion culler.
    /// </summary>
    private const int MapRadarLayer = 14;

    /// <summary>
    /// Private fields of the occlusion culler. If a field is missing, the ?. reads in
    /// RefreshInteriorMapRenderers yield nothing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo tileRenderersField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "tileRenderers");
    private static readonly System.Reflection.FieldInfo doorRenderersField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "doorRenderers");

    private readonly ManualCameraRenderer mapScreen;
    private readonly GameObject cameraObject;
    private readonly Camera camera;
    private readonly RenderTexture texture;
    private readonly float frameInterval;

    // Set by SwitchNext/SwitchTo. Null means "follow the selected drone".
    private Transform switchedTarget;

    // The target being aimed at.
    private Transform currentTarget;
    internal string TargetName
    {
        get;
        private set;
    }

    internal Texture Texture => texture;

    internal Vector3? TargetPosition => currentTarget != null ? currentTarget.position : (Vector3?) null;

    internal Texture HeadCamTexture => headCam?.Texture;
    internal bool HeadCamShown => !disposed && Shown && headCam != null && headCam.Shown;

    private bool disposed;
    /// <summary>
    /// These fields hold what OnBeginCameraRendering changed, so RestoreSharedState can put it
    /// back.
    /// </summary>
    private GameObject contourMap;
    private bool contourWasActive;
    private Vector3 contourPosition;
    private bool shipArrowWasActive;
    private bool shipIconWasActive;
    private Light nightVision;
    private bool nightVisionWasEnabled;

    /// <summary>
    /// True from this camera's begin callback until RestoreSharedState. It stops the changes from
    /// being applied twice and tells the other callbacks that a restore is due.
    /// </summary>
    private bool rendering;
    // The floor selection is reset whenever the map changes.
    private object floorMap;
    /// <summary>
    /// The map the renderer list was built for, compared by reference.
    /// </summary>
    private object interiorMapFor;
    /// <summary>
    /// Lets HideInteriorMap restore only after ShowInteriorMap ran.
    /// </summary>
    private bool interiorMapShown;
    private readonly StationHeadCam headCam;
    /// <summary>
    /// Starts at float.MaxValue so the first Update shoots at once; adding a frame delta to it
    /// leaves it at float.MaxValue.
    /// </summary>
    private float sinceLastFrame = float.MaxValue;
    private readonly System.Collections.Generic.List<Renderer> interiorMapRenderers = new System.Collections.Generic.List<Renderer>();
    /// <summary>
    /// Parallel to interiorMapRenderers: entry i is renderer i's enabled state before
    /// ShowInteriorMap.
    /// </summary>
    private readonly System.Collections.Generic.List<bool> interiorMapWasEnabled = new System.Collections.Generic.List<bool>();

    internal MonitorFloor Floor
    {
        get;
    } = new MonitorFloor();

    internal bool Shown
    {
        get;
        set;
    } = true;

    private StationMonitor(ManualCameraRenderer mapScreen, GameObject cameraObject, Camera camera, RenderTexture texture)
    {
        this.mapScreen = mapScreen;
        this.cameraObject = cameraObject;
        this.camera = camera;
        this.texture = texture;
        // A monitor rendering at a lower rate of 15 fps gives 1/15 ≈ 0.067 s between shots;
        // otherwise the interval is 1/30 ≈ 0.033 s.
        frameInterval = 1f / (mapScreen.renderAtLowerFramerate && mapScreen.fps > 0f ? mapScreen.fps : DefaultFps);
        // Dispose removes these three handlers.
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        RenderPipelineManager.endContextRendering += OnEndContextRendering;
        // Captured now so the first Update doesn't see a changed map and reset the floor.
        floorMap = MapService.Map;
        // May be null; every use goes through ?.
        headCam = StationHeadCam.TryCreate(mapScreen);
    }

    // Returns null when the ship monitor's map camera can't be found or can't be copied.
    internal static StationMonitor TryCreate()
    {
        StartOfRound round = StartOfRound.Instance;
        ManualCameraRenderer source = round != null ? round.mapScreen : null;
        Camera sourceCamera = source != null ? source.mapCamera : null;
        if (source == null || sourceCamera == null)
        {
            Plugin.Logger.LogWarning("The Command Station has no map: the ship monitor's map camera wasn't found.");
            return null;
        }

        // The copy is made under an inactive holder, so its components don't wake up before
        // StripCopy runs.
        GameObject holder = new GameObject("LCDrone Station Map (inactive)");
        holder.SetActive(false);
        GameObject copy = null;
        RenderTexture texture = null;
        try
        {
            // The copy keeps the map camera's layer, culling mask and render settings. The components it doesn't need are stripped.
            copy = Object.Instantiate(sourceCamera.gameObject, holder.transform, false);
            copy.name = "LCDrone Station Map Camera";
            // Not main: anything on the ship that looks for the main camera would find two of them otherwise.
            copy.tag = "Untagged";
            StripCopy(copy);

            Camera cam = copy.GetComponent<Camera>();
            RenderTexture sourceTexture = sourceCamera.targetTexture;
            // The map camera's own texture format where it has one, 512x512 otherwise.
            texture = sourceTexture != null ? new RenderTexture(sourceTexture.descriptor) : new RenderTexture(512, 512, 24);
            texture.name = "LCDrone Station Map";
            // Created here rather than on first render, so the texture can be shown right away.
            texture.Create();
            cam.targetTexture = texture;
            cam.enabled = false;
            // Unparented before the finally block destroys the holder, which would otherwise
            // destroy the copy with it.
            copy.transform.SetParent(null, false);
            copy.transform.SetPositionAndRotation(sourceCamera.transform.position, sourceCamera.transform.rotation);
            // Makes the copy active even when the source camera's object was inactive.
            copy.SetActive(true);
            return new StationMonitor(source, copy, cam, texture);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"Couldn't create the Command Station's map: {e}");
            if (copy != null)
            {
                Object.Destroy(copy);
            }
            if (texture != null)
            {
                texture.Release();
                Object.Destroy(texture);
            }
            return null;
        }
        finally
        {
            // Runs on success and on failure alike.
            Object.Destroy(holder);
        }
    }

    // Removes the copied camera renderer scripts, audio listeners and audio sources, and deactivates every animated object under the
    // copy.
    internal static void StripCopy(GameObject copy)
    {
        // DestroyImmediate removes the components before TryCreate activates the copy, whereas
        // Destroy is deferred. Animators are not removed; their objects are deactivated instead.
        foreach (ManualCameraRenderer source in copy.GetComponentsInChildren<ManualCameraRenderer>(true))
        {
            Object.DestroyImmediate(source);
        }
        foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
        {
            animator.gameObject.SetActive(false);
        }
        foreach (AudioListener listener in copy.GetComponentsInChildren<AudioListener>(true))
        {
            Object.DestroyImmediate(listener);
        }
        foreach (AudioSource audioSource in copy.GetComponentsInChildren<AudioSource>(true))
        {
            Object.DestroyImmediate(audioSource);
        }
    }

    // Steps to the next valid radar target after the current one.
    internal string SwitchNext()
    {
        System.Collections.Generic.List<TransformAndName> targets = mapScreen.radarTargets;
        if (targets == null || targets.Count == 0)
        {
            return null;
        }

        // -1 when there is no current target or it isn't in the list.
        int current = currentTarget != null
            ? targets.FindIndex(target => target != null && target.transform == currentTarget)
            : -1;
        // Walks every slot once and ends on the current one. With 4 targets and current 2 it tries
        // 3, 0, 1, 2; with current -1 it tries 0, 1, 2, 3. Null entries and entries without a
        // transform are skipped, and null comes back when none is usable.
        for (int step = 1; step <= targets.Count; step++)
        {
            TransformAndName target = targets[(current + step + targets.Count) % targets.Count];
            if (target != null && target.transform != null)
            {
                return SwitchTo(target);
            }
        }
        return null;
    }

    internal string SwitchTo(int index)
    {
        System.Collections.Generic.List<TransformAndName> targets = mapScreen.radarTargets;
        // An out-of-range index or a null entry returns null instead of throwing.
        if (targets == null || index < 0 || index >= targets.Count || targets[index] == null)
        {
            return null;
        }
        return SwitchTo(targets[index]);
    }

    private string SwitchTo(TransformAndName target)
    {
        // Resets the floor, and float.MaxValue makes the next Update shoot the new target at once.
        Floor.Reset();
        switchedTarget = target.transform;
        sinceLastFrame = float.MaxValue;
        return target.name;
    }

    internal void FollowSelectedDrone()
    {
        Floor.Reset();
        switchedTarget = null;
        sinceLastFrame = float.MaxValue;
    }

    internal void Update(float deltaTime)
    {
        if (disposed)
        {
            return;
        }

        // The object cast makes this a reference comparison; a new map resets the floor selection.
        if (floorMap != (object) MapService.Map)
        {
            floorMap = MapService.Map;
            Floor.Reset();
        }

        currentTarget = ResolveTarget();
        TargetName = currentTarget != null ? FindTargetName(currentTarget) : null;

        sinceLastFrame += deltaTime;
        // With a 0.033 s interval and 0.016 s deltas, the camera shoots on every third call, as
        // the time builds to 0.016, 0.032 and then 0.048.
        bool shoot = Shown && currentTarget != null && sinceLastFrame >= frameInterval;
        // Off between shots.
        camera.enabled = shoot;
        // The head cam gets the target and the shoot decision on every call, including calls that
        // don't shoot.
        headCam?.Update(currentTarget, Shown, shoot);
        if (!shoot)
        {
            return;
        }

        // Reset to 0 rather than reduced by the interval, so leftover time is dropped.
        sinceLastFrame = 0f;
        Aim(currentTarget);
    }

    private Transform ResolveTarget()
    {
        if (switchedTarget != null)
        {
            return switchedTarget;
        }
        // Also reached when the manual target was destroyed. Unity compares a destroyed Transform
        // equal to null, so this clears the stale reference and the view falls back to the
        // selected drone.
        switchedTarget = null;

        Drone.DroneController drone = Drone.DroneSelection.Current;
        return drone != null ? drone.transform : null;
    }

    private string FindTargetName(Transform target)
    {
        System.Collections.Generic.List<TransformAndName> targets = mapScreen.radarTargets;
        if (targets != null)
        {
            foreach (TransformAndName entry in targets)
            {
                if (entry != null && entry.transform == target)
                {
                    return entry.name;
                }
            }
        }
        // Targets not in the radar list use their object's name.
        return target.name;
    }

    private void Aim(Transform target)
    {
        Vector3 focus = target.position;
        float nearPlane = mapScreen.cameraNearPlane;
        float farPlane = mapScreen.cameraFarPlane;

        // Only player targets get a map position and plane overrides; other targets use their
        // transform position and the monitor's planes.
        if (target.TryGetComponent(out GameNetcodeStuff.PlayerControllerB player))
        {
            focus = GetPlayerMapPosition(player);
            if (player.isInHangarShipRoom)
            {
                nearPlane = ShipNearPlane;
                farPlane = ShipFarPlane;
            }
            else if (!player.isInsideFactory)
            {
                nearPlane -= OutsidePlaneMargin;
                farPlane += OutsidePlaneMargin;
            }
        }

        // A focus at y 10 puts the camera at y 13.636, plus the floor offset when Floor has one
        // for that point.
        Vector3 position = new Vector3(focus.x, focus.y + CameraHeight, focus.z);
        if (Floor.TryGetYOffset(focus, out float floorOffset))
        {
            position.y += floorOffset;
        }

        camera.nearClipPlane = nearPlane;
        camera.farClipPlane = farPlane;
        cameraObject.transform.position = position;
        // Keeps the ship map camera's current rotation.
        if (mapScreen.mapCamera != null)
        {
            cameraObject.transform.rotation = mapScreen.mapCamera.transform.rotation;
        }
    }

    private static Vector3 GetPlayerMapPosition(GameNetcodeStuff.PlayerControllerB player)
    {
        // A dead player is shown at the enemy they redirect to, else at an active body, else at
        // placeOfDeath.
        if (player.isPlayerDead)
        {
            if (player.redirectToEnemy != null)
            {
                return player.redirectToEnemy.transform.position;
            }
            return player.deadBody != null && player.deadBody.gameObject.activeSelf ? player.deadBody.transform.position : player.placeOfDeath;
        }

        Vector3 feetPosition = player.transform.position;
        StartOfRound round = StartOfRound.Instance;
        // Casts 5 units down from 0.1 above the feet against colliders and rooms, ignoring
        // triggers. Feet at y 2.3 over a floor at y 2.0 give y 2.06; a miss keeps the raw feet
        // position.
        if (round != null && Physics.Raycast(feetPosition + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 5f, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
        {
            feetPosition = hit.point + Vector3.up * 0.06f;
        }
        return feetPosition;
    }

    private bool IsTargetOutside()
    {
        if (currentTarget == null)
        {
            return false;
        }
        // Players are judged by isInsideFactory, other targets by InsideBelowY.
        return !currentTarget.TryGetComponent(out GameNetcodeStuff.PlayerControllerB player)
            ? currentTarget.position.y > InsideBelowY
            : !player.isInsideFactory;
    }

    private void OnBeginCameraRendering(ScriptableRenderContext context, Camera rendered)
    {
        // Runs for every camera. If another camera begins while this one's changes are still
        // applied, they are undone first so that camera never sees them.
        if (rendered != camera && rendering)
        {
            RestoreSharedState();
        }
        headCam?.OnBeginCameraRendering(rendered);

        if (rendered != camera)
        {
            return;
        }
        // Nothing is applied without a target, after Dispose, or twice for one render.
        if (disposed || currentTarget == null || rendering)
        {
            return;
        }
        rendering = true;

        // Undone by MapLabels.RestoreLabelFloor in RestoreSharedState.
        MapLabels.ApplyLabelFloor(Floor.Selected);
        if (contourMap == null)
        {
            // Looked up once, from the monitor or else by tag; a null result is looked up again on
            // the next render.
            contourMap = mapScreen.contourMap != null ? mapScreen.contourMap : GameObject.FindGameObjectWithTag("TerrainContourMap");
        }
        if (contourMap != null)
        {
            contourWasActive = contourMap.activeSelf;
            contourPosition = contourMap.transform.position;
            bool outside = IsTargetOutside();
            contourMap.SetActive(outside);
            if (outside)
            {
                // Only the height changes: a target at y 40 puts the contour map at y 38.5.
                contourMap.transform.position = new Vector3(contourPosition.x, currentTarget.position.y - ContourMapBelowTarget, contourPosition.z);
            }
        }

        // For this render the ship arrow is hidden and the ship icon shown, each with its prior
        // state saved.
        if (mapScreen.shipArrowUI != null)
        {
            shipArrowWasActive = mapScreen.shipArrowUI.activeSelf;
            mapScreen.shipArrowUI.SetActive(false);
        }
        if (mapScreen.shipIcon != null)
        {
            shipIconWasActive = mapScreen.shipIcon.activeSelf;
            mapScreen.shipIcon.SetActive(true);
        }

        // Only player targets have a night-vision light to turn on.
        nightVision = currentTarget.TryGetComponent(out GameNetcodeStuff.PlayerControllerB targetPlayer) ? targetPlayer.nightVisionRadar : null;
        if (nightVision != null)
        {
            nightVisionWasEnabled = nightVision.enabled;
            nightVision.enabled = true;
        }

        // The interior map is shown only for inside targets.
        if (!IsTargetOutside())
        {
            ShowInteriorMap();
        }
    }

    private void ShowInteriorMap()
    {
        RefreshInteriorMapRenderers();
        interiorMapWasEnabled.Clear();
        foreach (Renderer renderer in interiorMapRenderers)
        {
            // Null renderers are recorded as disabled so both lists keep the same indexes.
            bool wasEnabled = renderer != null && renderer.enabled;
            interiorMapWasEnabled.Add(wasEnabled);
            if (renderer != null && !wasEnabled)
            {
                renderer.enabled = true;
            }
        }
        interiorMapShown = true;
    }

    private void HideInteriorMap()
    {
        if (!interiorMapShown)
        {
            return;
        }
        interiorMapShown = false;
        // Stops at the shorter list and only writes to renderers whose state differs.
        for (int i = 0; i < interiorMapRenderers.Count && i < interiorMapWasEnabled.Count; i++)
        {
            Renderer renderer = interiorMapRenderers[i];
            if (renderer != null && renderer.enabled != interiorMapWasEnabled[i])
            {
                renderer.enabled = interiorMapWasEnabled[i];
            }
        }
    }

    // The renderer list is only collected again when the map changes.
    private void RefreshInteriorMapRenderers()
    {
        StartOfRound round = StartOfRound.Instance;
        AdjacentRoomCullingModified culler = round != null ? round.occlusionCuller : null;
        object map = MapService.Map;
        // An empty list is also collected again, so a map with no matching renderers is rescanned
        // on each render.
        if (interiorMapFor == map && interiorMapRenderers.Count > 0)
        {
            return;
        }
        interiorMapFor = map;
        interiorMapRenderers.Clear();
        // Without a culler, the list stays empty for this map.
        if (culler == null)
        {
            return;
        }
        AddMapRenderers(tileRenderersField?.GetValue(culler) as System.Collections.IDictionary);
        AddMapRenderers(doorRenderersField?.GetValue(culler) as System.Collections.IDictionary);
    }

    private void AddMapRenderers(System.Collections.IDictionary renderersByPart)
    {
        if (renderersByPart == null)
        {
            return;
        }
        foreach (object rendererList in renderersByPart.Values)
        {
            // Each dictionary value is read as a collection. Values that aren't collections,
            // entries that aren't renderers, and renderers on other layers are skipped.
            if (rendererList is not System.Collections.IEnumerable enumerable)
            {
                continue;
            }
            foreach (object entry in enumerable)
            {
                if (entry is Renderer renderer && renderer != null && renderer.gameObject.layer == MapRadarLayer)
                {
                    interiorMapRenderers.Add(renderer);
                }
            }
        }
    }

    private void OnEndCameraRendering(ScriptableRenderContext context, Camera rendered)
    {
        // Only this camera's end undoes the changes; other cameras pass straight to the head cam.
        if (rendered == camera && rendering)
        {
            RestoreSharedState();
        }
        headCam?.OnEndCameraRendering(rendered);
    }

    // Restores the shared state if the camera's own end callback never fired.
    private void OnEndContextRendering(ScriptableRenderContext context, System.Collections.Generic.List<Camera> cameras)
    {
        if (rendering)
        {
            RestoreSharedState();
        }
        headCam?.OnEndContextRendering();
    }

    private void RestoreSharedState()
    {
        // Cleared first so no other callback restores again.
        rendering = false;
        HideInteriorMap();
        MapLabels.RestoreLabelFloor();
        if (contourMap != null)
        {
            contourMap.transform.position = contourPosition;
            contourMap.SetActive(contourWasActive);
        }
        if (mapScreen != null && mapScreen.shipArrowUI != null)
        {
            mapScreen.shipArrowUI.SetActive(shipArrowWasActive);
        }
        if (mapScreen != null && mapScreen.shipIcon != null)
        {
            mapScreen.shipIcon.SetActive(shipIconWasActive);
        }
        if (nightVision != null)
        {
            nightVision.enabled = nightVisionWasEnabled;
            // Cleared so a later restore doesn't touch the light again.
            nightVision = null;
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Unhooked first, so no callback runs against the destroyed camera.
        RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        RenderPipelineManager.endContextRendering -= OnEndContextRendering;
        // If disposed mid-render, the shared changes are undone here.
        if (rendering)
        {
            RestoreSharedState();
        }
        headCam?.Dispose();
        if (camera != null)
        {
            camera.enabled = false;
            // The camera lets go of the texture before the texture is released.
            camera.targetTexture = null;
        }
        if (cameraObject != null)
        {
            Object.Destroy(cameraObject);
        }
        if (texture != null)
        {
            texture.Release();
            Object.Destroy(texture);
        }
    }
}
