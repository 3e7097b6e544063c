/*
 * Drives the drone's status light and lens from DroneStatusLight.Look. The constructor finds the
 * light named StatusIndicator, then gives the StatusLens material on the light's nearest
 * MeshRenderer a private copy. Show computes the look for a state and time. When the look differs
 * from the last one applied, Show sets the light's enabled flag and colour and the lens's base and
 * emissive colours. Dispose destroys the lens copy, which this class owns.
 */
using System;
using LCDrone.Core.StatusLight;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

/// <summary>
/// The drone's operational light.
///
/// Two parts, a real Unity Light (enabled unless the look is off) and the hull's
/// <c>StatusLens</c> material recoloured to match. The pair always shows the look
/// <see cref="DroneStatusLight.Look"/> computes.
/// </summary>
internal sealed class DroneStatusLed : IDisposable
{
    internal const string LightName = "StatusIndicator";
    internal const string LensMaterialName = "StatusLens";

    private const float BaseScale = 0.45f;

    private const float EmissionScale = 1.2f;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

    /// <summary>The lens's base colour when switched off.</summary>
    private static readonly Color OffBase = new(0.05f, 0.05f, 0.05f);

    private readonly Light light;
    private Material lens;
    private DroneLightLook? shown;

    internal DroneStatusLed(Transform drone)
    {
        foreach (var found in drone.GetComponentsInChildren<Light>(true))
        {
            // The first light with that name among all children, inactive ones included, is used.
            if (found.name == LightName)
            {
                light = found;
                break;
            }
        }

        if (light == null)
        {
            Plugin.Logger.LogWarning($"The drone prefab has no '{LightName}' light; the status LED won't change colour.");
            return;
        }

        // The renderer is searched from the light upward, starting with the light's own object.
        var model = light.GetComponentInParent<MeshRenderer>();
        if (model == null) return;

        // No .material getter, that would clone every material on the renderer; only the lens
        // gets its own copy.
        var materials = model.sharedMaterials;
        for (var i = 0; i < materials.Length; i++)
        {
            // StartsWith lets a name carrying a suffix still match. Only the first matching slot
            // is replaced.
            if (materials[i] == null || !materials[i].name.StartsWith(LensMaterialName, StringComparison.Ordinal)) continue;

            lens = new Material(materials[i]) { name = $"{LensMaterialName} (drone)" };
            materials[i] = lens;
            // sharedMaterials returns a copy of the array, so the array must be assigned back for
            // the swap to take effect.
            model.sharedMaterials = materials;
            break;
        }

        if (lens == null)
            Plugin.Logger.LogWarning($"The drone's hull has no '{LensMaterialName}' material; only the status light changes colour.");
    }

    /// <summary>One applied look per change: materials take a GPU call each, and <paramref name="time"/> always moves.</summary>
    internal void Show(DroneLightState state, float time)
    {
        var look = DroneStatusLight.Look(state, time);
        // DroneLightLook equality decides. An unchanged look returns before any colour is set.
        if (shown.HasValue && shown.Value.Equals(look)) return;
        shown = look;

        var tint = new Color(look.R, look.G, look.B);
        if (light != null)
        {
            light.enabled = !look.IsOff;
            light.color = tint * look.Brightness;
        }

        if (lens != null)
        {
            // Brightness, clamped by Color.Lerp, blends the lens from OffBase toward 45% of the
            // tint. For example, pure red at brightness 0.5 gives a base of (0.25, 0.025, 0.025)
            // and an emission of (0.6, 0, 0).
            var materialColour = look.IsOff ? OffBase : Color.Lerp(OffBase, tint * BaseScale, look.Brightness);
            materialColour.a = 1f;
            var emission = tint * (EmissionScale * look.Brightness);
            emission.a = 1f;
            lens.SetColor(BaseColorId, materialColour);
            // Both colour property names are set, so the lens follows whichever one its shader
            // reads.
            lens.SetColor(ColorId, materialColour);
            lens.SetColor(EmissiveColorId, emission);
        }
    }

    public void Dispose()
    {
        if (lens != null)
        {
            // Only the copy made in the constructor is destroyed; the shared materials are left
            // alone.
            Object.Destroy(lens);
            lens = null;
        }
    }
}
