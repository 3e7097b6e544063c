using System;
using System.Collections.Generic;
using System.Globalization;

namespace LCDrone.Core.Mapping
{
    // Hashes a map's outside points. FNV-1a, full 64 bits, rendered as 16 lower-case
    // hex digits. Not cryptographic; we only need a map to know it's the same one.
    //
    // Rounded to 0.1 unit so slightly different positions of the same point still match.
    //
    // Order counts: targets are hashed in the order given.
    public static class MapFingerprint
    {
        public static string ToHex(ulong fingerprint)
        {
            // Always 16 digits, zero-padded, so the text form has a fixed width.
            return fingerprint.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty sequence gives the offset basis, not 0.
        /// </summary>
        public static ulong Outside(
            IEnumerable<(string Kind, int Number, Vec3? Point)> targets)
        {
            if (targets == null)
            {
                throw new ArgumentNullException("targets");
            }
            var builder = new Fnv1a64();
            foreach (var target in targets)
            {
                // A null kind hashes the same as "".
                builder.Add(target.Kind ?? "");
                builder.Add(target.Number);
                if (target.Point.HasValue)
                {
                    Vec3 point = target.Point.Value;
                    // The 1 or 0 flag keeps a missing point from hashing like a point with other
                    // numbers.
                    builder.Add(1);
                    builder.Add(Fnv1a64.RoundToDecimeter(point.X));
                    builder.Add(Fnv1a64.RoundToDecimeter(point.Y));
                    builder.Add(Fnv1a64.RoundToDecimeter(point.Z));
                }
                else
                {
                    builder.Add(0);
                }
            }
            return builder.Value;
        }
    }
}
