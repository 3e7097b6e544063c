using System.Globalization;

namespace LCDrone.Core.Mapping
{
    // Text of a sign, and whether the host's map matches this client's.
    public static class MapLabelText
    {
        /// <summary>
        /// Number 3 gives "3" for a room and "O3" for an outside point. An entrance is always "E",
        /// whatever its number. Any other kind gives "F3".
        /// </summary>
        public static string Format(MapLabelKind kind, int number)
        {
            string n = number.ToString(CultureInfo.InvariantCulture);
            switch (kind)
            {
                case MapLabelKind.Room:
                    return n;
                case MapLabelKind.OutsidePoint:
                    return "O" + n;
                case MapLabelKind.Entrance:
                    return "E";
                default:
                    return "F" + n;
            }
        }

        // 0 is an unmapped side; nothing to compare against.
        public static bool MatchesHost(ulong hostFingerprint, ulong localFingerprint)
        {
            return hostFingerprint == 0 || localFingerprint == 0 || hostFingerprint == localFingerprint;
        }
    }
}
