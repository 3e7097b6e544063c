/*
 * Holds a status light's red, green, blue and brightness as floats, with value equality so looks
 * can be compared. Equality compares all four fields exactly with float ==, and the hash combines
 * the same four.
 */
using System;

namespace LCDrone.Core.StatusLight
{
    /// <summary>
    /// What colour the drone's status light is, and how bright. Pure data, so the
    /// colours can be tested without a model on screen.
    /// </summary>
    public readonly struct DroneLightLook : IEquatable<DroneLightLook>
    {
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float Brightness { get; }

        /// <summary>A light at zero brightness is off, whatever colour is left.</summary>
        public bool IsOff => Brightness <= 0f;

        public DroneLightLook(float r, float g, float b, float brightness)
        {
            R = r;
            G = g;
            B = b;
            Brightness = brightness;
        }

        public bool Equals(DroneLightLook other)
            => R == other.R && G == other.G && B == other.B && Brightness == other.Brightness;

        public override bool Equals(object obj)
            => obj is DroneLightLook look && Equals(look);

        public override int GetHashCode()
            => HashCode.Combine(R, G, B, Brightness);

        /// <summary>
        /// For example the disabled look prints as (1, 0.12, 0.08) x 0.3.
        /// </summary>
        public override string ToString()
            => $"({R}, {G}, {B}) x {Brightness}";
    }
}
