namespace LCDrone.Core.Hull
{
    /// <summary>
    /// How much hull damage things do to a drone, whoever deals it.
    /// </summary>
    public static class DroneDamage
    {
        /// <summary>A Thumper's hit.</summary>
        public const int Thumper = 2;

        /// <summary>A MouthDog's bite.</summary>
        public const int MouthDog = 4;

        /// <summary>The Barber's cut.</summary>
        public const int Barber = 3;

        /// <summary>The Nutcracker's shot.</summary>
        public const int NutcrackerShot = 5;

        /// <summary>A Snare Flea bite.</summary>
        public const int SnareFlea = 1;

        /// <summary>The Circuit Bees' sting.</summary>
        public const int CircuitBees = 1;

        /// <summary>Landmine and turret blasts.</summary>
        public const int Explosion = 10;

        /// <summary>Melee hits.</summary>
        public const int Melee = 2;

        /// <summary>A shotgun blast at close range.</summary>
        public const int ShotgunClose = 10;

        /// <summary>A shotgun blast at medium range.</summary>
        public const int ShotgunMedium = 4;

        /// <summary>A shotgun blast far out but still a hit.</summary>
        public const int ShotgunFar = 2;

        /// <summary>
        /// Degrees off the shot's direction within which a drone still counts as hit; an angle
        /// at or over this is a miss.
        /// </summary>
        public const float ShotgunConeAngle = 30f;

        /// <summary>True within the shotgun's cone.</summary>
        public static bool IsInShotgunCone(float angle) => angle < ShotgunConeAngle;

        /// <summary>
        /// The force a shotgun blast carries at <paramref name="distance"/> meters out.
        /// </summary>
        public static int ShotgunForceAt(float distance)
        {
            // Bands use strict less-than: 3.69 m gives force 5, exactly 3.7 m gives 3, and 6 m or
            // more gives 2.
            if (distance < 3.7f)
                return 5;
            if (distance < 6f)
                return 3;
            return 2;
        }

        /// <summary>
        /// The hull damage a shotgun blast stands for, read back off its force.
        /// </summary>
        public static int ShotgunFromForce(int force)
        {
            // Reads the force bands back: 5 maps to ShotgunClose (10), 3 to ShotgunMedium (4) and
            // 2 to ShotgunFar (2). A force over 5 also counts as close, and 4 counts as medium.
            if (force >= 5)
                return ShotgunClose;
            if (force >= 3)
                return ShotgunMedium;
            // Force 1 still counts as a far hit; zero or negative force does no damage.
            return force <= 0 ? 0 : ShotgunFar;
        }
    }
}
