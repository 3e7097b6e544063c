/*
 * Update is called once per frame and manages a LineRenderer child that it builds under the
 * current tow visual. That child is torn down when the visual changes or on Dispose. A hook, when
 * given, takes priority; otherwise the towed item's top centre is measured once into the item's
 * local space and followed from then on. The plug is turned so its socket faces the winch, and the
 * cable sags less as tow tension rises. With nothing to attach to, the plug returns to its saved
 * rest pose and the cable is hidden.
 */
using System;
using LCDrone.Cargo;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LCDrone.Drone;

// A cable reeled out from the tow module's winch, with its magnetic plug
// on the end. The module's look carries two named anchors: the winch
// ledge's edge (CableExit) and the plug itself (MagneticPlug, the
// magnet's centre). The cable hangs between them, and the plug tilts
// onto whatever the drone is towing.
internal sealed class DroneTowCable : IDisposable
{
    private const string CableExitName = "CableExit";
    private const string PlugName = "MagneticPlug";
    private const string SocketName = "CableSocket";

    private const int Points = 14;
    private const float Width = 0.025f;

    // At full tension the cable hangs straight.
    private const float MaxSag = 0.18f;

    private readonly Material material;
    private GameObject visual;
    private Transform cableExit;
    private Transform plug;
    private Transform socket;
    /// <summary>
    /// Rest pose of the plug, restored whenever there is nothing to attach to.
    /// </summary>
    private Vector3 plugLocalPosition;
    private Quaternion plugLocalRotation;
    private LineRenderer line;
    private GrabbableObject target;
    private Vector3 targetLocalPoint;
    private Transform hook;
    /// <summary>
    /// Reused every frame, so drawing allocates no new array.
    /// </summary>
    private readonly Vector3[] positions = new Vector3[Points];

    internal DroneTowCable(Material material)
    {
        this.material = material;
    }

    // Per-frame: (re)builds the cable onto the module's look when it
    // changes, hangs the plug on the hook or on the towed item at its top
    // centre and stretches the cable across.
    internal void Update(GameObject towVisual, CargoAnchors anchors, Transform towedHook = null)
    {
        if (!ReferenceEquals(towVisual, visual)) Rebuild(towVisual);
        if (plug == null || cableExit == null || line == null) return;

        // A destroyed hook compares equal to null in Unity but is still a reference. Turning it
        // into a real null lets the ReferenceEquals test below treat it as no hook.
        if (towedHook == null) towedHook = null;

        if (!ReferenceEquals(towedHook, hook))
        {
            hook = towedHook;

            SetTarget(null);
        }

        // The hook wins over a towed item. With a hook but no anchors, the code falls through and
        // hides the cable.
        if (hook != null && anchors != null)
        {
            line.enabled = true;
            PlaceOn(hook.position, anchors.TowTension);
            return;
        }

        GrabbableObject item = anchors?.Towed;
        if (item == null) item = null;

        // A new item re-measures its top point, and a target destroyed since the last frame also
        // counts as a change.
        if (!ReferenceEquals(item, target) || (target == null && target is not null)) SetTarget(item);

        if (target == null || anchors == null)
        {
            line.enabled = false;
            return;
        }

        PlaceOn(target.transform.TransformPoint(targetLocalPoint), anchors.TowTension);
    }

    private void PlaceOn(Vector3 attachPoint, float tension)
    {
        if (plug == null || cableExit == null) return;

        Vector3 reel = cableExit.position - attachPoint;
        // FromToRotation first turns the socket direction onto +Z, then LookRotation turns +Z
        // along the cable towards the exit, so the socket faces the winch. When the cable length
        // is near zero, the plug points up instead.
        plug.rotation = Quaternion.LookRotation(
                reel.sqrMagnitude > 1e-6f ? reel.normalized : Vector3.up,
                Vector3.up) * Quaternion.FromToRotation(SocketLocalDirection(), Vector3.forward);
        plug.position = attachPoint;

        DrawCable(cableExit.position, socket != null ? socket.position : plug.position, tension);
    }

    public void Dispose() => Rebuild(null);

    // ---------------- Building ----------------

    private void Rebuild(GameObject towVisual)
    {
        // The old target is dropped while plug still refers to the old look, so its rest pose is
        // restored before the references are cleared.
        SetTarget(null);
        hook = null;
        if (line != null) Object.Destroy(line.gameObject);
        line = null;

        visual = towVisual;
        cableExit = plug = socket = null;

        if (towVisual == null) return;

        cableExit = FindDeep(towVisual.transform, CableExitName);
        plug = FindDeep(towVisual.transform, PlugName);

        // visual is already recorded at this point. A look without the anchors therefore warns
        // once, and Update then returns early each frame instead of rebuilding.
        if (plug == null || cableExit == null)
        {
            Plugin.Logger.LogWarning(
                $"The tow module's look has no '{CableExitName}' or '{PlugName}': no tow cable.");
            plug = null;
            return;
        }

        socket = FindDeep(plug, SocketName);
        plugLocalPosition = plug.localPosition;
        plugLocalRotation = plug.localRotation;

        var wire = new GameObject("TowCable");
        // Parenting to the look means the wire goes away with it. The layer is copied so the same
        // cameras draw it.
        wire.transform.SetParent(towVisual.transform, false);

        wire.layer = towVisual.layer;
        line = wire.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = Points;
        line.widthMultiplier = Width;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        if (material != null)
        {
            line.sharedMaterial = material;
        }
        else
        {
            // With no material given, the cable borrows the material of the first MeshRenderer
            // found in the look, inactive children included.
            MeshRenderer child = towVisual.GetComponentInChildren<MeshRenderer>(true);
            if (child != null) line.sharedMaterial = child.sharedMaterial;
        }

        line.enabled = false;
    }

    private void SetTarget(GrabbableObject item)
    {
        target = item;
        if (plug == null) return;

        if (item == null)
        {
            plug.localPosition = plugLocalPosition;
            plug.localRotation = plugLocalRotation;
            if (line != null) line.enabled = false;
            return;
        }

        // Stored in the item's local space so the plug follows the item as it moves and turns.
        targetLocalPoint = item.transform.InverseTransformPoint(TopOf(item));
        if (line != null) line.enabled = true;
    }

    private static Vector3 TopOf(GrabbableObject item)
    {
        if (item is RagdollGrabbableObject)
        {
            // A ragdoll body's renderer bounds don't follow the body, so
            // the body's own position is used instead.
            return item.transform.position;
        }

        // Takes the union of the bounds of every enabled, non-particle renderer. For a union box
        // centred at (1, 0.5, 2) with max y of 1, the top centre is (1, 1, 2).
        bool found = false;
        Bounds bounds = default;
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            if (found) bounds.Encapsulate(r.bounds);
            else
            {
                bounds = r.bounds;
                found = true;
            }
        }

        return !found
            ? item.transform.position
            : new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    // The socket's offset from the plug in the plug's own frame. Falls
    // back to +Z for a socket at the plug's centre (it has no direction to
    // give).
    private Vector3 SocketLocalDirection()
    {
        if (socket == null || plug == null || socket.localPosition.sqrMagnitude < 1e-8f)
        {
            return Vector3.forward;
        }

        return socket.localPosition.normalized;
    }

    private void DrawCable(Vector3 from, Vector3 to, float tension)
    {
        if (line == null) return;

        // Slack parabola: it dips by `sag` at the midpoint and meets its
        // endpoints exactly, whatever the tension.
        float sag = MaxSag * (1f - Mathf.Clamp01(tension));
        for (int i = 0; i < Points; i++)
        {
            float t = i / (float)(Points - 1);
            // The dip factor 4t(1-t) reaches 1 only at t = 0.5. With 14 points the nearest sample
            // is t = 6/13, which gets 168/169 of the sag.
            positions[i] = Vector3.Lerp(from, to, t) + Vector3.down * (sag * 4f * t * (1f - t));
        }

        line.SetPositions(positions);
    }

    private static Transform FindDeep(Transform root, string name)
    {
        // The search is depth-first and includes the root; the first matching name wins.
        if (root.name == name) return root;

        foreach (Transform child in root)
        {
            Transform hit = FindDeep(child, name);
            if (hit != null) return hit;
        }

        return null;
    }
}
