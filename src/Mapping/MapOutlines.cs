/*
 * Draws each room's footprint as closed LineRenderer loops under one root object on radar layer
 * 14, rebuilt when MapService builds a map or the outline setting changes, and destroyed on
 * MapCleared. For each room with a label point, tile world bounds are flattened to XZ rectangles
 * and handed to RoomOutline.Build, and each loop it returns becomes one line at the height from
 * GetLineY, tagged with the room's floor when known. MapLabels drives visibility through
 * RefreshVisibility, so outlines follow the room labels and the selected floor. Around each render
 * of the local gameplay camera the root is deactivated and then reactivated, keeping outlines out
 * of the first-person view.
 */
using GameNetcodeStuff;
using LCDrone.Configuration;
using LCDrone.Core.Mapping;
using System;
using System.Collections.Generic;
#region Imports
using UnityEngine;
using UnityEngine.Rendering;
#endregion

namespace LCDrone.Mapping;

// Optional outlines around every room, drawn on the ship monitor's map.
// They sit on the radar layer like MapLabels' labels, so the same culling
// covers them. One shared material for every line.
internal static class MapOutlines {
    // The ship monitor's radar layer.
    private const int MapRadarLayer = 14;

    // HDRP/Unlit's colour property.
    private const string UnlitColor = "_UnlitColor";

    // World-space line width.
    private const float LineWidth = 0.3f;
    // Lines sit this far above the room's floor height.
    private const float LineHeight = 0.3f;

    private static readonly List<GameObject> outlines = [];
    /// <summary>
    /// Outlines without an entry never match a selected floor, so they hide while a floor is
    /// chosen.
    /// </summary>
    private static readonly Dictionary<GameObject, int> outlineFloors = [];
    private static GameObject root;
    /// <summary>
    /// Kept across rebuilds and not destroyed with the root, so it is made once and reused.
    /// </summary>
    private static Material material;
    private static bool loggedMaterialError;
    // True while the gameplay camera renders with the outlines hidden.
    private static bool hiddenForGameplayCamera;

    internal static void Initialize() {
        // Removing first keeps a repeated Initialize from subscribing twice.
        MapService.MapBuilt -= Rebuild;
        MapService.MapBuilt += Rebuild;
        MapService.MapCleared -= DestroyOutlines;
        MapService.MapCleared += DestroyOutlines;

        RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;

        Plugin.BoundConfig.ShowRoomOutlines.SettingChanged -= OnSettingChanged;
        Plugin.BoundConfig.ShowRoomOutlines.SettingChanged += OnSettingChanged;
        Plugin.BoundConfig.RoomOutlineColor.SettingChanged -= OnColorChanged;
        Plugin.BoundConfig.RoomOutlineColor.SettingChanged += OnColorChanged;
    }

    // Shows the outlines of the selected floor (every floor when floor < 0)
    // while room labels are shown.
    internal static void RefreshVisibility(int floor, bool roomsShown) {
        foreach (GameObject outline in outlines) {
            if (outline == null) continue;
            // Same floor rule as the label filter, so labels and outlines hide together.
            bool floorMatches = floor < 0
                || (outlineFloors.TryGetValue(outline, out int outlineFloor) && outlineFloor == floor);
            bool visible = roomsShown && floorMatches;
            if (outline.activeSelf != visible) outline.SetActive(visible);
        }
    }

    // Hide the outlines for the duration of the gameplay camera's render and
    // restore them afterwards.
    private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera) {
        // No root means nothing was built, so there is nothing to hide.
        if (root == null) return;
        bool gameplay = IsGameplayCamera(camera);
        if (!gameplay) {
            // Another camera renders: restore in case the gameplay camera's
            // end callback never ran.
            if (hiddenForGameplayCamera) {
                hiddenForGameplayCamera = false;
                root.SetActive(true);
            }
            return;
        }
        // The flag is set only when this callback hid the root, so an already inactive root is
        // never switched on by the end callback.
        if (root.activeSelf) {
            root.SetActive(false);
            hiddenForGameplayCamera = true;
        }
    }

    private static void OnEndCameraRendering(ScriptableRenderContext context, Camera camera) {
        // Only undoes a hide made in OnBeginCameraRendering.
        if (!hiddenForGameplayCamera) return;
        hiddenForGameplayCamera = false;
        if (root != null) root.SetActive(true);
    }

    private static bool IsGameplayCamera(Camera camera) {
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB local = network != null ? network.localPlayerController : null;
        return local != null && local.gameplayCamera == camera;
    }

    private static void OnSettingChanged(object sender, EventArgs e) {
        // Rebuild starts by destroying, so switching the setting off removes the outlines.
        try { Rebuild(); }
        catch (Exception ex) { Plugin.Logger.LogError($"Couldn't build the room outlines: {ex}"); }
    }

    // The material is shared: one recolor covers every line.
    private static void OnColorChanged(object sender, EventArgs e) {
        // With no material yet, the next TryGetMaterial applies the current colour when it creates
        // one.
        if (material != null) material.SetColor(UnlitColor, GetColor());
    }

    // Destroy-then-build, so it handles rebuilds too.
    private static void Rebuild() {
        DestroyOutlines();
        InteriorMap map = MapService.Map;
        // Old outlines are already gone here, so any failed condition leaves nothing drawn.
        if (!Plugin.BoundConfig.ShowRoomOutlines.Value || map == null || !map.IsValid
            || !TryGetMaterial(out var lineMaterial)) return;

        root = new GameObject("LCDrone room outlines") { layer = MapRadarLayer };
        // One list reused across rooms, cleared per room.
        var tileRects = new List<MapRect>();
        int count = 0;
        foreach (var room in map.Rooms.Rooms) {
            if (!map.TryGetRoomPoint(room.Number, out var point)) continue;
            tileRects.Clear();
            foreach (int tile in room.TileIndices) {
                Bounds bounds = map.GetTileWorldBounds(tile);
                // Only x and z are kept; the height comes from GetLineY.
                tileRects.Add(new MapRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z));
            }
            float y = GetLineY(map, room, point.y);
            bool hasFloor = map.TryGetRoomFloor(room.Number, out int floor);
            // A room can yield several loops, each becoming its own line object under the same
            // room number.
            foreach (var loop in RoomOutline.Build(tileRects, 0.5f, 1)) {
                GameObject outline = CreateLine(room.Number, loop, y, lineMaterial);
                if (outline != null && hasFloor) outlineFloors[outline] = floor;
                if (outline != null) count++;
            }
        }
        // New lines start active, so the current floor and room visibility are applied to them at
        // once.
        MapLabels.RefreshOutlines();
    }

    // The highest tile bottom above the room's point, within the floor
    // tolerance, plus LineHeight.
    private static float GetLineY(InteriorMap map, Room room, float pointY) {
        float y = pointY;
        float tolerance = InteriorMapper.Settings.FloorTolerance + 0.5f;
        foreach (int tile in room.TileIndices) {
            TileInput input = map.GetTileInput(tile);
            if (input == null || input.Bottom <= y || input.Bottom - pointY > tolerance) continue;
            y = input.Bottom;
        }
        return y + LineHeight;
    }

    private static GameObject CreateLine(int roomNumber, System.Collections.Generic.List<MapPoint> loop,
        float y, Material lineMaterial) {
        // Fewer than three points cannot enclose an area.
        if (loop.Count < 3 || root == null) return null;
        try {
            var go = new GameObject($"LCDrone room outline {roomNumber}") { layer = MapRadarLayer };
            go.transform.SetParent(root.transform, false);
            // Tracked and parented to the root before configuration, so destroying the root also
            // removes a half-built line.
            outlines.Add(go);

            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // With loop set, the renderer joins the last point back to the first, so the list does
            // not repeat it.
            line.loop = true;
            line.positionCount = loop.Count;
            for (int i = 0; i < loop.Count; i++)
                line.SetPosition(i, new Vector3(loop[i].X, y, loop[i].Z));
            line.widthMultiplier = LineWidth;
            // Zero corner and cap vertices give plain square joints.
            line.numCornerVertices = 0;
            line.numCapVertices = 0;
            line.sharedMaterial = lineMaterial;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return go;
        } catch (Exception e) {
            Plugin.Logger.LogWarning($"Couldn't create the outline of room {roomNumber}: {e.Message}");
            return null;
        }
    }

    private static bool TryGetMaterial([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Material lineMaterial) {
        if (material == null) {
            // Clone a player's map dot material, so the lines render like the
            // rest of the map.
            Material dot = FindMapDotMaterial();
            if (dot != null) {
                // A copy, so recolouring the outlines leaves the player dots' own material
                // untouched.
                var clone = new Material(dot);
                clone.name = "LCDrone room outline";
                material = clone;
            } else {
                // Fallback (no player map dot found): a fresh HDRP/Unlit.
                Shader unlit = Shader.Find("HDRP/Unlit");
                if (unlit != null) {
                    var fresh = new Material(unlit);
                    fresh.name = "LCDrone room outline";
                    material = fresh;
                }
            }
            if (material != null)
                material.SetColor(UnlitColor, GetColor());
            else if (!loggedMaterialError) {
                loggedMaterialError = true;
                Plugin.Logger.LogWarning("Couldn't find a map material, no room outlines (logged once).");
            }
        }
        lineMaterial = material;
        return material != null;
    }

    // Any player's map dot material, from its Misc/MapDot renderer.
    private static Material FindMapDotMaterial() {
        StartOfRound start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null) return null;
        foreach (var player in start.allPlayerScripts) {
            // The path is relative to the player's transform.
            Transform dot = player != null ? player.transform.Find("Misc/MapDot") : null;
            if (dot != null && dot.TryGetComponent(out Renderer r) && r.sharedMaterial != null)
                return r.sharedMaterial;
        }
        return null;
    }

    // Always opaque.
    private static Color GetColor() {
        Color c = PluginConfig.ReadColor(Plugin.BoundConfig.RoomOutlineColor);
        // The configured alpha is replaced with 1.
        return new Color(c.r, c.g, c.b, 1f);
    }

    private static void DestroyOutlines() {
        // Cleared with the root gone, so a later non-gameplay render does not try to reactivate a
        // destroyed object.
        hiddenForGameplayCamera = false;
        // Destroying the root destroys every child line, so the lists only need clearing; the
        // material survives for the next build.
        outlines.Clear();
        outlineFloors.Clear();
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }
}
