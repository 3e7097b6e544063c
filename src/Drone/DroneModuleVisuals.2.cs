/*
 * Builds local, non-networked display objects for installed modules under up to seven slot
 * transforms on the drone. Slot transforms come from a serialized array, with a search by name for
 * any that are missing. Apply unpacks a packed layout and rebuilds only the slots whose module
 * changed. Each look is instantiated from a prefab matched by module id, with its colliders
 * removed and the slot's layer applied. Dispose destroys everything shown.
 */
using LCDrone.Core.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>
/// Pairs a module id, matched without regard to case, with the prefab shown for it.
/// </summary>
[System.Serializable]
public sealed class DroneModuleVisualEntry
{
    public GameObject? prefab;
    public string id = "";
}

/// Puts module looks where the slots are.
internal sealed class DroneModuleVisuals : System.IDisposable
{
    private readonly Transform drone;
    private readonly DroneModuleVisualEntry[] entries;
    private readonly Transform?[] slots = new Transform?[7];
    private readonly GameObject?[] shown = new GameObject?[7];
    private readonly ModuleDefinition?[] shownModules = new ModuleDefinition?[7];
    private bool warnedMissingSlots;

    internal DroneModuleVisuals(Transform drone, Transform?[]? serializedSlots, DroneModuleVisualEntry[]? entries)
    {
        this.drone = drone;
        this.entries = entries ?? System.Array.Empty<DroneModuleVisualEntry>();
        for (var i = 0; i < slots.Length; i++)
        {
            // A serialized slot wins; a null or absent entry falls back to a search by
            // ModuleSlots.TransformName(i).
            var serialized = serializedSlots != null && i < serializedSlots.Length ? serializedSlots[i] : null;
            slots[i] = serialized != null ? serialized : FindDeep(drone, ModuleSlots.TransformName(i));
        }
    }

    internal void Apply(ulong packed)
    {
        for (var slot = 0; slot < slots.Length; slot++)
        {
            // Slots with no look count as empty, so anything shown there is removed.
            var module = ModuleSlots.HasLook(slot) ? DroneModuleLayout.UnpackSlot(packed, slot) : null;
            // Unchanged slots are skipped; if only slot 2 changes, only slot 2 is destroyed and
            // rebuilt.
            if (module == shownModules[slot]) continue;
            Hide(slot);
            // Recorded even when Show returns null, so a slot that can't be shown isn't retried
            // until its module changes.
            shownModules[slot] = module;
            if (module != null) shown[slot] = Show(module, slot);
        }
    }

    internal Transform? SlotTransform(int slot) => ModuleSlots.IsValid(slot) ? slots[slot] : null;

    internal GameObject? ShownIn(int slot) => ModuleSlots.IsValid(slot) ? shown[slot] : null;

    /// <summary>
    /// Returns the first slot holding this module that has a live object.
    /// </summary>
    internal GameObject? ShownFor(ModuleDefinition module)
    {
        for (var i = 0; i < shownModules.Length; i++)
            if (shownModules[i] == module && shown[i] != null) return shown[i];
        return null;
    }

    public void Dispose()
    {
        for (var i = 0; i < slots.Length; i++)
        {
            Hide(i);
            shownModules[i] = null;
        }
    }

    private void Hide(int slot)
    {
        var old = shown[slot];
        if (old != null) Object.Destroy(old);
        shown[slot] = null;
    }

    private GameObject? Show(ModuleDefinition module, int slot)
    {
        var parent = slots[slot];
        if (parent == null)
        {
            // One warning per instance, whichever slot is missing first.
            if (!warnedMissingSlots)
            {
                warnedMissingSlots = true;
                Plugin.Logger.LogWarning($"The drone prefab has no '{ModuleSlots.TransformName(slot)}' transform, modules aren't shown there.");
            }
            return null;
        }

        var look = FindPrefab(module);
        // A prefab containing a NetworkObject anywhere in it is refused, and nothing is shown in
        // that slot.
        if (look != null && look.GetComponentInChildren<NetworkObject>(true) != null)
        {
            Plugin.Logger.LogError($"The look of module '{module.Id}' contains a NetworkObject, it isn't shown.");
            return null;
        }

        var instance = look != null ? Object.Instantiate(look, parent, false) : CreatePlaceholder(parent);
        if (instance == null) return null;
        instance.name = "Module " + module.Id;

        // The look doesn't collide, and everything in it takes the layer of its slot.
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
        {
            // Destroy is deferred to the end of the frame, so disabling first stops collisions
            // right away.
            collider.enabled = false;
            Object.Destroy(collider);
        }
        foreach (var transform in instance.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = parent.gameObject.layer;
        return instance;
    }

    private GameObject? FindPrefab(ModuleDefinition module)
    {
        foreach (var entry in entries)
            if (entry != null && entry.prefab != null && string.Equals(entry.id, module.Id, System.StringComparison.OrdinalIgnoreCase))
                return entry.prefab;
        return null;
    }

    private GameObject? CreatePlaceholder(Transform parent)
    {
        // There's nothing to put on the drone without a prefab.
        return null;
    }

    private static Transform? FindDeep(Transform root, string name)
    {
        // An empty name means there is no transform to look for, so nothing is matched.
        if (name.Length == 0) return null;
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.name == name) return transform;
        return null;
    }
}
