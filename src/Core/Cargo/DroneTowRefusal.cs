using Unity.Collections;
using Unity.Netcode;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Why a tow drone won't pick up another drone.
/// </summary>
public enum DroneTowRefusal
{
    /// <summary>
    /// None is the default, so an unset refusal means the drone can be towed.
    /// </summary>
    None,
    NotFound,
    NotDisabled,
    TowedByOther,
    OnShip,
}
