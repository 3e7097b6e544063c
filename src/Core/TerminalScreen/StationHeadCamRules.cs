/*
 * Picks which head-cam feed, if any, a station shows for a drone, a player or a radar object;
 * being in orbit turns each of them off.
 */
namespace LCDrone.Core.TerminalScreen
{
    /// <summary>Which head-cam feed a station shows for a drone, a player or a radar object.</summary>
    public static class StationHeadCamRules
    {
        public static StationHeadCamView ForDrone(bool inOrbit, bool onShipOrDocked)
        {
            return inOrbit || onShipOrDocked
                ? StationHeadCamView.Off
                : StationHeadCamView.DroneNose;
        }

        public static StationHeadCamView ForPlayer(
            bool inOrbit, bool isLocalPlayer, bool isControlled, bool isDead, bool hasHead, bool inCaves)
        {
            // Caves and a missing head also give no feed, and these checks come before death, so a
            // dead player's head shows only outside caves with a head present.
            if (inOrbit || inCaves || !hasHead)
                return StationHeadCamView.Off;
            if (isDead)
                return StationHeadCamView.PlayerHead;
            // A live local player never gets their own head feed; another live player shows only
            // when isControlled is set.
            if (!isLocalPlayer)
                return isControlled ? StationHeadCamView.PlayerHead : StationHeadCamView.Off;
            return StationHeadCamView.Off;
        }

        public static StationHeadCamView ForRadarObject(bool inOrbit)
            => inOrbit ? StationHeadCamView.Off : StationHeadCamView.RadarObject;
    }
}
