using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace LCDrone.Mapping;

/// <summary>
/// The interior's radar-layer meshes, which the game keeps hidden while nobody is near them. Show
/// turns them on for one monitor render and Restore puts back what each was before.
/// </summary>
internal sealed class InteriorRadarMeshes
{
    private const float InsideBelowY = -80f;
    private const int MapRadarLayer = 14;

    private static readonly FieldInfo tileRenderersField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "tileRenderers");
    private static readonly FieldInfo doorRenderersField = AccessTools.Field(typeof(AdjacentRoomCullingModified), "doorRenderers");

    private object? interiorMapFor;
    private bool interiorMapShown;
    private readonly List<Renderer> interiorMapRenderers = new List<Renderer>();
    private readonly List<bool> interiorMapWasEnabled = new List<bool>();

    /// <summary>
    /// Non-players count as inside while their y is at or below -80; players by isInsideFactory.
    /// </summary>
    internal static bool IsTargetInside(Transform target)
    {
        return !target.TryGetComponent(out GameNetcodeStuff.PlayerControllerB player)
            ? target.position.y <= InsideBelowY
            : player.isInsideFactory;
    }

    internal void Show()
    {
        RefreshInteriorMapRenderers();
        interiorMapWasEnabled.Clear();
        foreach (Renderer renderer in interiorMapRenderers)
        {
            // A null renderer is recorded as false. This keeps both lists index-aligned for
            // Restore.
            bool wasEnabled = renderer != null && renderer.enabled;
            interiorMapWasEnabled.Add(wasEnabled);
            if (renderer != null && !wasEnabled)
            {
                renderer.enabled = true;
            }
        }
        interiorMapShown = true;
    }

    internal void Restore()
    {
        if (!interiorMapShown)
        {
            return;
        }
        interiorMapShown = false;
        for (int i = 0; i < interiorMapRenderers.Count && i < interiorMapWasEnabled.Count; i++)
        {
            Renderer renderer = interiorMapRenderers[i];
            if (renderer != null && renderer.enabled != interiorMapWasEnabled[i])
            {
                renderer.enabled = interiorMapWasEnabled[i];
            }
        }
    }

    /// <summary>Restores the meshes and forgets them, so the next Show collects them again.</summary>
    internal void Clear()
    {
        Restore();
        interiorMapFor = null;
        interiorMapRenderers.Clear();
    }

    // The renderer list is only collected again when the map changes.
    private void RefreshInteriorMapRenderers()
    {
        StartOfRound round = StartOfRound.Instance;
        AdjacentRoomCullingModified? culler = round != null ? round.occlusionCuller : null;
        object map = MapService.Map;
        if (interiorMapFor == map && interiorMapRenderers.Count > 0)
        {
            return;
        }
        interiorMapFor = map;
        interiorMapRenderers.Clear();
        if (culler == null)
        {
            return;
        }
        AddMapRenderers(tileRenderersField?.GetValue(culler) as IDictionary);
        AddMapRenderers(doorRenderersField?.GetValue(culler) as IDictionary);
    }

    private void AddMapRenderers(IDictionary? renderersByPart)
    {
        if (renderersByPart == null)
        {
            return;
        }
        foreach (object rendererList in renderersByPart.Values)
        {
            if (rendererList is not IEnumerable enumerable)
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
}
