/*
 * Accumulates a 2D pan offset from held input at a fixed speed and turns it into a horizontal
 * world translation along a camera's own right and up axes.
 */
using UnityEngine;

namespace LCDrone.Mapping;

/// <summary>
/// Per-operator monitor-view panning: a screen-space offset applied to a map
/// camera's position.
/// <para>
/// This is a view-only override that doesn't affect the target, selection, or
/// movement.
/// </para>
/// </summary>
internal sealed class MonitorPan
{
    /// <summary>
    /// Pan speed in world units per second of held input.
    /// </summary>
    private const float Speed = 16f;

    private Vector2 offset;

    /// <summary>True while the camera is displaced from its centred position.</summary>
    internal bool IsPanned => offset != Vector2.zero;

    /// <param name="deltaTime">Frame time in seconds.</param>
    internal void Move(Vector2 direction, float deltaTime)
    {
        // Normalising makes diagonal input pan as fast as straight input, and a zero direction
        // adds nothing. For example, direction (1,1) over 0.5 s adds about (5.66, 5.66), which is
        // 8 units in total.
        offset += direction.normalized * (Speed * deltaTime);
    }

    internal void Reset()
    {
        offset = Vector2.zero;
    }

    /// <summary>World-space translation for the pan, along the camera's right and up, flattened onto the horizontal plane.</summary>
    internal Vector3 WorldOffset(Transform camera)
    {
        Vector3 offsetWorld = camera.right * offset.x + camera.up * offset.y;
        // Removing the vertical part keeps the pan at a constant height, even when the camera's up
        // axis is tilted.
        return Vector3.ProjectOnPlane(offsetWorld, Vector3.up);
    }
}
