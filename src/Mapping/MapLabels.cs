/*
 * Places world-space TextMeshPro labels for room numbers, outside points and entrance/fire-exit
 * pins under the ship monitor's stationary map UI, on radar layer 14, and switches them on and
 * off. MapService events drive creation: MapBuilt rebuilds the room labels and then re-runs the
 * outside-target pass so inside door pins pick up the new floors, and MapCleared tears everything
 * down. Visibility combines two inputs: whether the host's fingerprints, read from spawned drones,
 * match the local map, and the floor held in labelFloor, which filters room labels and inside door
 * pins by their floor tags. Room visibility and floor are pushed on to MapOutlines. A pre-cull
 * hook adds the radar layer to the local gameplay camera or removes it, following the first-person
 * setting.
 */
using GameNetcodeStuff;
using LCDrone.Configuration;
using LCDrone.Core.Mapping;
using LCDrone.Drone;
using LCDrone.Patches;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
#region Imports
using UnityEngine;
using UnityEngine.UI;
#endregion

namespace LCDrone.Mapping;

// Numbers on the ship monitor's map: rooms, outside points and door pins,
// shown only when the host's map matches ours. State lives here (static)
// because there's a single ship map.
internal static class MapLabels {
    // The monitor camera's radar layer (shared with MapOutlines).
    private const int MapRadarLayer = 14;

    // Text box size of every label.
    private static readonly Vector2 boxSize = new(100f, 50f);

    // Height above the point, in world units.
    private const float LabelHeight = 1.35f;
    /// <summary>
    /// Room and outside-point sizes are multiplied by NumberLabelScale; DoorFontSize is used as is.
    /// </summary>
    private const float RoomFontSize = 42f;
    private const float OutsideFontSize = 40f;
    private const float DoorFontSize = 42f;
    private static readonly Color doorColor = new(1f, 0.85f, 0.3f); // amber

    // MapBuilt/OutsideTargetsBuilt can fire more than once per round, so this
    // always destroys before creating.
    private static readonly List<GameObject> roomLabels = [];
    /// <summary>
    /// Holds every label outside the floor filter: door pins at the outside door, inside pins with
    /// no resolved floor, and outside points.
    /// </summary>
    private static readonly List<GameObject> outsideLabels = [];
    /// <summary>
    /// These are the same objects as in outsideLabels, so this list is only cleared and never
    /// destroyed on its own.
    /// </summary>
    private static readonly List<GameObject> outsidePointLabels = []; // outside targets, only those follow the number style
    private static readonly List<GameObject> interiorDoorLabels = [];
    /// <summary>
    /// A label with no entry here never matches a chosen floor, so it hides whenever a floor is
    /// selected.
    /// </summary>
    private static readonly Dictionary<GameObject, int> roomLabelFloors = [];
    private static readonly Dictionary<GameObject, int> interiorDoorLabelFloors = [];
    /// <summary>
    /// Last visibility pushed for each group; ApplyLabelFloor reuses them when it re-filters by
    /// floor instead of re-reading the host fingerprints.
    /// </summary>
    private static bool roomLabelsShown = true;
    private static bool outsideLabelsShown = true;
    /// <summary>
    /// Latched so a missing map canvas or font is warned about once, not on every build.
    /// </summary>
    private static bool loggedSetupError;
    /// <summary>
    /// -1 means no floor filter: labels of every floor show.
    /// </summary>
    private static int labelFloor = -1;
    internal static readonly MonitorFloor ShipFloor = new();

    /// <summary>
    /// A setting of 150 gives 1.5, so room text becomes 42 * 1.5 = 63.
    /// </summary>
    private static float NumberLabelScale => Plugin.BoundConfig.NumberLabelSizePercent.Value / 100f;

    internal static void Initialize() {
        // Removing before adding keeps a repeated Initialize from registering the handler twice.
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPreCull += OnCameraPreCull;

        MapService.MapBuilt += OnMapBuilt;
        MapService.OutsideTargetsBuilt += OnOutsideTargetsBuilt;
        MapService.MapCleared += OnMapCleared;

        Plugin.BoundConfig.NumberLabelSizePercent.SettingChanged -= OnNumberStyleChanged;
        Plugin.BoundConfig.NumberLabelSizePercent.SettingChanged += OnNumberStyleChanged;
        Plugin.BoundConfig.RoomNumberColor.SettingChanged -= OnNumberStyleChanged;
        Plugin.BoundConfig.RoomNumberColor.SettingChanged += OnNumberStyleChanged;
        Plugin.BoundConfig.OutsideNumberColor.SettingChanged -= OnNumberStyleChanged;
        Plugin.BoundConfig.OutsideNumberColor.SettingChanged += OnNumberStyleChanged;
        // The departing drone may have been the one supplying the host fingerprints, so the match
        // is re-evaluated.
        DroneRegistry.Unregistered += _ => RefreshVisibility();
    }

    // Rooms are shown only when the host carries the same room map; door pins
    // only when it has the same outside targets.
    internal static void RefreshVisibility() {
        GetHostFingerprints(out ulong interior, out ulong hostOutside);
        // A missing local map contributes 0 as its fingerprint.
        bool rooms = MapLabelText.MatchesHost(interior, MapService.Map?.FingerprintValue ?? 0);
        bool outside = MapLabelText.MatchesHost(hostOutside, MapService.OutsideFingerprint);
        SetRoomLabelsShown(rooms);
        SetShown(outsideLabels, ref outsideLabelsShown, outside, "outside");
        // Inside door pins follow the outside match but are still filtered by labelFloor.
        SetFloorLabelsShown(interiorDoorLabels, interiorDoorLabelFloors, outside);
    }

    private static void OnCameraPreCull(Camera camera) {
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB local = network != null ? network.localPlayerController : null;
        // Only the local player's own first-person camera is changed; the monitor camera and any
        // other camera keep their mask.
        if (local == null || local.gameplayCamera != camera) return;

        // 1 << 14 = 16384.
        const int bit = 1 << MapRadarLayer;
        int mask = camera.cullingMask;
        bool show = Plugin.BoundConfig.ShowLabelsInFirstPerson.Value;
        bool has = (mask & bit) != 0;
        // Writes the mask only when it differs; e.g. with bit 16384 set and show false, mask &
        // ~16384 clears just that bit. Running on every cull lets a setting change apply at once.
        if (has != show) camera.cullingMask = show ? mask | bit : mask & ~bit;
    }

    private static void OnMapCleared() {
        // The floor choice is dropped so the next map starts unfiltered.
        ShipFloor.Reset();
        labelFloor = -1;
        DestroyLabels(roomLabels);
        roomLabelFloors.Clear();
        DestroyLabels(outsideLabels);
        // Its objects were just destroyed through outsideLabels.
        outsidePointLabels.Clear();
        DestroyLabels(interiorDoorLabels);
        interiorDoorLabelFloors.Clear();
    }

    // Room numbers sit at each room's label point, tagged with its floor.
    private static void OnMapBuilt() {
        // The old floor choice may not exist on the new map, so it is cleared before labels are
        // tagged.
        ShipFloor.Reset();
        labelFloor = -1;
        DestroyLabels(roomLabels);
        roomLabelFloors.Clear();
        var map = MapService.Map;
        // Old labels are already destroyed at this point, so a missing map or setup leaves no room
        // labels at all.
        if (map == null || !TryGetSetup(out Transform parent, out TMP_Text template)) return;
        float size = RoomFontSize * NumberLabelScale;
        Color color = PluginConfig.ReadColor(Plugin.BoundConfig.RoomNumberColor);
        foreach (var room in map.Rooms.Rooms) {
            // A room without either a label point or a floor gets no label.
            if (map.TryGetRoomPoint(room.Number, out var pos)
                && map.TryGetRoomFloor(room.Number, out int floor)) {
                GameObject label = CreateLabel(parent, template,
                    MapLabelText.Format(MapLabelKind.Room, room.Number),
                    pos, size, color, roomLabels);
                // CreateLabel returns null on failure, so only labels that were created get a
                // floor tag.
                if (label != null) roomLabelFloors[label] = floor;
            }
        }
        // Inside door pins need the new map's floors.
        OnOutsideTargetsBuilt();
        RefreshVisibility();
    }

    internal static bool TryCycleFloor(out string message, bool upward = true) {
        // The current radar target's position, or null when there is none, goes to ShipFloor;
        // OnShipFloorChanged runs even when nothing changed, re-applying visibility.
        bool changed = ShipFloor.TryCycle(GetShipMonitorTargetPosition(), out message, upward);
        OnShipFloorChanged();
        return changed;
    }

    internal static bool TrySelectFloor(int floorNumber, out string message) {
        bool changed = ShipFloor.TrySelect(floorNumber, out message);
        OnShipFloorChanged();
        return changed;
    }

    /// <summary>Drops the floor choice and the pan, so the monitor starts centred on its new target.</summary>
    internal static void ResetShipMonitorView() {
        ResetFloorSelection();
        ShipMonitorPan.Reset();
    }

    internal static void ResetFloorSelection() {
        // Reset reports whether a floor was selected, and only then is the change propagated.
        if (ShipFloor.Reset()) OnShipFloorChanged();
    }

    internal static bool TryGetMonitorCameraYOffset(Vector3 targetPosition, out float offset)
        => ShipFloor.TryGetYOffset(targetPosition, out offset);

    /// <summary>
    /// Lets a caller show a floor other than ShipFloor.Selected; the early return skips
    /// re-filtering when the floor is already applied.
    /// </summary>
    internal static void ApplyLabelFloor(int floor) {
        if (labelFloor == floor) return;
        labelFloor = floor;
        SetFloorLabelsShown(roomLabels, roomLabelFloors, roomLabelsShown);
        SetFloorLabelsShown(interiorDoorLabels, interiorDoorLabelFloors, outsideLabelsShown);
        RefreshOutlines();
    }

    // Pushes the current floor and room visibility to the outlines.
    internal static void RefreshOutlines() => MapOutlines.RefreshVisibility(labelFloor, roomLabelsShown);

    /// <summary>
    /// Undoes any ApplyLabelFloor override by going back to the monitor's chosen floor.
    /// </summary>
    internal static void RestoreLabelFloor() => ApplyLabelFloor(ShipFloor.Selected);

    private static void OnShipFloorChanged() {
        // Set directly rather than through ApplyLabelFloor, so the full host-matching refresh runs
        // even if the floor value is unchanged.
        labelFloor = ShipFloor.Selected;
        RefreshVisibility();
        ManualCameraRendererPatches.RefreshMapCameraFloor();
    }

    // The world position of the monitor's current radar target, if any.
    private static Vector3? GetShipMonitorTargetPosition() {
        StartOfRound start = StartOfRound.Instance;
        var monitor = start != null ? start.mapScreen : null;
        // An empty target list or an index out of range yields null, which TryCycle receives.
        if (monitor == null || monitor.radarTargets == null
            || monitor.targetTransformIndex < 0
            || monitor.targetTransformIndex >= monitor.radarTargets.Count) return null;
        var target = monitor.radarTargets[monitor.targetTransformIndex]?.transform;
        return target == null ? null : target.position;
    }

    // Entrance and fire exit pins go at the outside door and, when known, at
    // the inside door too (tagged with its floor when the map has one there);
    // outside points use the number style.
    private static void OnOutsideTargetsBuilt() {
        DestroyLabels(outsideLabels);
        outsidePointLabels.Clear();
        DestroyLabels(interiorDoorLabels);
        interiorDoorLabelFloors.Clear();
        // The destroy step runs first, so a missing setup still removes stale pins.
        if (!TryGetSetup(out Transform parent, out TMP_Text template)) return;
        // These size and colour values apply only to outside points; door pins keep DoorFontSize
        // and doorColor, so the number style settings never change them.
        float size = OutsideFontSize * NumberLabelScale;
        Color color = PluginConfig.ReadColor(Plugin.BoundConfig.OutsideNumberColor);
        foreach (var target in MapService.OutsideTargets) {
            switch (target.Kind) {
                case OutsideTargetKind.Entrance:
                case OutsideTargetKind.FireExit: {
                    MapLabelKind kind = target.Kind == OutsideTargetKind.Entrance
                        ? MapLabelKind.Entrance : MapLabelKind.FireExit;
                    string text = MapLabelText.Format(kind, target.Number);
                    CreateLabel(parent, template, text, target.Position,
                        DoorFontSize, doorColor, outsideLabels);
                    if (target.HasInside) {
                        InteriorMap map = MapService.Map;
                        // An inside door whose floor resolves becomes a floor-tagged inside pin;
                        // otherwise it joins outsideLabels and shows on every floor whenever the
                        // outside match holds.
                        if (map != null
                            && map.TryGetFloorAtPosition(target.InsidePosition,
                                2.5f, out int floor)) {
                            var popup = CreateLabel(parent, template, text,
                                target.InsidePosition, DoorFontSize, doorColor, interiorDoorLabels);
                            if (popup != null) interiorDoorLabelFloors[popup] = floor;
                        } else {
                            CreateLabel(parent, template, text, target.InsidePosition,
                                DoorFontSize, doorColor, outsideLabels);
                        }
                    }
                    break;
                }
                case OutsideTargetKind.OutsidePoint:
                    GameObject label = CreateLabel(parent, template,
                        MapLabelText.Format(MapLabelKind.OutsidePoint, target.Number),
                        target.Position, size, color, outsideLabels);
                    // Only outside points enter this list, which is what OnNumberStyleChanged
                    // restyles.
                    if (label != null) outsidePointLabels.Add(label);
                    break;
            }
        }
        RefreshVisibility();
    }

    // Everyone shows their host's numbers, so read the host's fingerprints
    // from the spawned drones. On the host (or with no network) they stay 0.
    private static void GetHostFingerprints(out ulong interior, out ulong outside) {
        interior = 0;
        outside = 0;
        NetworkManager network = NetworkManager.Singleton;
        // On the server or with no network both values stay 0.
        if (network == null || network.IsServer) return;
        foreach (var drone in DroneRegistry.All) {
            if (drone == null || !drone.IsSpawned) continue;
            // The first nonzero value from any spawned drone wins; zeros are skipped so a drone
            // that reports 0 does not block a later one.
            if (interior == 0) interior = drone.HostInteriorFingerprint;
            if (outside == 0) outside = drone.HostOutsideFingerprint;
        }
    }

    private static void SetShown(List<GameObject> labels, ref bool shown, bool show, string kind) {
        if (shown != show) shown = show;
        foreach (GameObject label in labels)
            if (label != null && label.activeSelf != show) label.SetActive(show);
    }

    private static void SetRoomLabelsShown(bool show) {
        if (roomLabelsShown != show) roomLabelsShown = show;
        SetFloorLabelsShown(roomLabels, roomLabelFloors, show);
        RefreshOutlines();
    }

    private static void SetFloorLabelsShown(List<GameObject> labels,
        Dictionary<GameObject, int> labelFloors, bool show) {
        foreach (GameObject label in labels) {
            if (label == null) continue;
            // With labelFloor 1, a label tagged 1 shows when show is true, one tagged 2 or
            // untagged hides; with labelFloor -1 every label follows show.
            bool floorMatches = labelFloor < 0
                || (labelFloors.TryGetValue(label, out int floor) && floor == labelFloor);
            bool visible = show && floorMatches;
            if (label.activeSelf != visible) label.SetActive(visible);
        }
    }

    private static bool TryGetSetup([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Transform parent,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TMP_Text template) {
        parent = null;
        template = null;
        StartOfRound start = StartOfRound.Instance;
        // The stationary UI of the map screen is the parent every label is placed under.
        Transform mapUi = start != null && start.mapScreen != null ? start.mapScreen.mapCameraStationaryUI : null;
        // Labels borrow the door code text's font and material, so they
        // render like the vanilla map text.
        TMP_Text code = start != null && start.objectCodePrefab != null
            ? start.objectCodePrefab.GetComponentInChildren<TMP_Text>(true) : null;
        // The font check matters because CreateLabel copies template.font into each label.
        if (mapUi == null || code == null || code.font == null) {
            if (!loggedSetupError) {
                loggedSetupError = true;
                Plugin.Logger.LogWarning(
                    "Couldn't find the ship monitor's map canvas or the door code font, no map labels (logged once).");
            }
            return false;
        }
        parent = mapUi;
        template = code;
        return true;
    }

    // A label on the radar layer, LabelHeight above the point.
    private static GameObject CreateLabel(Transform parent, TMP_Text template, string text,
        Vector3 point, float fontSize, Color color, List<GameObject> list) {
        try {
            // RectTransform is requested at creation so the cast below holds; the layer puts the
            // label under the radar-layer culling.
            var go = new GameObject("LCDrone map label " + text,
                typeof(RectTransform)) { layer = MapRadarLayer };
            var rect = (RectTransform)go.transform;
            // Parenting happens first, then the world position is set, so point stays the label's
            // world location whatever the parent's transform.
            rect.SetParent(parent, false);
            rect.sizeDelta = boxSize;
            rect.position = point + Vector3.up * LabelHeight;
            // Tracked before styling, so an object left half-built by an exception is still
            // destroyed by DestroyLabels later.
            list.Add(go);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = template.font;
            tmp.fontSharedMaterial = template.fontSharedMaterial;
            tmp.isOrthographic = true;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            // Without wrapping and with Overflow, text wider than the 100 by 50 box spills out
            // instead of being cut.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.text = text;
            return go;
        } catch (System.Exception e) {
            Plugin.Logger.LogWarning($"Couldn't create the map label '{text}': {e.Message}");
            return null;
        }
    }

    // The number style config changed: restyle existing labels in place (the
    // font, transform and layer all stay).
    private static void OnNumberStyleChanged(object sender, EventArgs e) {
        // Door pins are left untouched; their size and colour are fixed.
        float scale = NumberLabelScale;
        RestyleLabels(roomLabels, RoomFontSize * scale,
            PluginConfig.ReadColor(Plugin.BoundConfig.RoomNumberColor));
        RestyleLabels(outsidePointLabels, OutsideFontSize * scale,
            PluginConfig.ReadColor(Plugin.BoundConfig.OutsideNumberColor));
    }

    private static void RestyleLabels(List<GameObject> list, float fontSize, Color color) {
        foreach (GameObject go in list)
            if (go != null && go.TryGetComponent(out TMP_Text tmp)) {
                tmp.fontSize = fontSize;
                tmp.color = color;
            }
    }

    private static void DestroyLabels(List<GameObject> list) {
        foreach (GameObject go in list)
            if (go != null) UnityEngine.Object.Destroy(go);
        // Unity's Destroy is deferred to the end of the frame, so the list is cleared right away
        // rather than waiting for the objects to go.
        list.Clear();
    }
}
