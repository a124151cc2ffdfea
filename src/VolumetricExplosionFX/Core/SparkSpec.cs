namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// A burst of sparks with flame and smoke layers, optionally released
    /// as a series of jets.
    /// </summary>
    public sealed class SparkSpec
    {
        /// <summary>
        /// 0 means one steady release. Above 0, Seconds is split evenly between that many jets.
        /// </summary>
        public int Jets;
        /// <summary>
        /// Age at which the release begins.
        /// </summary>
        public double Start;
        public double Seconds;
        public double Rate;
        public double Speed;
        public double Spread;
        public double Size;
        public double Life;
        public Vec3 Hot;
        public Vec3 Cool;
        public double FlameRate;
        public double FlameSize;
        public Vec3 Flame;
        public double SmokeRate;
        public double SmokeSize;
        public double SmokeAlpha;
        public Vec3 Smoke;
        public double PopFlash;

        /// <summary>
        /// SparkLevel still fades out for 0.6 s past this point.
        /// </summary>
        public double End
        {
            get { return Start + Seconds; }
        }
    }
}
