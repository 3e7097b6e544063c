using System;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using LCDrone.Core.Mapping;
using LCDrone.Core.Scanning;
using LCDrone.Mapping;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;

namespace LCDrone.Drone;

/// <summary>The sonar shockwave that washes over the maze around the drone after a scan — its placement, timing, shader inputs and the glow around the nearby gear.</summary>
internal static class SonarEffect
{
    /// <summary>The shader knows this many pulses — a scan fired while they're all in use reuses the one closest to done.</summary>
    internal const int MaxPulses = 4;

    /// <summary>
    /// How long one pulse runs, in seconds.
    /// </summary>
    internal const float Duration = 2f;

    /// <summary>The farthest the pulse travels (m).</summary>
    internal const float MaxRadius = 20f;

    private const float FadeStart = 0.6f;
    private const float ViewFade = 10f;
    private const float SightRange = 22f;
    /// <summary>
    /// The distance stored for a ray that hits nothing.
    /// </summary>
    private const float NothingHit = 120f;
    private const float MaxLadderSize = 15f;
    private const float ItemMargin = 3f;
    private const int DefaultEnemiesLayer = 19;
    private const int DefaultSightMask = 1107298561;

    // Per pulse, as the shader reads them: the origin in xyz and the radius reached in w (-1 marks an empty slot),
    // and the fade in x.
    private static readonly Vector3[] origins = new Vector3[MaxPulses];
    private static readonly float[] startTimes = new float[MaxPulses];
    private static readonly bool[] active = new bool[MaxPulses];
    private static readonly Vector4[] pulses = new Vector4[MaxPulses];
    private static readonly Vector4[] fades = new Vector4[MaxPulses];
    private static readonly List<SonarItemRenderer>[] slotItems = new List<SonarItemRenderer>[MaxPulses];

    /// <summary>
    /// Everything the shockwave currently touches — each slot keeps its own list with the pulse that owns it, and
    /// this is the merged one the pass reads, rebuilt whenever a pulse finds or drops those.
    /// </summary>
    internal static readonly List<SonarItemRenderer> Items = new List<SonarItemRenderer>();

    /// <summary>
    /// The layers the scene's helper objects use (scan nodes, radar icons, colliders, navigation surfaces) — their
    /// renderers never get a glow. The number is the layer used when the name isn't found.
    /// </summary>
    private static readonly (string Name, int Fallback)[] HelperLayerNames =
    {
        ("ScanNode", 22), ("MapRadar", 14), ("Colliders", 11), ("NavigationSurface", 15)
    };
    private static int helperLayers = -1;

    // The rim colour for each kind of thing the pulse lights up.
    private static readonly Color EnemyGlow = new(1f, 0.15f, 0.1f, 1f);
    private static readonly Color EquipmentGlow = new(1f, 0.85f, 0.15f, 1f);
    private static readonly Color HazardGlow = new(1f, 0.45f, 0.05f, 1f);
    private static readonly Color InteractableGlow = new(0.2f, 1f, 0.25f, 1f);
    private static readonly Color LockedGlow = new(0.7f, 0.3f, 1f, 1f);

    private static readonly int PulsesId = Shader.PropertyToID("_LCDroneSonarPulses");
    private static readonly int FadesId = Shader.PropertyToID("_LCDroneSonarFades");
    private static readonly int DarkenId = Shader.PropertyToID("_LCDroneSonarDarken");
    private static readonly int MaxRadiusId = Shader.PropertyToID("_LCDroneSonarMaxRadius");
    private static readonly int SightId = Shader.PropertyToID("_LCDroneSonarSight");
    private static readonly int GlowColorId = Shader.PropertyToID("_GlowColor");

    // Finding what the pulse lights up is a whole-scene search, so the answers are kept rather than asked for on
    // each scan; they're reset whenever the map is cleared or built, and after a while in any case.
    private static readonly Dictionary<Type, UnityEngine.Object[]> sceneObjects = new();
    private static float sceneObjectsSince = -1;
    private const float SceneObjectsLifetime = 120;
    private static bool sceneObjectsHooked;

    // An entrance's door is taken to be the small meshes drawn right next to it.
    private const float EntranceDoorReach = 2.5f;
    private const float MaxEntranceDoorSize = 4.5f;
    private static readonly Dictionary<EntranceTeleport, Renderer[]> entranceDoors = new();

    private static Texture2DArray sight;

    // Tinted copies of the highlight material, one per kind of glow.
    private static Material enemyHighlight;
    private static Material equipmentHighlight;
    private static Material hazardHighlight;
    private static Material interactableHighlight;
    private static Material lockedHighlight;

    private static GameObject host;
    private static CustomPassVolume volume;
    private static SonarCustomPass pass;
    private static SonarDriver driver;

    private static bool warnedNoMaterial;

    /// <summary>
    /// How far from the local view a pulse can still be seen (m) — it fades out over the last <c>ViewFade</c> metres,
    /// and a pulse started farther away than this isn't played at all.
    /// </summary>
    private static float ViewDistance => Math.Clamp(Plugin.BoundConfig.SonarViewDistance.Value, ViewFade, 1000);

    /// <summary>Starts a new pulse from <c>origin</c>.</summary>
    internal static void Play(Vector3 origin, Material fullScreen, Material highlight)
    {
        if (!Plugin.BoundConfig.SonarPulse.Value)
            return;

        if (fullScreen == null)
        {
            // One flag covers both warnings, so only the first of them is ever logged.
            if (!warnedNoMaterial)
            {
                warnedNoMaterial = true;
                Plugin.Logger.LogWarning("The drone prefab has no sonar material; scans show no pulse. Rebuild the asset bundle.");
            }
            return;
        }

        // A shader that can't run on this graphics API (or this GPU) shows nothing.
        if (fullScreen.shader == null || !fullScreen.shader.isSupported)
        {
            if (!warnedNoMaterial)
            {
                warnedNoMaterial = true;
                Plugin.Logger.LogWarning("The sonar shader isn't supported by this graphics API; scans show no pulse.");
            }
            return;
        }

        // A highlight that can't run is dropped, and the full-screen pulse still plays without any
        // glow.
        if (highlight != null && (highlight.shader == null || !highlight.shader.isSupported))
            highlight = null;

        // A pulse too far from where the local player looks from would never be seen.
        if (TryGetViewPosition(out var viewPosition) && Vector3.Distance(viewPosition, origin) > ViewDistance)
            return;

        var quality = Plugin.BoundConfig.SonarQuality.Value;

        // A quality change can resize the sight texture here, which ends every pulse that is still
        // running.
        if (!Ensure(fullScreen, highlight, SonarSight.WidthOf(quality), SonarSight.HeightOf(quality)))
            return;

        // Picked before the sight is captured. If the capture fails, nothing else about the slot
        // is changed.
        var slot = FreeOrOldestSlot();

        var stopwatch = Stopwatch.StartNew();

        if (!CaptureSight(slot, origin))
            return;

        origins[slot] = origin;
        // Scaled game time, so pausing or a changed time scale stretches the pulse.
        startTimes[slot] = Time.time;
        active[slot] = true;

        // The renderers the pulse's rim light goes over, each with the glow of its kind.
        stopwatch.Restart();
        // This replaces whatever the reused slot's previous pulse had found.
        slotItems[slot] = CaptureItems(origin);
        RebuildItems();

        volume.enabled = true;
        driver.enabled = true;

        // One pass of the update so the new pulse reaches the shader this frame rather than waiting for the
        // driver's first Update().
        Update();
    }

    /// <summary>One pass of the shockwave's movement, run every frame — from the driver, which sits on the effects object next to the passes.</summary>
    internal static void Update()
    {
        var anyActive = false;
        var anyItems = false;
        var now = Time.time;

        // Read once for all pulses and again every frame, so moving the view mid-pulse moves the fade with it.
        var tracksView = TryGetViewPosition(out var viewPosition);
        var viewDistance = ViewDistance;

        for (var i = 0; i < MaxPulses; i++)
        {
            // An inactive slot counts as finished (progress 1). A start time later than now also
            // clears the slot, because progress is then below 0.
            var progress = active[i] ? (now - startTimes[i]) / Duration : 1f;

            if (progress >= 1f || progress < 0f)
            {
                // Dropping a slot's list changes the merged Items, so a rebuild is flagged only
                // when a list was actually removed.
                anyItems |= slotItems[i] != null;

                slotItems[i] = null;
                active[i] = false;
                // A w of -1 tells the shader the slot is empty.
                pulses[i] = new Vector4(0, 0, 0, -1);
                fades[i] = Vector4.zero;

                continue;
            }

            anyActive = true;

            // Runs out fast at first and slows towards its end.
            var radius = (1f - (1 - progress) * (1 - progress)) * MaxRadius;

            // Full strength until FadeStart of the run, then fading out; farther from the view it fades too.
            var fade = progress < FadeStart ? 1f : 1 - (progress - FadeStart) / (1f - FadeStart);
            if (tracksView)
                fade *= 1f - Mathf.Clamp01((Vector3.Distance(viewPosition, origins[i]) - (viewDistance - ViewFade)) / ViewFade);

            pulses[i] = new Vector4(origins[i].x, origins[i].y, origins[i].z, radius);
            fades[i] = new Vector4(fade, 0, 0, 0);
        }

        if (anyItems)
            RebuildItems();

        // The arrays are pushed every frame, including the last one with no pulses. The cleared
        // slots (w = -1) therefore reach the shader before the pass and driver are switched off.
        Shader.SetGlobalVectorArray(PulsesId, pulses);
        Shader.SetGlobalVectorArray(FadesId, fades);
        Shader.SetGlobalFloat(DarkenId, Plugin.BoundConfig.SonarDarkening.Value ? 1f : 0f);
        Shader.SetGlobalFloat(MaxRadiusId, MaxRadius);

        if (sight != null)
            Shader.SetGlobalTexture(SightId, sight);

        // The driver switches itself off once nothing is live. Play switches it and the volume
        // back on.
        if (anyActive)
            return;

        if (volume != null)
            volume.enabled = false;

        if (driver != null)
            driver.enabled = false;
    }

    /// <summary>Every renderer the sonar pulse's rim light can make a pass over, with the glow it gets.</summary>
    private static List<SonarItemRenderer> CaptureItems(Vector3 origin)
    {
        var items = new List<SonarItemRenderer>();

        // The scene's helpers are never lit; their layers are looked up once.
        if (helperLayers < 0)
        {
            var layers = 0;
            foreach (var (name, fallback) in HelperLayerNames)
            {
                var named = LayerMask.NameToLayer(name);
                layers |= 1 << (named >= 0 ? named : fallback);
            }

            helperLayers = layers;
        }

        // Squared so it can be compared with sqrMagnitude: (20 + 3)² = 529.
        var reach = (MaxRadius + ItemMargin) * (MaxRadius + ItemMargin);

        try
        {
            // Searched on every pulse rather than through the cache, so items picked up, dropped
            // or spawned since the last search are still found.
            foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (item == null || (item.transform.position - origin).sqrMagnitude > reach)
                    continue;

                // Scrap gets the loot glow; anything else is equipment.
                var glow = item.itemProperties == null || item.itemProperties.isScrap ? SonarGlow.Scrap : SonarGlow.Equipment;

                AddRenderers(items, item, glow);
            }

            foreach (var turret in SceneObjects<Turret>())
            {
                if (turret == null || (turret.transform.position - origin).sqrMagnitude > reach)
                    continue;

                // A turret that is the only one under its parent lights up the whole prop; otherwise just its own parts.
                var parent = turret.transform.parent;
                // A parent holding two or more turrets is shared, so each turret lights only
                // itself.
                var ownsItsRoot = parent != null && parent.GetComponentsInChildren<Turret>().Length == 1;
                var anchor = ownsItsRoot ? parent : (Component)turret;
                AddRenderers(items, anchor, SonarGlow.Hazard);
            }

            foreach (var mine in SceneObjects<Landmine>())
            {
                if (mine == null || mine.hasExploded)
                    continue;

                if ((mine.transform.position - origin).sqrMagnitude > reach)
                    continue;

                AddRenderers(items, mine, SonarGlow.Hazard);
            }

            CaptureInteractables(items, origin, reach);
        }
        catch (Exception ex)
        {
            // Whatever was gathered before the failure is still returned and still glows.
            Plugin.Logger.LogWarning($"Couldn't find the items for the sonar pulse's glow: {ex}");
        }

        return items;
    }

    private static void CaptureInteractables(List<SonarItemRenderer> items, Vector3 origin, float reach)
    {
        // A null component never counts as near.
        bool Near(Component component) => component != null && (component.transform.position - origin).sqrMagnitude <= reach;

        // Doors light up as a whole prop; a locked one gets the locked glow.
        foreach (var door in SceneObjects<DoorLock>())
        {
            if (Near(door) && door.transform.parent != null)
                AddRenderers(items, door.transform.parent, door.isLocked ? SonarGlow.Locked : SonarGlow.Interactable);
        }

        // Big doors: open ones read as interactable, closed ones as locked.
        foreach (var terminal in SceneObjects<TerminalAccessibleObject>())
        {
            if (!Near(terminal) || !terminal.isBigDoor)
                continue;

            var anim = terminal.GetComponent<AnimatedObjectTrigger>();
            var isOpen = anim != null && anim.boolValue;

            AddRenderers(items, terminal, isOpen ? SonarGlow.Interactable : SonarGlow.Locked);
        }

        foreach (var valve in SceneObjects<SteamValveHazard>())
        {
            if (Near(valve) && valve.valveAnimator != null)
                AddRenderers(items, valve.valveAnimator, SonarGlow.Interactable);
        }

        foreach (var breaker in SceneObjects<BreakerBox>())
        {
            if (Near(breaker))
                AddRenderers(items, breaker, SonarGlow.Interactable);
        }

        foreach (var entrance in SceneObjects<EntranceTeleport>())
        {
            if (!Near(entrance))
                continue;

            foreach (var renderer in EntranceDoors(entrance))
                AddRenderer(items, renderer, SonarGlow.Interactable);
        }

        // Ladders are InteractTriggers; the prop around one is lit only if it's no bigger than a ladder would be.
        foreach (var ladder in SceneObjects<InteractTrigger>())
        {
            if (!Near(ladder) || !ladder.isLadder || ladder.transform.parent == null)
                continue;

            // A trigger that belongs to an item isn't a ladder in the level.
            if (ladder.GetComponentInParent<GrabbableObject>() != null)
                continue;

            var surround = ladder.transform.parent;

            if (IsSmallerThan(surround, MaxLadderSize))
                AddRenderers(items, surround, SonarGlow.Interactable);
        }

        // An elevator counts as near by its inside point, or by its animator if it has none.
        foreach (var elevator in SceneObjects<MineshaftElevatorController>())
        {
            // With a null elevator, near is null too, so Near rejects it.
            Component near = elevator != null && elevator.elevatorInsidePoint != null
                ? elevator.elevatorInsidePoint
                : elevator?.elevatorAnimator;

            if (elevator != null && elevator.elevatorAnimator != null && Near(near))
                AddRenderers(items, elevator.elevatorAnimator, SonarGlow.Interactable);
        }
    }

    /// <summary>Whether a prop's own models all fit inside <c>size</c> metres.</summary>
    private static bool IsSmallerThan(Transform root, float size)
    {
        var bounds = default(Bounds);
        var found = false;

        foreach (var renderer in root.GetComponentsInChildren<Renderer>())
        {
            // Disabled renderers and helper layers don't count towards the size. A prop with no
            // counted renderer is never "smaller".
            if (renderer == null || !renderer.enabled || (helperLayers & 1 << renderer.gameObject.layer) != 0)
                continue;

            if (found)
                bounds.Encapsulate(renderer.bounds);
            else
            {
                bounds = renderer.bounds;
                found = true;
            }
        }

        return found && bounds.size.x <= size && bounds.size.y <= size && bounds.size.z <= size;
    }

    /// <summary>T's instances in the scene. The result is cached for <c>SceneObjectsLifetime</c> seconds, or until the
    /// map is cleared or built, so the search isn't done on each pulse.</summary>
    private static T[] SceneObjects<T>() where T : UnityEngine.Object
    {
        // Subscribed once for the life of the process.
        if (!sceneObjectsHooked)
        {
            sceneObjectsHooked = true;
            MapService.MapCleared += ClearSceneObjects;
            MapService.MapBuilt += ClearSceneObjects;
        }

        var realTime = Time.realtimeSinceStartup;

        // Real time, so the cache also expires while the game is paused. A value of -1 forces a
        // fresh start.
        if (sceneObjectsSince < 0 || realTime - sceneObjectsSince > SceneObjectsLifetime)
        {
            sceneObjects.Clear();
            sceneObjectsSince = realTime;
        }

        if (!sceneObjects.TryGetValue(typeof(T), out var found))
        {
            var result = UnityEngine.Object.FindObjectsOfType<T>();
            found = result;
            sceneObjects[typeof(T)] = found;
        }

        // The cast holds because each entry is stored under its own typeof(T).
        return (T[])found;
    }

    private static void ClearSceneObjects()
    {
        sceneObjects.Clear();
        sceneObjectsSince = -1;
        // Entrance doors are cleared only here, not when the lifetime runs out.
        entranceDoors.Clear();
    }

    /// <summary>The renderers that make up the entrance's door — the small meshes drawn right next to it. Cached per entrance.</summary>
    private static Renderer[] EntranceDoors(EntranceTeleport entrance)
    {
        if (entranceDoors.TryGetValue(entrance, out var cached))
            return cached;

        var spot = entrance.transform.position;
        var list = new List<Renderer>();

        // Uses the cached list of every mesh renderer in the scene.
        foreach (var mesh in SceneObjects<MeshRenderer>())
        {
            if (mesh == null || !mesh.enabled || (helperLayers & 1 << mesh.gameObject.layer) != 0)
                continue;

            var bounds = mesh.bounds;
            // A mesh that is larger than 4.5 m along any axis is never part of a door.
            if (bounds.size.x > MaxEntranceDoorSize || bounds.size.y > MaxEntranceDoorSize || bounds.size.z > MaxEntranceDoorSize)
                continue;

            // Measured to the nearest point of the mesh's box, not to its centre, within 2.5 m
            // (6.25 squared).
            if ((bounds.ClosestPoint(spot) - spot).sqrMagnitude > EntranceDoorReach * EntranceDoorReach)
                continue;

            // Part of an item, an enemy or a drone.
            if (mesh.GetComponentInParent<GrabbableObject>() != null
                || mesh.GetComponentInParent<EnemyAI>() != null
                || mesh.GetComponentInParent<DroneController>() != null)
                continue;

            list.Add(mesh);
        }

        var result = list.ToArray();
        entranceDoors[entrance] = result;
        return result;
    }

    /// <summary>Every renderer under <c>owner</c> except the scene's own helpers.</summary>
    private static void AddRenderers(List<SonarItemRenderer> items, Component owner, SonarGlow glow)
    {
        // Unlike the size check, disabled renderers are kept here. Only helper layers are skipped.
        foreach (var renderer in owner.GetComponentsInChildren<Renderer>())
        {
            if (renderer == null || (helperLayers & 1 << renderer.gameObject.layer) != 0)
                continue;

            AddRenderer(items, renderer, glow);
        }
    }

    /// <summary>One renderer into the items list if its mesh has anything to give a rim light to — a skinned mesh renderer's own mesh, a mesh renderer's one off its mesh filter, and nothing off anything else.</summary>
    private static void AddRenderer(List<SonarItemRenderer> items, Renderer renderer, SonarGlow glow)
    {
        if (renderer == null)
            return;

        // Any other renderer type, for example particle or line renderers, gives no mesh and is
        // left out.
        var mesh = renderer switch
        {
            SkinnedMeshRenderer skinned => skinned.sharedMesh,
            MeshRenderer => renderer.GetComponent<MeshFilter>()?.sharedMesh,
            _ => null,
        };

        if (mesh != null && mesh.subMeshCount > 0)
            items.Add(new SonarItemRenderer(renderer, mesh.subMeshCount, glow));
    }

    private static void RebuildItems()
    {
        Items.Clear();

        // Several pulses can reach the same renderer, so one already on the list isn't put there a second time —
        // that would draw the same renderer's rim twice.
        var seen = new HashSet<Renderer>();
        // Slots are read in index order, so a renderer reached by several pulses keeps the glow
        // from the lowest slot.
        foreach (var list in slotItems)
        {
            if (list == null)
                continue;

            foreach (var item in list)
            {
                if (item.Renderer != null && seen.Add(item.Renderer))
                    Items.Add(item);
            }
        }
    }

    private static int FreeOrOldestSlot()
    {
        var oldest = 0;

        for (var i = 0; i < MaxPulses; i++)
        {
            if (!active[i])
                return i;

            // Strictly less, so on equal start times the lower index is reused.
            if (startTimes[i] < startTimes[oldest])
                oldest = i;
        }

        return oldest;
    }

    /// <summary>Fills one layer of the sight texture with how far every pixel's direction runs before it hits something.</summary>
    private static bool CaptureSight(int slot, Vector3 origin)
    {
        if (sight == null)
            return false;

        var count = sightWidth * sightHeight;

        // The ray directions only change with the texture's size, so they're worked out once per size.
        if (sightDirections == null || sightDirections.Length != count)
        {
            sightDirections = new Vector3[count];

            for (var y = 0; y < sightHeight; y++)
            {
                for (var x = 0; x < sightWidth; x++)
                {
                    var direction = SonarSight.Direction(x, y, sightWidth, sightHeight);
                    sightDirections[y * sightWidth + x] = new Vector3(direction.X, direction.Y, direction.Z);
                }
            }

            sightDistances = new float[count];
        }

        // Without a round, the fixed mask is used instead.
        var layerMask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : DefaultSightMask;

        // Triggers are ignored and only one face is hit per ray.
        var start = new QueryParameters(layerMask, false, QueryTriggerInteraction.Ignore, false);
        // TempJob buffers must be disposed within a few frames. The finally block always does so,
        // even when the capture fails.
        var commands = new NativeArray<RaycastCommand>(count, Allocator.TempJob);
        var hits = new NativeArray<RaycastHit>(count, Allocator.TempJob);

        try
        {
            for (var i = 0; i < count; i++)
                commands[i] = new RaycastCommand(origin, sightDirections[i], start, SightRange);

            // Up to 256 rays run per job and each gets at most one hit. Complete blocks until all
            // results are in, before they are read.
            RaycastCommand.ScheduleBatch(commands, hits, 256, 1).Complete();

            for (var i = 0; i < count; i++)
            {
                var hit = hits[i];

                // A missed ray stores NothingHit, which is well beyond the 22 m that any ray can
                // reach.
                sightDistances[i] = hit.collider != null
                    ? SonarSight.Stored(hit.distance, sightWidth)
                    : NothingHit;
            }

            // Only this slot's layer is overwritten. The buffer must hold exactly width × height
            // floats.
            sight.SetPixelData(sightDistances, 0, slot);
            // The texture stays readable, so later pulses can write their layers again.
            sight.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Couldn't work out what the sonar pulse can reach: {ex}");
            return false;
        }
        finally
        {
            commands.Dispose();
            hits.Dispose();
        }
    }

    /// <summary>Prepares the sight texture, the custom pass and its driver if they don't exist yet, and hands them the current materials.</summary>
    private static bool Ensure(Material fullScreen, Material highlight, int width, int height)
    {
        // A quality change resizes the sight texture.
        if (sight != null && (sight.width != width || sight.height != height))
        {
            UnityEngine.Object.Destroy(sight);
            sight = null;

            // A pulse captured at the old size can't be shown any more.
            for (var i = 0; i < MaxPulses; i++)
            {
                active[i] = false;
                slotItems[i] = null;
            }
        }

        // When everything already exists, only a missing sight texture needs making.
        if (host != null && volume != null && pass != null && driver != null)
        {
            if (sight == null)
            {
                try
                {
                    sight = CreateSight(width, height);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Couldn't make the sonar pulse's sight texture: {ex}");
                    return false;
                }
            }

            // The materials are handed over on every Play, so newer ones replace the old.
            pass.FullScreen = fullScreen;
            SetHighlights(highlight);

            return true;
        }

        try
        {
            sight = CreateSight(width, height);

            host = new GameObject("LCDrone Sonar");
            // The host survives scene loads and is hidden from the hierarchy and from saving.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            // It is kept inactive while components are added, so nothing runs before the pass has
            // its materials and mask.
            host.SetActive(false);

            volume = host.AddComponent<CustomPassVolume>();
            volume.isGlobal = true;
            volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;

            pass = (SonarCustomPass)volume.AddPassOfType<SonarCustomPass>();
            pass.name = "LCDrone sonar";
            pass.FullScreen = fullScreen;

            var enemiesLayer = LayerMask.NameToLayer("Enemies");
            // The fixed layer is used when no layer is named "Enemies".
            pass.EnemiesMask = 1 << (enemiesLayer >= 0 ? enemiesLayer : DefaultEnemiesLayer);

            SetHighlights(highlight);

            driver = host.AddComponent<SonarDriver>();
            host.SetActive(true);

            return true;
        }
        catch (Exception ex)
        {
            // Everything is torn down, so the next Play builds it all again from scratch.
            Plugin.Logger.LogError($"Couldn't set up the sonar pulse: {ex}");

            if (host != null)
                UnityEngine.Object.Destroy(host);

            if (sight != null)
                UnityEngine.Object.Destroy(sight);

            host = null;
            volume = null;
            pass = null;
            driver = null;
            sight = null;

            return false;
        }
    }

    /// <summary>One layer per pulse slot holding its distances. Point sampling and a single-channel float format: nothing smooths or blends away what was measured.</summary>
    private static Texture2DArray CreateSight(int width, int height)
    {
        sightWidth = width;
        sightHeight = height;

        // One RFloat layer per slot, linear and without mips. The layer index is the slot index.
        var texture = new Texture2DArray(width, height, MaxPulses, TextureFormat.RFloat, mipChain: false, linear: true);
        texture.name = "LCDrone sonar sight";
        texture.filterMode = FilterMode.Point;
        // Columns wrap around at the texture's edge, while rows clamp.
        texture.wrapModeU = TextureWrapMode.Repeat;
        texture.wrapModeV = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;

        return texture;
    }

    private static Vector3[] sightDirections;
    private static float[] sightDistances;
    private static int sightWidth;
    private static int sightHeight;

    /// <summary>
    /// Hands the pass the highlight material and a tinted copy of it for each kind of glow, each copy's
    /// <c>_GlowColor</c> set to that kind's colour.
    /// </summary>
    private static void SetHighlights(Material highlight)
    {
        if (pass == null)
            return;

        // The untinted material goes to Highlight as it is. Only the other kinds get coloured
        // copies.
        pass.Highlight = highlight;
        pass.EquipmentHighlight = Tinted(ref equipmentHighlight, highlight, EquipmentGlow, "LCDrone sonar equipment highlight");
        pass.HazardHighlight = Tinted(ref hazardHighlight, highlight, HazardGlow, "LCDrone sonar hazard highlight");
        pass.InteractableHighlight = Tinted(ref interactableHighlight, highlight, InteractableGlow, "LCDrone sonar interactable highlight");
        pass.LockedHighlight = Tinted(ref lockedHighlight, highlight, LockedGlow, "LCDrone sonar locked highlight");
        pass.EnemyHighlight = Tinted(ref enemyHighlight, highlight, EnemyGlow, "LCDrone sonar enemy highlight");
    }

    private static Material Tinted(ref Material copy, Material highlight, Color color, string name)
    {
        if (highlight == null)
            return null;

        // A copy is rebuilt only when the source's shader changes. Other changes to the source
        // never reach an existing copy.
        if (copy == null || copy.shader != highlight.shader)
        {
            if (copy != null)
                UnityEngine.Object.Destroy(copy);

            copy = new Material(highlight) { name = name, hideFlags = HideFlags.HideAndDontSave };
            copy.SetColor(GlowColorId, color);
        }

        return copy;
    }

    /// <summary>Where the local view is — the round's active camera, else the local player's gameplay camera.</summary>
    private static bool TryGetViewPosition(out Vector3 position)
    {
        // Prefers the round's active camera. It falls back to the local player's camera only when
        // there is no round or no active camera.
        var camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (camera == null)
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            camera = player != null ? player.gameplayCamera : null;
        }

        position = camera != null ? camera.transform.position : default;
        return camera != null;
    }

    /// <summary>Whether <c>camera</c> is the one this player looks out of — the round's active camera or the local player's gameplay camera.</summary>
    internal static bool IsLocalView(Camera camera)
    {
        if (camera == null)
            return false;

        var start = StartOfRound.Instance;
        if (start != null && start.activeCamera == camera)
            return true;

        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return player != null && player.gameplayCamera == camera;
    }
}

// Runs the shockwave every frame while a pulse is live.
internal sealed class SonarDriver : MonoBehaviour
{
    /// <summary>
    /// Disabled by SonarEffect.Update once no pulse is live.
    /// </summary>
    private void Update() => SonarEffect.Update();
}

/// <summary>One renderer the sonar pulse's rim light draws across, with how many sub-meshes it has and the glow it gets.</summary>
internal readonly struct SonarItemRenderer
{
    public Renderer Renderer { get; }
    public int SubMeshes { get; }
    public SonarGlow Glow { get; }

    public SonarItemRenderer(Renderer renderer, int subMeshes, SonarGlow glow)
    {
        Renderer = renderer;
        SubMeshes = subMeshes;
        Glow = glow;
    }
}
