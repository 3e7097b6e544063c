/*
 * Builds, on first use, a copy of a player's beamUpParticle as a child of the drone. It reshapes
 * the copy into a box emitter that fits the drone's model in drone space. Each system's original
 * loop flag is recorded when the copy is made. PlayStart restores those flags and PlayArrival
 * turns looping off, and OnArrived stops a still-looping root. When no beam source or model mesh
 * is found, both plays do nothing. Dispose destroys the copy, and the next play builds it again.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace LCDrone.Drone
{
    // The teleport beam: a clone of the game's own beamUpParticle, shaped as a
    // box around the drone's model. Sending and receiving share the same visual.
    internal sealed class DroneTeleportEffect : IDisposable
    {
        private readonly Transform drone;
        /// <summary>
        /// Root system of the copy; null until built and again after Dispose.
        /// </summary>
        private ParticleSystem? particles;
        /// <summary>
        /// Parallel to loops: entry i of each refers to the same system.
        /// </summary>
        private ParticleSystem[] systems = Array.Empty<ParticleSystem>();
        private bool[] loops = Array.Empty<bool>();

        internal DroneTeleportEffect(Transform drone)
        {
            this.drone = drone;
        }

        internal void PlayStart()
        {
            ParticleSystem? effect = GetOrCreate();
            if (effect == null) return;
            // Restores each system's original loop flag, so a looping source keeps emitting until
            // OnArrived or the next play.
            SetLooping(false);
            // Clearing before Play removes particles left from an earlier run.
            effect.Clear(withChildren: true);
            effect.Play(withChildren: true);
        }

        internal void PlayArrival()
        {
            ParticleSystem? effect = GetOrCreate();
            if (effect == null) return;
            // A looping source plays one cycle only, so the arrival stops emitting by itself. Live
            // particles finish on their own.
            SetLooping(true);
            effect.Clear(withChildren: true);
            effect.Play(withChildren: true);
        }

        private void SetLooping(bool arrival)
        {
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.MainModule main = systems[i].main;
                // A source that loops stays looping for the start and stops looping for arrival. A
                // non-looping source is off in both cases.
                main.loop = !arrival && loops[i];
            }
        }

        internal void OnArrived()
        {
            // Checks the root's flag only. After PlayArrival it is false, so this does nothing.
            if (particles != null && particles.main.loop)
            {
                // Stops new particles but leaves live ones to finish.
                particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        public void Dispose()
        {
            if (particles != null)
            {
                UnityEngine.Object.Destroy(particles.gameObject);
            }
            particles = null;
        }

        private ParticleSystem? GetOrCreate()
        {
            // Cached after the first successful build.
            if (particles != null) return particles;
            ParticleSystem source = FindPlayerBeamUpParticle();
            // Failures return null without caching, so a later call tries again.
            if (source == null || drone == null) return null;

            Transform model = drone.Find("Model");
            MeshFilter modelMesh = model != null ? model.GetComponentInChildren<MeshFilter>(true) : null;
            if (modelMesh == null || modelMesh.sharedMesh == null) return null;

            // Parented to the drone with worldPositionStays false.
            GameObject effect = UnityEngine.Object.Instantiate(source.gameObject, drone, false);
            effect.name = "LCDrone Teleport Beam";

            foreach (Transform child in effect.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = drone.gameObject.layer;
            }

            particles = effect.GetComponent<ParticleSystem>();
            // A copy without a root ParticleSystem is discarded.
            if (particles == null)
            {
                UnityEngine.Object.Destroy(effect);
                return null;
            }
            systems = effect.GetComponentsInChildren<ParticleSystem>(true);
            // Taken before any flag is changed, so these are the source's own values.
            loops = new bool[systems.Length];
            for (int i = 0; i < systems.Length; i++)
                loops[i] = systems[i].main.loop;

            // Stops and clears the copy at once, so it shows nothing until a play call.
            particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // An identity local transform makes the emitter's space equal the drone's space, which
            // the box below assumes.
            effect.transform.localPosition = Vector3.zero;
            effect.transform.localRotation = Quaternion.identity;
            effect.transform.localScale = Vector3.one;

            // The model's mesh bounds, taken corner by corner into the drone's space.
            Bounds meshBounds = modelMesh.sharedMesh.bounds;
            // Maps points from mesh space into drone space through world space.
            Matrix4x4 meshToDrone = drone.worldToLocalMatrix * modelMesh.transform.localToWorldMatrix;
            // Starts with a zero-size box at the mapped center; the loop grows it to cover the
            // eight mapped corners.
            Bounds box = new Bounds(meshToDrone.MultiplyPoint3x4(meshBounds.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z. For example, corner 5
                // (binary 101) gives (+x, -y, +z).
                Vector3 offset = Vector3.Scale(meshBounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f));
                // A rotated mesh still yields an axis-aligned box around its rotated corners.
                box.Encapsulate(meshToDrone.MultiplyPoint3x4(meshBounds.center + offset));
            }

            ParticleSystem.ShapeModule shape = particles.shape;
            // Clears every mesh source so the emitter uses the plain box.
            shape.skinnedMeshRenderer = null;
            shape.meshRenderer = null;
            shape.mesh = null;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Center and size are in drone space, which matches the emitter after the reset above.
            shape.position = box.center;
            shape.rotation = Vector3.zero;
            shape.scale = box.size;

            effect.SetActive(true);
            return particles;
        }

        private static ParticleSystem FindPlayerBeamUpParticle()
        {
            // Uses the first player slot that has a beamUpParticle.
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return null;
            foreach (PlayerControllerB player in players)
            {
                if (player != null && player.beamUpParticle != null) return player.beamUpParticle;
            }
            return null;
        }
    }
}
