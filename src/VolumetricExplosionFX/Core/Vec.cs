using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>A point or direction in doubles; default(Vec3) is the origin.</summary>
    public struct Vec3
    {
        public double X, Y, Z;

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>(3, 4, 0) has length 5.</summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, double d) => new Vec3(a.X * d, a.Y * d, a.Z * d);
    }

    /// <summary>Four doubles handed to a shader as one vector; default(Vec4) is all zero.</summary>
    public struct Vec4
    {
        public double X, Y, Z, W;

        public Vec4(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    }

    public static class Numbers
    {
        /// <summary>7 clamped to 0..5 gives 5; a NaN passes through.</summary>
        public static double Clamp(double value, double min, double max) =>
            value < min ? min : value > max ? max : value;

        /// <summary>The value where it is above 0, else 0: -2 and NaN both give 0.</summary>
        public static double Positive(double value) => value > 0 ? value : 0;
    }

    /// <summary>
    /// A SplitMix64 sequence from a 32-bit seed: the same seed gives the same draws on every
    /// machine. Each Next or Range is one draw; Direction is always two.
    /// </summary>
    public struct SplitRandom
    {
        private ulong state;

        public SplitRandom(uint seed) { state = seed; }

        /// <summary>A draw in [0, 1), from the top 53 bits of the mixed state.</summary>
        public double Next()
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / (1UL << 53));
        }

        /// <summary>A draw of 0.5 in Range(2, 4) gives 3.</summary>
        public double Range(double min, double max) => min + (max - min) * Next();

        /// <summary>
        /// A unit vector spread evenly over the sphere: the first draw is the height, the second
        /// the angle around the vertical.
        /// </summary>
        public Vec3 Direction()
        {
            double y = 2 * Next() - 1;
            double angle = Next() * Math.PI * 2;
            double r = Math.Sqrt(Math.Max(0, 1 - y * y));
            return new Vec3(r * Math.Cos(angle), y, r * Math.Sin(angle));
        }
    }
}
