using System;
using System.Collections.Generic;
using System.Globalization;

namespace LCDrone.Core.Mapping
{
    /// <summary>
    /// One dungeon tile, engine-free: <see cref="Name"/> is the prefab name,
    /// <see cref="Center"/>/<see cref="Size"/> are its box, <see cref="IsStart"/> marks the
    /// dungeon's root tile, and <see cref="NeighbourIndices"/> point at the other tiles this
    /// one's doorways lead to.
    /// </summary>
    public sealed class TileInput
    {
        public TileInput(
            string name,
            Vec3 center,
            Vec3 size,
            bool isStart,
            IReadOnlyList<int> neighbourIndices,
            bool isEntrance = false,
            Vec3? worldSize = null)
        {
            // A null name becomes empty, so readers of Name never need a null check.
            Name = name ?? "";
            Center = center;
            Size = size;
            IsStart = isStart;
            // Callers may have no neighbour info at all.
            NeighbourIndices = neighbourIndices ?? Array.Empty<int>();
            IsEntrance = isEntrance;
            // With no world size given, the world bounds equal the local Size, so callers can
            // always read WorldSize.
            WorldSize = worldSize ?? size;
        }

        public string Name { get; }
        public Vec3 Center { get; }

        /// <summary>The tile's bounds; <see cref="Footprint"/> and <see cref="Bottom"/> are derived from it.</summary>
        public Vec3 Size { get; }

        /// <summary>The instantiated tile's world bounds; falls back to <see cref="Size"/> when not given.</summary>
        public Vec3 WorldSize { get; }

        /// <summary>Doorway marker directly on this tile.</summary>
        public bool IsEntrance { get; }

        public bool IsStart { get; }
        public IReadOnlyList<int> NeighbourIndices { get; }

        /// <summary>
        /// Absolute value because a size axis may come in negative: a size of (-4, 3, 5) gives a
        /// footprint of 20.
        /// </summary>
        public float Footprint => Math.Abs(Size.X * Size.Z);
        /// <summary>
        /// Half the absolute height below the centre: centre Y 10 with size Y -4 gives a bottom of
        /// 8.
        /// </summary>
        public float Bottom => Center.Y - Math.Abs(Size.Y) * 0.5f;
    }

    /// <summary>
    /// Tiny engine-free vector so the layout math runs (and tests) without Unity. Plugin code
    /// converts Unity's floats at the boundary.
    /// </summary>
    public readonly struct Vec3 : IEquatable<Vec3>
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Squared, so callers compare against squared thresholds without a square root: (0,0,0) to
        /// (3,4,0) gives 25.
        /// </summary>
        public static float DistanceSquared(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// float.Equals is exact, so values that differ only by rounding are unequal, and NaN
        /// equals NaN here, unlike float ==.
        /// </summary>
        public bool Equals(Vec3 other) =>
            X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

        public override bool Equals(object obj) => obj is Vec3 other && Equals(other);

        public static bool operator ==(Vec3 left, Vec3 right) => left.Equals(right);

        public static bool operator !=(Vec3 left, Vec3 right) => !left.Equals(right);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                // Multiplication binds tighter than XOR, so this is (hash * 397) ^ Y; unchecked
                // lets the product wrap.
                hash = hash * 397 ^ Y.GetHashCode();
                return hash * 397 ^ Z.GetHashCode();
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the separator on any locale: (2.04, 0, -3) prints "(2.0,
        /// 0.0, -3.0)".
        /// </summary>
        public override string ToString() =>
            string.Format(
                CultureInfo.InvariantCulture,
                "({0:0.0}, {1:0.0}, {2:0.0})",
                X,
                Y,
                Z);
    }
}
