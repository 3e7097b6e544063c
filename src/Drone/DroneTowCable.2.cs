using System.Linq;
using LCDrone.Cargo;
using UnityEngine;

namespace LCDrone.Drone
{
    // The cable between the tow module and the item behind it — a visual only:
    // it starts at the look's CableExit and ends at its MagneticPlug, which is
    // moved onto the item. The item itself is handled elsewhere; this only draws
    // the line.
    internal sealed class DroneTowCable : System.IDisposable
    {
        // The names the looks use. A look without them means "no cable".
        private const string CableExitName = "CableExit";
        private const string PlugName = "MagneticPlug";
        private const string SocketName = "CableSocket";

        /// <summary>
        /// 14 points make 13 segments.
        /// </summary>
        private const int Points = 14;
        private const float Width = 0.025f;
        // The deepest sag of a slack cable; a taut one does not sag.
        private const float MaxSag = 0.18f;

        /// <summary>
        /// When null, the look's first MeshRenderer material is used.
        /// </summary>
        private readonly Material? material;

        // What the cable was built for.
        private GameObject visual;
        private Transform cableExit;
        private Transform plug;

        // The plug's own pose in the look, restored when nothing is towed.
        private Vector3 plugLocalPosition;
        private Quaternion plugLocalRotation;
        private Transform socket;

        private LineRenderer line;
        private GrabbableObject target;
        private Vector3 targetLocalPoint;

        // When set, the cable ends here instead of on the towed item.
        private Transform hook;

        private readonly Vector3[] positions = new Vector3[Points];

        internal DroneTowCable(Material material)
        {
            this.material = material;
        }

        // Called every frame by the owner. `anchors.Towed` is null while nothing
        // is towed; the cable then just goes away.
        internal void Update(
            GameObject towVisual,
            CargoAnchors anchors,
            Transform towedHook = null)
        {
            // Compared by reference, so any new look, or null, rebuilds the cable.
            if (!ReferenceEquals(towVisual, visual)) Rebuild(towVisual);
            // A look without the named parts draws nothing.
            if (plug == null || cableExit == null || line == null) return;

            // Unity's == is true for a destroyed hook, so this turns it into a real null before
            // the reference check.
            if (towedHook == null) towedHook = null;
            // A new hook drops the item target first, which puts the plug back in its rest pose.
            if (!ReferenceEquals(towedHook, this.hook))
            {
                hook = towedHook;
                SetTarget(null);
            }
            // A hook takes priority over the towed item.
            if (hook != null && anchors != null)
            {
                line.enabled = true;
                PlaceOn(hook.position, anchors.TowTension);
                return;
            }

            GrabbableObject? towed = anchors?.Towed;
            // A destroyed item counts as none.
            if (towed == null) towed = null;
            // The second half catches a target destroyed since the last frame, which is null to
            // Unity but not by reference.
            if (!ReferenceEquals(towed, target) || target == null && !ReferenceEquals(target, null))
            {
                SetTarget(towed);
            }

            // Without anchors there is no tension, so the line is hidden.
            if (target == null || anchors == null)
            {
                if (line != null) line.enabled = false;
                return;
            }
            PlaceOn(target.transform.TransformPoint(targetLocalPoint), anchors.TowTension);
        }

        // Puts the plug on `attachPoint`, aimed back at the cable's exit, and
        // draws the cable to it.
        private void PlaceOn(Vector3 attachPoint, float tension)
        {
            if (plug == null || cableExit == null) return;

            // Points from the attach point back to the exit. A near-zero length falls back to up.
            Vector3 toTarget = cableExit.position - attachPoint;
            // The plug faces the exit, then turns so its socket side, not its forward, points that
            // way.
            plug.rotation = Quaternion.LookRotation(
                toTarget.sqrMagnitude > 0.000001f ? toTarget.normalized : Vector3.up,
                Vector3.up) * Quaternion.FromToRotation(SocketLocalDirection(), Vector3.forward);
            plug.position = attachPoint;

            // The cable ends at the socket when there is one, otherwise at the plug.
            DrawCable(cableExit.position, socket != null ? socket.position : plug.position, tension);
        }

        public void Dispose()
        {
            Rebuild(null);
        }

        private void Rebuild(GameObject towVisual)
        {
            // Runs while plug is still set, so the old plug goes back to its rest pose before it
            // is dropped.
            SetTarget(null);
            hook = null;
            // Destroys only the line object this class made, never the look.
            if (line != null) Object.Destroy(line.gameObject);
            line = null;

            visual = towVisual;
            socket = null;
            cableExit = plug = null;
            if (towVisual == null) return;

            cableExit = FindDeep(towVisual.transform, CableExitName);
            plug = FindDeep(towVisual.transform, PlugName);
            if (plug == null || cableExit == null)
            {
                Plugin.Logger.LogWarning($"The tow module's look has no '{CableExitName}' or '{PlugName}': no tow cable.");
                // Plug is cleared so Update returns early for this look.
                plug = null;
                return;
            }

            socket = FindDeep(plug, SocketName);
            // Taken before the plug is ever moved, so it is the look's own rest pose.
            plugLocalPosition = plug.localPosition;
            plugLocalRotation = plug.localRotation;

            var renderer = new GameObject("TowCable");
            // Parented to the look so it goes away with it. World-space points keep the parent's
            // motion out of the positions.
            renderer.transform.SetParent(towVisual.transform, false);
            renderer.layer = towVisual.layer;
            line = renderer.AddComponent<LineRenderer>();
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
                // The look's own material when none was given.
                MeshRenderer body = towVisual.GetComponentInChildren<MeshRenderer>(true);
                if (body != null) line.sharedMaterial = body.sharedMaterial;
            }
            // Hidden until there is a hook or a target.
            line.enabled = false;
        }

        private void SetTarget(GrabbableObject item)
        {
            // The attach point is kept in the item's local space, so the cable follows the item as
            // it moves and turns.
            target = item;
            // Without a plug only the target is stored.
            if (plug == null) return;
            if (item == null)
            {
                // Back to the look's own pose.
                plug.localPosition = plugLocalPosition;
                plug.localRotation = plugLocalRotation;
                if (line != null) line.enabled = false;
                return;
            }

            // The topmost surface of the item, from its renderer bounds.
            targetLocalPoint = item.transform.InverseTransformPoint(TopOf(item));
            if (line != null) line.enabled = true;
        }

        private static Vector3 TopOf(GrabbableObject item)
        {
            // A ragdoll is hooked at its own position.
            if (item is RagdollGrabbableObject) return item.transform.position;

            bool seen = false;
            Bounds bounds = default;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>())
            {
                // Disabled and particle renderers are left out so effects don't raise the top.
                if (!renderer.enabled || renderer is ParticleSystemRenderer) continue;
                if (seen) bounds.Encapsulate(renderer.bounds);
                else { bounds = renderer.bounds; seen = true; }
            }
            // An item with no usable renderer is hooked at its pivot.
            if (!seen) return item.transform.position;
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        // The direction from the plug to its socket, along which the cable
        // leaves the plug; forward when there is no socket.
        private Vector3 SocketLocalDirection()
        {
            // A socket at the plug's origin gives no direction.
            if (socket == null || plug == null || socket.localPosition.sqrMagnitude < 0.00000001f)
            {
                return Vector3.forward;
            }
            return socket.localPosition.normalized;
        }

        private void DrawCable(Vector3 from, Vector3 to, float tension)
        {
            if (line == null) return;

            // Close to full tension the line is taut and barely sags.
            float sag = MaxSag * (1f - Mathf.Clamp01(tension));
            // Each point drops by sag·4t(1−t), which is 0 at both ends and 1 at t = 0.5. With 14
            // points no point lands on t = 0.5, e.g. t = 6/13 gives ≈0.994. At tension 0.5, sag is
            // 0.09, so the middle hangs ≈0.089 below the straight line.
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // Straight line plus a parabola: zero at both ends, deepest in
                // the middle.
                positions[i] = Vector3.Lerp(from, to, t) +
                    Vector3.down * (sag * 4f * t * (1f - t));
            }
            line.SetPositions(positions);
        }

        // Depth-first search by name, the root included.
        private static Transform FindDeep(Transform root, string name)
        {
            // The root itself is checked first, then each child's subtree in order.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
