using UnityEngine;

namespace LCDrone.Drone
{
    /// Retro status panel wired into the bay walls: one bay status LED and five reset
    /// charge lenses per drone. The renderer slots are cached, and materials only get
    /// written when they change.
    public class DockDisplay : MonoBehaviour
    {
        /// <summary>
        /// The lens slot for a bay and segment is bay * Segments + segment. For example, bay index
        /// 2 and segment index 3 give slot 13.
        /// </summary>
        public const int Bays = 4;
        public const int Segments = 5;

        /// The bay drones are polled a few times a second.
        private const float RefreshInterval = 0.25f;

        [SerializeField]
        private Renderer[] statusLeds = null!;

        [SerializeField]
        private Renderer[] chargeLenses = null!;

        [SerializeField]
        private Material lensOff = null!;

        [SerializeField]
        private Material chargeLit = null!;

        [SerializeField]
        private Material statusGreen = null!;

        [SerializeField]
        private Material statusAmber = null!;

        private float nextRefresh;

        private void Awake()
        {
            // Complete serialized slots are kept; otherwise they're resolved from the hierarchy.
            if (statusLeds == null || statusLeds.Length != Bays || chargeLenses == null || chargeLenses.Length != Bays * Segments)
            {
                FindRenderers();
            }
        }

        private void Update()
        {
            if (Time.time < nextRefresh)
            {
                return;
            }

            // Bays are refreshed at most every 0.25 s of game time.
            nextRefresh = Time.time + RefreshInterval;
            for (var bay = 0; bay < Bays; bay++)
            {
                // The registry is keyed from 1, while the panel slots count from 0.
                DroneRegistry.TryGet(bay + 1, out var drone);
                ShowBay(bay, drone);
            }
        }

        private void ShowBay(int bay, DroneController? drone)
        {
            var docked = drone != null && drone.IsDocked;
            // The LED is off unless a drone is docked; a docked drone shows amber when disabled
            // and green otherwise.
            var status = !docked ? lensOff : drone!.IsDisabled ? statusAmber : statusGreen;
            SetMaterial(statusLeds, bay, status);

            // Lit lenses are capped by the drone's maximum and by the five segments. For example,
            // 7 charges with a maximum of 10 light 5, and negative charges light none.
            var charges = drone == null ? 0 : Mathf.Clamp(drone.ResetCharges, 0, Mathf.Min(drone.MaxResetCharges, Segments));
            for (var segment = 0; segment < Segments; segment++)
            {
                SetMaterial(chargeLenses, bay * Segments + segment, segment < charges ? chargeLit : lensOff);
            }
        }

        private static void SetMaterial(Renderer[] renderers, int index, Material material)
        {
            // A missing array, slot or material is skipped without error.
            if (renderers == null || index >= renderers.Length || material == null)
            {
                return;
            }

            var renderer = renderers[index];
            // Writing only on change avoids reassigning every refresh, and sharedMaterial creates
            // no per-renderer material copy.
            if (renderer != null && renderer.sharedMaterial != material)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// Resolves the renderer slots from the hierarchy naming (BayNN / StatusLED +
        /// ResetChargeNN). Slots stay null when anything's missing, so a prefab whose
        /// naming drifts only loses the display, never the scene load.
        private void FindRenderers()
        {
            statusLeds = new Renderer[Bays];
            chargeLenses = new Renderer[Bays * Segments];
            for (var bay = 0; bay < Bays; bay++)
            {
                // Bays are named "Bay01" to "Bay04" and searched anywhere below, inactive children
                // included.
                var bayTransform = FindDeep(transform, $"Bay{bay + 1:00}");
                if (bayTransform == null)
                {
                    continue;
                }

                // A plain name passed to Transform.Find searches only direct children, so the LED
                // and lenses must sit directly under the bay.
                statusLeds[bay] = bayTransform.Find("StatusLED")?.GetComponent<Renderer>();
                for (var segment = 1; segment <= Segments; segment++)
                {
                    chargeLenses[bay * Segments + segment - 1] = bayTransform.Find($"ResetCharge{segment:00}")?.GetComponent<Renderer>();
                }
            }
        }

        private static Transform? FindDeep(Transform parent, string name)
        {
            // The first match in GetComponentsInChildren order wins, and that order includes the
            // parent itself.
            foreach (var child in parent.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }

            return null;
        }
    }
}
