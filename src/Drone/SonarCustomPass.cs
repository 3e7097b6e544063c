/*
 * Draws the drone sonar for the local view only, in three stages. First comes a full-screen
 * overlay. Then each sonar item is redrawn with the glow material chosen by its kind. Finally,
 * every renderer on the enemy layers is drawn with the enemy material. The materials and mask are
 * set through fields, and a null material skips its stage.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LCDrone.Drone;

/// <summary>
///     The drone sonar as a custom pass: a full-screen overlay, then the highlighted items and enemies drawn with
///     their glow materials.
/// </summary>
internal sealed class SonarCustomPass : CustomPass
{
    internal Material FullScreen;
    internal Material Highlight;
    internal Material EquipmentHighlight;
    internal Material HazardHighlight;
    internal Material InteractableHighlight;
    internal Material LockedHighlight;
    internal Material EnemyHighlight;
    internal LayerMask EnemiesMask;

    protected override bool executeInSceneView => false;

    protected override void Execute(CustomPassContext ctx)
    {
        // Without the overlay material nothing is drawn at all, not even the highlights, and any
        // camera other than the local view is skipped.
        if (FullScreen == null || !SonarEffect.IsLocalView(ctx.hdCamera.camera))
        {
            return;
        }

        CoreUtils.DrawFullScreen(ctx.cmd, FullScreen, null);

        foreach (SonarItemRenderer item in SonarEffect.Items)
        {
            // Any glow kind not listed here falls back to LockedHighlight.
            Material glow = item.Glow switch
            {
                SonarGlow.Scrap => Highlight,
                SonarGlow.Equipment => EquipmentHighlight,
                SonarGlow.Hazard => HazardHighlight,
                SonarGlow.Interactable => InteractableHighlight,
                _ => LockedHighlight,
            };

            Renderer renderer = item.Renderer;
            if (glow == null || renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Each submesh is drawn separately, so an item with three submeshes costs three draw
            // calls.
            for (int submesh = 0; submesh < item.SubMeshes; submesh++)
            {
                ctx.cmd.DrawRenderer(renderer, glow, submesh);
            }
        }

        if (EnemyHighlight != null)
        {
            // Enemies are found by layer rather than from the item list, across all render queues,
            // using pass 0 of the enemy material.
            CustomPassUtils.DrawRenderers(ctx, EnemiesMask, RenderQueueType.All, EnemyHighlight, 0,
                default(RenderStateBlock), SortingCriteria.CommonOpaque & ~SortingCriteria.QuantizedFrontToBack);
        }
    }
}
