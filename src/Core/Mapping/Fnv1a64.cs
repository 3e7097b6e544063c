using System;

namespace LCDrone.Core.Mapping
{
    // 64-bit FNV-1a, one value at a time. Not cryptographic; this only tells two
    // maps apart. The offset basis and prime are the published constants,
    // <c>14695981039346656037</c> and <c>1099511628211</c>, written out below as
    // hex so they read as the same numbers.
    internal sealed class Fnv1a64
    {
        internal const ulong OffsetBasis = 0xcbf29ce484222325UL; // 14695981039346656037
        private const ulong Prime = 0x100000001b3UL;            // 1099511628211

        private ulong value = OffsetBasis;

        public ulong Value
        {
            get { return value; }
        }

        /// <summary>
        /// Adds the number as four bytes, low byte first, so the hash doesn't depend on machine
        /// byte order.
        /// </summary>
        public void Add(int number)
        {
            AddByte((byte)number);
            AddByte((byte)(number >> 8));
            AddByte((byte)(number >> 16));
            AddByte((byte)(number >> 24));
        }

        public void Add(string text)
        {
            // The length goes in first, so "ab"+"c" and "a"+"bc" hash differently.
            Add(text.Length);
            foreach (char ch in text)
            {
                // Each UTF-16 code unit is added as two bytes, low byte first.
                AddByte((byte)ch);
                AddByte((byte)(ch >> 8));
            }
        }

        // 0.1 unit, away from zero.
        public static int RoundToDecimeter(float value)
        {
            // NaN and infinity map to int.MinValue. Rounding never yields that, since the clamp
            // stops at -int.MaxValue. Examples: 1.25 gives 13, and -1.25 gives -13.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return int.MinValue;
            }
            double rounded = Math.Round(value * 10d, MidpointRounding.AwayFromZero);
            return (int)Math.Max(-int.MaxValue, Math.Min(int.MaxValue, rounded));
        }

        private void AddByte(byte b)
        {
            value ^= b;
            value *= Prime;
        }
    }
}
