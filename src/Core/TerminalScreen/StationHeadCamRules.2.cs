/*
 * Chooses which head-camera view a station shows for a drone, a player or a radar object from
 * plain state flags; being in orbit turns every view off.
 */
namespace LCDrone.Core.TerminalScreen;

public static class StationHeadCamRules
{
    public static StationHeadCamView ForDrone(bool inOrbit, bool onShipOrDocked)
    {
        if (inOrbit || onShipOrDocked)
        {
            return StationHeadCamView.Off;
        }

        return StationHeadCamView.DroneNose;
    }

    /// <summary>
    /// A player needs a head and must be outside orbit and caves; a dead player's head is shown,
    /// and a living one only when controlled and not the local player.
    /// </summary>
    public static StationHeadCamView ForPlayer(bool inOrbit, bool isLocalPlayer, bool isControlled,
        bool isDead, bool hasHead, bool inCaves)
    {
        if (inOrbit || inCaves || !hasHead)
        {
            return StationHeadCamView.Off;
        }

        if (isDead)
        {
            return StationHeadCamView.PlayerHead;
        }

        if (!isLocalPlayer && isControlled)
        {
            return StationHeadCamView.PlayerHead;
        }

        return StationHeadCamView.Off;
    }

    public static StationHeadCamView ForRadarObject(bool inOrbit)
    {
        if (!inOrbit)
        {
            return StationHeadCamView.RadarObject;
        }

        return StationHeadCamView.Off;
    }
}
