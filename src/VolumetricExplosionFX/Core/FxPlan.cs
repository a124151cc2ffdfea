using VolumetricExplosionFX.Api;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Everything one burst is drawn from, filled in by the start, the warhead and the
    /// chemistry, and read by the volume, the splash, the residue and the light. Masses are kg,
    /// speeds m/s, lengths m, times s; shares and colour channels run 0..1.
    /// </summary>
    public sealed class FxPlan
    {
        public PartKind PartKind;
        public EventKind Kind;
        /// <summary>Air density against sea level: 1 at sea level, 0 in vacuum.</summary>
        public double Atmosphere;
        public double ImpactSpeed;
        public double Radius;
        public double FireFraction;
        public double SmokeFraction;
        /// <summary>log10 of the energy in kJ: a 1 kg charge scores about 3.62.</summary>
        public double VisualEnergyScore;
        /// <summary>What burns, in kg of fuel or timber-equivalent.</summary>
        public double BurnableKg;
        public double Soot;
        /// <summary>How full the tanks were: 1 full, 0.25 a quarter; it scales the spilled pool.</summary>
        public double Fill;
        /// <summary>How fast the fireball front spreads, m/s; 0 lets the duration set it.</summary>
        public double ExpansionSpeed;
        public double Lifetime;
        public LookProfile Look;
        /// <summary>Metres under the ground or the water; above 3 counts as deeply buried.</summary>
        public double Depth;
        public double WhiteFlame;
        public double VaporFraction;
        /// <summary>A mid grey until something colours it.</summary>
        public double SmokeR = 0.5, SmokeG = 0.5, SmokeB = 0.5;
        public double Hydrogen, Mono, Brown;
        public double DustR = 0.5, DustG = 0.5, DustB = 0.5;
        public double OreKg;
        public GroundKind Surface;
        public WarheadKind Warhead;
        public double WarheadRange;
        /// <summary>kg of TNT; 1e6 is a kilotonne.</summary>
        public double WarheadTnt;
        public double KineticJoules;
        public double ElectricFraction;
        public int DebrisCount;
        public ExoticKind Exotic;
        public double ExoticUnits;
        public double ExoticKg;
        public bool PinkFlash;
        public SparkSpec Sparks;
        /// <summary>The smoke dial: 1 leaves the smoke alone, 0.45 thins it to under half.</summary>
        public double SmokeScale = 1;
        /// <summary>0 is the plain look; Exotic.TintGreen is the green mushroom.</summary>
        public int Tint;
    }

    /// <summary>What a part held when it went: its resources.</summary>
    public sealed class PartSnapshot
    {
        public ResourceSnapshot[] Resources;
    }

    public sealed class ResourceSnapshot
    {
        public string Name;
        public double Amount;
        /// <summary>0 when the part does not report a mass.</summary>
        public double MassKg;
    }
}
