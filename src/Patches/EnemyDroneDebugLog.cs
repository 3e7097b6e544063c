/*
 * Provides enemy debug logging entry points; because of the Conditional attribute, calls to them
 * exist only in builds that define DEBUG.
 */
using System.Collections.Generic;
using System.Diagnostics;
using LCDrone.Drone;
using UnityEngine;

namespace LCDrone.Patches;

// Debug-only enemy logging; calls are compiled out of release builds.
internal static class EnemyDroneDebugLog
{
    private static readonly Dictionary<(ulong Enemy, string Topic), float> lastThrottled
        = new();

    [Conditional("DEBUG")]
    internal static void Log(EnemyAI enemy, DroneController drone, string message)
    {
    }

    [Conditional("DEBUG")]
    internal static void LogThrottled(
        EnemyAI enemy,
        DroneController drone,
        string topic,
        string message,
        float interval = 3f)
    {
        // Throttles per enemy network id and topic. For example, with an interval of 3, a last
        // entry at 10.0 and a call at 12.0, it returns early; a call at 13.5 records 13.5.
        var now = Time.realtimeSinceStartup;
        var key = (enemy.NetworkObjectId, topic);
        if (lastThrottled.TryGetValue(key, out var last) && now - last < interval)
        {
            return;
        }

        lastThrottled[key] = now;
    }

    [Conditional("DEBUG")]
    internal static void Log(EnemyAI enemy, string message)
    {
    }
}
