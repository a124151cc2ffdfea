namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// The per-frame tables of the fireball runs: six bounds per frame (minimum and maximum of
    /// x, y and z, index 3 the top) and a radius per frame. No recording ships, so each run gets
    /// the plainest table that fits its variant: the ball spreads on an ease-out curve from its
    /// source, its top reaching 98% of the height (or MaxY, whichever is lower) on the last
    /// frame, and its radius ending on RefRadius.
    /// </summary>
    public static class FireSimTable
    {
        private const int Frames = 24;

        public static readonly float[] GroundBounds = Bounds(1.6f, 5.2f, 1.6286f, 5.2286f, 0.35f);
        public static readonly float[] GroundRadius = Radius(1.1082f);
        public static readonly float[] Ground2Bounds = Bounds(1.6f, 5.2f, 1.6286f, 5.2286f, 0.35f);
        public static readonly float[] Ground2Radius = Radius(1.3113f);
        public static readonly float[] Ground3Bounds = Bounds(1.6f, 5.2f, 1.6286f, 5.2286f, 0.35f);
        public static readonly float[] Ground3Radius = Radius(0.8788f);
        public static readonly float[] Ground4Bounds = Bounds(1.6f, 5.2f, 1.6286f, 5.2286f, 0.35f);
        public static readonly float[] Ground4Radius = Radius(1.1567f);
        public static readonly float[] AirBounds = Bounds(1.6f, 4.9714f, 1.6286f, 5.0f, 1.7f);
        public static readonly float[] AirRadius = Radius(1.1723f);
        public static readonly float[] Air2Bounds = Bounds(1.6f, 4.9714f, 1.6286f, 5.0f, 1.7f);
        public static readonly float[] Air2Radius = Radius(0.9519f);
        public static readonly float[] NukeBounds = Bounds(2.4f, 9.6f, 2.4429f, 8.4429f, 1.15f);
        public static readonly float[] NukeRadius = Radius(1.8803f);
        public static readonly float[] Nuke2Bounds = Bounds(2.4f, 9.6f, 2.4429f, 8.6143f, 1.15f);
        public static readonly float[] Nuke2Radius = Radius(1.8561f);
        public static readonly float[] NukeAirBounds = Bounds(2.4f, 9.6f, 2.4429f, 9.0429f, 2.6f);
        public static readonly float[] NukeAirRadius = Radius(1.8287f);

        /// <summary>How far the run has spread by a frame: 0 at the first, 1 at the last, fast early.</summary>
        private static float Spread(int frame)
        {
            float t = 1f - frame / (Frames - 1f);
            return 1f - t * t;
        }

        private static float[] Bounds(float half, float height, float maxXZ, float maxY, float sourceY)
        {
            float[] b = new float[Frames * 6];
            float top = System.Math.Min(0.98f * height, maxY);
            for (int f = 0; f < Frames; f++)
            {
                float g = Spread(f), side = System.Math.Min(half, maxXZ) * (0.3f + 0.7f * g);
                b[f * 6 + 0] = -side; b[f * 6 + 1] = side;
                b[f * 6 + 2] = sourceY * (1f - g); b[f * 6 + 3] = sourceY + (top - sourceY) * g;
                b[f * 6 + 4] = -side; b[f * 6 + 5] = side;
            }
            return b;
        }

        private static float[] Radius(float refRadius)
        {
            float[] r = new float[Frames];
            for (int f = 0; f < Frames; f++) r[f] = refRadius * (0.2f + 0.8f * Spread(f));
            return r;
        }
    }
}
