/*
 * Declares what a drone offers its parts: its id, log output, and lookup of modules by type.
 */
using LCDrone.Core.Modules;

namespace LCDrone.Core;

public interface IDroneContext
{
    int DroneId { get; }
    void Log(string message);
    void LogError(string message);
    T GetModule<T>() where T : DroneModule;
}
