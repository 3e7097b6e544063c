/*
 * Mounts a visual object for each installed module on one of seven drone slots and swaps them as
 * the installed set changes. The constructor resolves each slot's mount transform, preferring the
 * serialized array and otherwise searching the drone's hierarchy by name. Apply unpacks every
 * slot's module from one packed value and rebuilds only the slots whose module changed. Show
 * clones the matching prefab from the entry list, refuses any look carrying a NetworkObject,
 * strips colliders and copies the slot's layer. Dispose destroys everything shown and forgets the
 * recorded modules.
 */
using System;
using LCDrone.Core.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

/// <summary>Shows the installed modules' looks on the drone.</summary>
internal sealed class DroneModuleVisuals : IDisposable
{
    /// <summary>Left, right, front, back, top, bottom, tool head.</summary>
    private readonly Transform[] _slots = new Transform[7];
    private readonly GameObject[] _shown = new GameObject[7];
    /// <summary>
    /// What Apply last recorded per slot, compared by reference. It is set even when nothing could
    /// be shown, so a slot whose look failed isn't retried until its module changes.
    /// </summary>
    private readonly ModuleDefinition[] _shownModules = new ModuleDefinition[7];
    private readonly Transform _drone;
    private readonly DroneModuleVisualEntry[] _entries;
    /// <summary>
    /// One flag covers all slots, so each instance logs only the first missing slot transform.
    /// </summary>
    private bool _warnedMissingSlots;

    internal DroneModuleVisuals(Transform drone, Transform[] serializedSlots, DroneModuleVisualEntry[] entries)
    {
        _drone = drone;
        _entries = entries ?? Array.Empty<DroneModuleVisualEntry>();
        for (var slot = 0; slot < _slots.Length; slot++)
        {
            // A null or short serialized array, or a null entry in it, falls back to the name
            // search.
            var serialized = serializedSlots != null && slot < serializedSlots.Length ? serializedSlots[slot] : null;
            _slots[slot] = serialized != null ? serialized : FindDeep(drone, ModuleSlots.TransformName(slot));
        }
    }

    internal void Apply(ulong packed)
    {
        for (var slot = 0; slot < _slots.Length; slot++)
        {
            // Slots without a look resolve to null, which hides anything left in them.
            var module = ModuleSlots.HasLook(slot) ? DroneModuleLayout.UnpackSlot(packed, slot) : null;
            // The same module as last time leaves the slot untouched. Moving a module from slot 2
            // to slot 4 changes both slots, so both are rebuilt.
            if (ReferenceEquals(module, _shownModules[slot])) continue;

            Hide(slot);
            _shownModules[slot] = module;
            if (module != null) _shown[slot] = Show(module, slot);
        }
    }

    /// <summary>The transform a slot's look is mounted on.</summary>
    internal Transform SlotTransform(int slot)
        => ModuleSlots.IsValid(slot) ? _slots[slot] : null;

    /// <summary>The look shown in a slot right now.</summary>
    internal GameObject ShownIn(int slot)
        => ModuleSlots.IsValid(slot) ? _shown[slot] : null;

    /// <summary>The look a module is drawn with, <c>null</c> when it isn't installed here.</summary>
    internal GameObject ShownFor(ModuleDefinition module)
    {
        for (var slot = 0; slot < _shownModules.Length; slot++)
            if (ReferenceEquals(_shownModules[slot], module) && _shown[slot] != null) return _shown[slot];
        return null;
    }

    public void Dispose()
    {
        for (var slot = 0; slot < _slots.Length; slot++)
        {
            Hide(slot);
            // Clearing the recorded modules means a later Apply rebuilds every slot from scratch.
            _shownModules[slot] = null;
        }
    }

    private void Hide(int slot)
    {
        if (_shown[slot] != null) Object.Destroy(_shown[slot]);
        _shown[slot] = null;
    }

    private GameObject Show(ModuleDefinition module, int slot)
    {
        var slotTransform = _slots[slot];
        if (slotTransform == null)
        {
            if (!_warnedMissingSlots)
            {
                _warnedMissingSlots = true;
                Plugin.Logger.LogWarning($"The drone prefab has no '{ModuleSlots.TransformName(slot)}' transform, modules aren't shown there.");
            }
            return null;
        }

        var prefab = FindPrefab(module);
        // The search includes inactive children, so a disabled NetworkObject anywhere in the look
        // still blocks it.
        if (prefab != null && prefab.GetComponentInChildren<Unity.Netcode.NetworkObject>(true) != null)
        {
            Plugin.Logger.LogError($"The look of module '{module.Id}' contains a NetworkObject, it isn't shown.");
            return null;
        }

        var shown = prefab != null ? Object.Instantiate(prefab, slotTransform, false) : CreatePlaceholder(slotTransform);
        if (shown == null) return null;
        shown.name = "Module " + module.Id;

        // The look follows its slot, and nothing is solid, walking into a module must never shove the drone.
        foreach (var collider in shown.GetComponentsInChildren<Collider>(true))
        {
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to stop it touching anything in between.
            collider.enabled = false;
            Object.Destroy(collider);
        }
        // Every child takes the slot's layer, so the look is rendered and culled like the part it
        // is mounted on.
        foreach (var transform in shown.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = slotTransform.gameObject.layer;
        return shown;
    }

    private GameObject FindPrefab(ModuleDefinition module)
    {
        foreach (var entry in _entries)
            if (entry != null && entry.prefab != null && string.Equals(entry.id, module.Id, StringComparison.OrdinalIgnoreCase))
                return entry.prefab;
        return null;
    }

    private GameObject CreatePlaceholder(Transform parent)
        => null;

    private static Transform FindDeep(Transform root, string name)
    {
        if (name.Length == 0) return null;
        // The root itself and inactive children are searched too. When names repeat, the first in
        // hierarchy order wins.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.name == name) return transform;
        return null;
    }
}
