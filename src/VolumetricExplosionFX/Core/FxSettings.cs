using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// The player's settings, as the settings page edits them and the start saves them. The
    /// defaults are the High preset; every value stays inside its slider's range.
    /// </summary>
    public sealed class FxSettings
    {
        // Limits, set by the named presets.
        public int MaxEvents = 12;
        public int MaxVolumes = 6;
        public int ParticlesPerEvent = 128;
        public int MaxLights = 4;
        public int MaxDebris = 1024;
        public int MaxDebrisParts = 16;
        public int DebrisTriangles = 3000;
        public int VolumeSteps = 32;
        public Quality Quality = Quality.High;

        public bool Volumetric = true;
        /// <summary>1 full resolution, 2 half, 3 a third.</summary>
        public int VolumeDivisor = 2;
        public bool Shockwave = true;
        public bool Lighting = true;
        public bool Adaptive = true;
        /// <summary>0 Auto, 1 On, 2 Off.</summary>
        public int LowMemory;
        /// <summary>Metres; nuclear bursts are drawn out to at least 60 km.</summary>
        public double Distance = 10000;

        public bool Enabled = true;
        public bool ReplaceStockVisuals = true;
        public bool ExoticFuels = true;
        public bool CameraShake = true;
        /// <summary>0 Off, 1 Slow, 2 Frozen.</summary>
        public int PhotoMode;

        public double ExplosionSpeed = 1;
        public double Brightness = 1;
        /// <summary>Seconds a medium (12 m) fireball glows.</summary>
        public double GlowSeconds = 2;
        public double EdgeGlow = 0.5;
        public double SmokeOpacity = 1;
        public double SmokeHalfLife = 4;
        public double SmokeMaxSeconds = 60;
        public bool SmokeShadows = true;
        public double AtmosphericHaze = 1;
        public bool Residue = true;
        public double ResidueSeconds = 45;
        public bool PartDebris = true;
        public bool Debris = true;
        public double DebrisDensity = 1;
        public bool Ground = true;
        public bool Water = true;
        public bool Burst = true;
        /// <summary>Seconds a 20 kt burst glows.</summary>
        public double NukeGlowSeconds = 10;
        public double NukeSmokeHalfLife = 60;

        /// <summary>
        /// The limits of Low, Medium, High and Ultra, in the order MaxEvents, MaxVolumes,
        /// ParticlesPerEvent, MaxLights, MaxDebris, MaxDebrisParts, DebrisTriangles, VolumeSteps.
        /// </summary>
        private static readonly int[][] Presets =
        {
            new[] { 4, 1, 32, 1, 128, 4, 600, 16 },
            new[] { 8, 3, 64, 2, 512, 8, 1500, 24 },
            new[] { 12, 6, 128, 4, 1024, 16, 3000, 32 },
            new[] { 24, 12, 256, 6, 4096, 32, 8000, 48 },
        };

        /// <summary>
        /// A named preset sets the limits, Custom keeps them; then every value is held in its
        /// slider's range, so a VolumeDivisor of 7 read from a file becomes 3.
        /// </summary>
        public void Validate()
        {
            if (Quality != Quality.Custom)
            {
                int[] p = Presets[Math.Max(0, Math.Min((int)Quality, Presets.Length - 1))];
                MaxEvents = p[0]; MaxVolumes = p[1]; ParticlesPerEvent = p[2]; MaxLights = p[3];
                MaxDebris = p[4]; MaxDebrisParts = p[5]; DebrisTriangles = p[6]; VolumeSteps = p[7];
            }
            MaxEvents = Clamp(MaxEvents, 1, 32);
            MaxVolumes = Clamp(MaxVolumes, 0, 16);
            ParticlesPerEvent = Clamp(ParticlesPerEvent, 16, 256);
            MaxLights = Clamp(MaxLights, 0, 6);
            MaxDebris = Clamp(MaxDebris, 0, 4096);
            MaxDebrisParts = Clamp(MaxDebrisParts, 0, 48);
            DebrisTriangles = Clamp(DebrisTriangles, 300, 16000);
            VolumeSteps = Clamp(VolumeSteps, 16, 56);
            VolumeDivisor = Clamp(VolumeDivisor, 1, 3);
            LowMemory = Clamp(LowMemory, 0, 2);
            PhotoMode = Clamp(PhotoMode, 0, 2);
            Distance = Numbers.Clamp(Distance, 500, 30000);
            ExplosionSpeed = Numbers.Clamp(ExplosionSpeed, 0.5, 3);
            Brightness = Numbers.Clamp(Brightness, 0.5, 2.5);
            GlowSeconds = Numbers.Clamp(GlowSeconds, 0.3, 6);
            EdgeGlow = Numbers.Clamp(EdgeGlow, 0, 1);
            SmokeOpacity = Numbers.Clamp(SmokeOpacity, 0.1, 2);
            SmokeHalfLife = Numbers.Clamp(SmokeHalfLife, 0.5, 30);
            SmokeMaxSeconds = Numbers.Clamp(SmokeMaxSeconds, 5, 180);
            AtmosphericHaze = Numbers.Clamp(AtmosphericHaze, 0, 3);
            ResidueSeconds = Numbers.Clamp(ResidueSeconds, 5, 180);
            DebrisDensity = Numbers.Clamp(DebrisDensity, 0, 2);
            NukeGlowSeconds = Numbers.Clamp(NukeGlowSeconds, 2, 60);
            NukeSmokeHalfLife = Numbers.Clamp(NukeSmokeHalfLife, 5, 300);
        }

        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
