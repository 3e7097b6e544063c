/*
 * Keeps the global pulse tint and the thruster panel materials in step with one colour setting.
 * Initialize applies the colour once and again whenever the setting changes. RegisterPanels
 * records each panel material's original emission the first time it sees that material. Every tint
 * is computed from that stored original, so repeated changes never compound, and with the default
 * colour the panels get their original emission back.
 */
using LCDrone.Configuration;
using UnityEngine;

namespace LCDrone.Drone;

// The hull's thruster panels glow in the configured pulse colour: the
// colour is set as a global shader property, and registered panel
// materials get their emission tinted with it.
internal static class DroneThrusterColors
{
    private static readonly int PulseTintId = Shader.PropertyToID("_LCDroneThrusterPulseTint");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

    // Caps the brightness taken over from the panel's own emission.
    private const float MaxCustomEmission = 2f;

    private static Color? panelTint;
    /// <summary>
    /// Keyed by shared material, so every renderer using the same material is tinted together and
    /// registered once.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Material, Color> PanelEmissions = new();

    internal static void Initialize()
    {
        var setting = Plugin.BoundConfig.ThrusterPulseColor;
        ColorUtility.TryParseHtmlString(setting.DefaultValue, out Color defaultColor);

        void Apply()
        {
            Color color = PluginConfig.ReadColor(setting);
            color.a = 1f;

            // The unchanged default colour stays unset: the shipped white is
            // whatever the panel materials themselves say.
            bool matchesDefault = color == defaultColor;
            // Linear conversion comes after the default comparison, so the match is made on the
            // colour as configured.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                color = color.linear;
            }
            Shader.SetGlobalColor(PulseTintId, color);
            panelTint = matchesDefault ? null : color;

            foreach (var (material, emissive) in PanelEmissions)
            {
                if (material != null) ApplyPanelEmission(material, emissive);
            }
        }

        Apply();
        setting.SettingChanged += (_, _) => Apply();
    }

    internal static void RegisterPanels(MeshRenderer[] renderers)
    {
        foreach (var renderer in renderers)
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null || material.name != "ThrusterPanel" || !material.HasProperty(EmissiveColorId)) continue;
                // Skipping a known material keeps the first, untinted emission as its original.
                if (PanelEmissions.ContainsKey(material)) continue;

                Color original = material.GetColor(EmissiveColorId);
                PanelEmissions.Add(material, original);
                ApplyPanelEmission(material, original);
            }
        }
    }

    private static void ApplyPanelEmission(Material material, Color original)
    {
        // The tint is scaled by the original's brightest channel, capped at 2. An original of (0,
        // 0, 3) with a red tint gives (2, 0, 0), while a 0.5 grey original gives half-bright red.
        Color emissive = panelTint.HasValue
            ? panelTint.Value * Mathf.Min(original.maxColorComponent, MaxCustomEmission)
            : original;
        emissive.a = original.a;
        material.SetVector(EmissiveColorId, emissive);
    }
}
