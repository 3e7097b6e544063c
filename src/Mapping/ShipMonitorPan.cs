/*
 * Moves the ship monitor's map camera by the operator's pan only while a frame renders. It does
 * this through the render pipeline's context and camera callbacks, which Initialize must register
 * first. Move records which terminal and radar target the pan belongs to. At the start of each
 * context the camera is restored and the pan is checked against that terminal and target. The
 * centred position is then saved before the offset is applied. During the panned camera's own
 * pass, interior radar meshes are shown while the radar target is inside.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LCDrone.Mapping;

/// <summary>
/// Lets the operator pan the ship monitor's map camera.
/// </summary>
/// <remarks>
/// Each render context writes the pan offset onto the map camera and restores
/// the centred position when the context ends, so the camera's own placement
/// is never permanently changed. The pan resets when the terminal or the
/// radar target changes, or the terminal is no longer in use.
/// </remarks>
internal static class ShipMonitorPan
{
    /// <summary>
    /// A single pan shared by whichever terminal last moved it.
    /// </summary>
    private static readonly MonitorPan pan = new();
    private static readonly InteriorRadarMeshes radarMeshes = new();
    /// <summary>
    /// The terminal whose input set the current pan; the pan is dropped once this terminal is no
    /// longer in use.
    /// </summary>
    private static Terminal? operatorTerminal;
    private static Transform? target;
    /// <summary>
    /// The camera that is currently offset, or null. Together with centeredPosition it lets
    /// RestoreCamera undo exactly one offset.
    /// </summary>
    private static Camera? pannedCamera;
    private static Vector3 centeredPosition;
    internal static void Initialize()
    {
        RenderPipelineManager.beginContextRendering += OnBeginContextRendering;
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        RenderPipelineManager.endContextRendering += OnEndContextRendering;
    }

    /// <summary>Accumulates the operator's current move input into the pan offset.</summary>
    internal static void Move(Terminal terminal, Vector2 direction, float deltaTime)
    {
        // Input is ignored while the monitor isn't showing a usable map camera with a valid radar
        // target.
        if (GetCamera(out Transform? newTarget) == null)
        {
            return;
        }

        // A new terminal or radar target starts from a centred view instead of inheriting the old
        // offset.
        if (operatorTerminal != terminal || target != newTarget)
        {
            pan.Reset();
        }

        operatorTerminal = terminal;
        target = newTarget;
        pan.Move(direction, deltaTime);
    }

    /// <summary>Clears the pan so the channel is centred again.</summary>
    internal static void Reset()
    {
        RestoreCamera();
        pan.Reset();
        radarMeshes.Clear();
        operatorTerminal = null;
        target = null;
    }

    private static Camera? GetCamera(out Transform? currentTarget)
    {
        currentTarget = null;
        StartOfRound? round = StartOfRound.Instance;
        ManualCameraRenderer? screen = round != null ? round.mapScreen : null;
        // Bails out when the map screen's camera is in use for something else, the map camera
        // isn't active, or the target index is out of range.
        if (screen == null || screen.overrideCameraForOtherUse
            || screen.mapCamera == null || screen.cam != screen.mapCamera
            || screen.radarTargets is null
            || screen.targetTransformIndex < 0 || screen.targetTransformIndex >= screen.radarTargets.Count)
        {
            return null;
        }

        // A missing radar target entry yields null here, and the method then returns no camera.
        currentTarget = screen.radarTargets[screen.targetTransformIndex]?.transform;
        return currentTarget == null ? null : screen.mapCamera;
    }

    /// <summary>Applies the current pan for the duration of this context refresh.</summary>
    private static void OnBeginContextRendering(ScriptableRenderContext context, List<Camera> cameras)
    {
        // Restoring first makes sure the position captured below is the centred one, not an offset
        // left from an earlier context.
        RestoreCamera();
        if (!pan.IsPanned)
        {
            return;
        }

        Camera? cam = GetCamera(out Transform? newTarget);
        // If the terminal is no longer in use, the camera is unavailable, or the radar target has
        // changed since the last input, the pan is stale and is fully reset.
        if (operatorTerminal == null || !operatorTerminal.terminalInUse || cam == null || target != newTarget)
        {
            Reset();
            return;
        }

        // The offset is applied only when this context actually renders the map camera.
        if (cameras.Contains(cam))
        {
            Transform monitorCam = cam.transform;
            centeredPosition = monitorCam.position;
            pannedCamera = cam;
            monitorCam.position = centeredPosition + pan.WorldOffset(monitorCam);
        }
    }

    /// <summary>
    /// Shows the interior radar meshes for the panned camera's pass while its
    /// target is inside.
    /// </summary>
    private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // Meshes left shown by an earlier pass are restored first, so they appear only in the
        // panned camera's pass.
        radarMeshes.Restore();
        if (camera == pannedCamera && target != null && InteriorRadarMeshes.IsTargetInside(target))
        {
            radarMeshes.Show();
        }
    }

    /// <summary>Restores the detail meshes the moment their pass ends.</summary>
    private static void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // Other cameras' passes leave the meshes alone.
        if (camera == pannedCamera)
        {
            radarMeshes.Restore();
        }
    }

    /// <summary>Undoes the pan once this context refresh is complete.</summary>
    private static void OnEndContextRendering(ScriptableRenderContext context, List<Camera> cameras)
    {
        RestoreCamera();
    }

    private static void RestoreCamera()
    {
        // Restoring the meshes here too covers a reset that happens between passes.
        radarMeshes.Restore();
        if (pannedCamera != null)
        {
            pannedCamera.transform.position = centeredPosition;
        }

        // Cleared even when the camera has been destroyed, so a later restore doesn't touch a
        // stale reference.
        pannedCamera = null;
    }
}
