/*
 * Plays a teleport particle column on one drone, using the drone's own copy of a player's
 * beamUpParticle. The copy is made lazily on first play. It is cloned under the drone, put on the
 * drone's layer, stopped and cleared, reset to the drone's origin, and given a box emitter fitted
 * to the model mesh's bounds in drone space. PlayStart and PlayArrival restart the column.
 * PlayArrival plays a looping column for one cycle only and OnArrived stops a looping column
 * from emitting, so its particles fade out, and Dispose destroys the copy.
 */
using UnityEngine;

namespace LCDrone.Drone;

/// <summary>
/// The drone's teleport beam.
///
/// This is a per-drone copy of the player controllers' own beamUpParticle, borrowed rather than
/// hand-built so the effect is the one a player gets. Its emitter shape is reshaped to a box
/// around the drone's model mesh.
/// </summary>
internal sealed class DroneTeleportEffect : System.IDisposable
{
    private readonly Transform drone;
    private ParticleSystem particles;
    private ParticleSystem[] systems;
    private bool[] loops;

    internal DroneTeleportEffect(Transform drone) => this.drone = drone;

    /// <summary>Starts the column.</summary>
    internal void PlayStart()
    {
        var effect = GetOrCreate();
        // This is null while no player beam or model mesh exists. Nothing is cached then, so the
        // next call tries again.
        if (effect == null) return;

        SetLooping(false);
        effect.Clear(true);
        effect.Play(true);
    }

    /// <summary>Plays the column once more at arrival, letting a looping one run down.</summary>
    internal void PlayArrival()
    {
        var effect = GetOrCreate();
        if (effect == null) return;

        // A looping system plays one cycle only here, so it stops emitting after arrival.
        SetLooping(true);
        effect.Clear(true);
        effect.Play(true);
    }

    private void SetLooping(bool arrival)
    {
        for (var i = 0; i < this.systems.Length; i++)
        {
            var main = this.systems[i].main;
            main.loop = !arrival && this.loops[i];
        }
    }

    /// <summary>Stops a looping column emitting, leaving its particles to run down.</summary>
    internal void OnArrived()
    {
        if (this.particles != null && this.particles.main.loop)
            this.particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    /// <summary>The drone's own instance goes when the drone goes.</summary>
    public void Dispose()
    {
        if (this.particles != null)
            Object.Destroy(this.particles.gameObject);
        this.particles = null;
    }

    private ParticleSystem GetOrCreate()
    {
        if (this.particles != null) return this.particles;

        var source = FindPlayerBeamUpParticle();
        if (source == null || this.drone == null) return null;

        // Transform.Find with a plain name looks only at direct children, so the model must be a
        // child named Model directly under the drone.
        var modelParent = this.drone.Find("Model");
        var modelMeshFilter = modelParent != null ? modelParent.GetComponentInChildren<MeshFilter>(true) : null;
        if (modelMeshFilter == null || modelMeshFilter.sharedMesh == null)
            return null;

        var instance = Object.Instantiate(source.gameObject, this.drone, false);
        instance.name = "LCDrone Teleport Beam";
        foreach (var transform in instance.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = this.drone.gameObject.layer;

        this.particles = instance.GetComponent<ParticleSystem>();
        if (this.particles == null)
        {
            Object.Destroy(instance);
            return null;
        }

        this.systems = instance.GetComponentsInChildren<ParticleSystem>(true);
        this.loops = new bool[this.systems.Length];
        for (var i = 0; i < this.systems.Length; i++)
            this.loops[i] = this.systems[i].main.loop;

        // The copy is stopped and cleared straight after cloning, so nothing appears until
        // PlayStart or PlayArrival.
        this.particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // The copy rides in the drone's own space.
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale = Vector3.one;

        // The mesh's own bounds, corners through its own transform into the drone's space. A
        // mesh mounted on another transform inside `Model` is covered: matrices compose.
        var bounds = modelMeshFilter.sharedMesh.bounds;
        // Read right to left: mesh space to world space, then world space to drone space.
        var meshToDrone = this.drone.worldToLocalMatrix * modelMeshFilter.transform.localToWorldMatrix;
        // Starting from a zero-size box at the centre and encapsulating all eight transformed
        // corners gives an axis-aligned box around the mesh bounds, even when the mesh is rotated.
        var footprint = new Bounds(meshToDrone.MultiplyPoint3x4(bounds.center), Vector3.zero);
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of the index choose the sign on each axis. Corner 5 (bits 0 and 2)
            // is (+1, -1, +1).
            var sign = new Vector3((corner & 1) != 0 ? 1f : -1f, (corner & 2) != 0 ? 1f : -1f, (corner & 4) != 0 ? 1f : -1f);
            footprint.Encapsulate(meshToDrone.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign)));
        }

        var shape = this.particles.shape;
        shape.skinnedMeshRenderer = null;
        shape.meshRenderer = null;
        // The mesh sources are cleared so the emitter uses the box alone.
        shape.mesh = null;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.position = footprint.center;
        shape.rotation = Vector3.zero;
        shape.scale = footprint.size;

        // The clone keeps the source's active state, so it is switched on here.
        instance.SetActive(true);
        return this.particles;
    }

    /// <summary>Any player's, every player prefab configures the same one.</summary>
    private static ParticleSystem FindPlayerBeamUpParticle()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null) return null;
        foreach (var player in players)
            if (player != null && player.beamUpParticle != null) return player.beamUpParticle;
        return null;
    }
}
