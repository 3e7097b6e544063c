/*
 * Calls to both overloads are compiled out unless the DEBUG symbol is defined, and their bodies
 * are empty.
 */
using System.Diagnostics;
using LCDrone.Drone;

namespace LCDrone.Patches;

internal static class EnemyDroneDebugLog
{
    [Conditional("DEBUG")]
    internal static void Log(EnemyAI enemy, DroneController drone, string message)
    {
    }

    [Conditional("DEBUG")]
    internal static void Log(EnemyAI enemy, string message)
    {
    }
}
