/*
 * Plain value types and enums passed between the blast calculators and the renderer; none of them
 * holds logic. A plan's kind of event and warhead pick formulas, a BlastLayout holds four LobeSeed
 * values and a stem seed fixed at the start, and evaluating at an age turns each seed into a
 * LobeState. Every struct here holds only value-type fields, so assigning one copies all of its
 * data.
 */
namespace VolumetricExplosionFX.Core
{
    public enum BlastForm
    {
        Rupture,
        Grazing,
        Vertical,
        Streak,
        Vacuum,
        Water
    }
    /// <summary>
    /// Only WaterImpact makes Splash give a non-zero column height or dome radius. For the other
    /// two kinds, both return 0.
    /// </summary>
    public enum EventKind
    {
        Destruction,
        GroundImpact,
        WaterImpact
    }
    /// <summary>
    /// Each member is its own bit, so a mix is built with the | operator. For example, Fuel |
    /// Oxidizer is 3, and None (0) means no bit is set.
    /// </summary>
    [System.Flags]
    public enum ResourceKind
    {
        None = 0,
        Fuel = 1,
        Oxidizer = 2,
        Cryogenic = 4,
        Solid = 8,
        Hypergolic = 16,
        Electric = 32,
        Pressurized = 64,
        Sooty = 128,
        Clean = 256,
        Dust = 512
    }
    public enum WarheadKind
    {
        None,
        Shell,
        HighExplosive,
        Bomb,
        ContinuousRod,
        Thermobaric,
        Incendiary,
        /// <summary>
        /// Nuke moves the fireball radius and duration from the burnable-mass formulas to yield
        /// formulas. It also makes BlastLayout.Create choose a NukeKind and a humid flag.
        /// </summary>
        Nuke,
        Emp,
        Kinetic,
        Structure
    }
    public struct WarheadInfo
    {
        public WarheadKind Kind;
        public double TntKg;
        public double RangeM;
    }
    public enum ExoticKind
    {
        None,
        Antimatter,
        Graviolium,
        Lithium,
        SaltWater,
        PulseUnits
    }
    public struct ExoticInfo
    {
        public ExoticKind Kind;
        public double Units;
        public double MassKg;
    }
    public enum PartKind
    {
        Structure,
        LiquidTank,
        Engine,
        SolidBooster,
        Battery,
        Capsule,
        Wing,
        Fairing,
        Avionics,
        PressurizedTank
    }
    public enum LookKind
    {
        Tank,
        Solid,
        Vessel,
        Atmospheric,
        HighAltitude,
        Reentry
    }
    public struct AftermathPuff
    {
        public Vec3 Position;
        public Vec3 Velocity;
        public double Size;
        public double Life;
        public double Alpha;
    }
    public enum GroundKind
    {
        Unknown,
        Soil,
        Grass,
        Sand,
        Snow,
        Rock
    }
    /// <summary>
    /// BlastLayout.Create picks this from the height h above the ground and the fireball radius r.
    /// A surface burst is Surface over water and Ground on land. Otherwise h ≤ 0.5r gives Surface,
    /// h &lt; 6r gives LowAir, and anything higher gives HighAir, which is also the result with no
    /// probe because h is then infinite. A layout for a plan that is not nuclear keeps None.
    /// </summary>
    public enum NukeKind
    {
        None,
        Surface,
        LowAir,
        HighAir,
        Ground
    }
    public struct NukeFrame
    {
        public Vec4 Ball;
        public Vec4 Torus;
        public Vec4 Stem;
        public Vec4 Skirt;
        public Vec4 Cap;
        public Vec4 Dust;
        public Vec4 Extra;
        public Vec4 Scale;
        public Vec4 Heat;
        public Vec4 Pile0;
        public Vec4 Pile1;
        public Vec4 Pile2;
        public Vec4 Late;
        public Vec4 Air;
        public Vec4 Jets;
        public Vec4 Wave;
    }
    public struct ReentryPlan
    {
        public bool Active;
        public int Count;
        public double DragMin;
        public double DragMax;
        public double Spread;
        public double HeadSize;
        public double TrailWidth;
        public double GlowSeconds;
        public double FlareShare;
        public double FlashSize;
        public double FlashSeconds;
        public double WakeLength;
        public int SmokeTrails;
    }
    public struct LensState
    {
        public bool Alive;
        public double Radius;
        public double Einstein;
        public double Core;
        public double RingRadius;
        public double RingAmp;
        public double Flash;
        public double FlashRadius;
    }
    public enum ShowerKind
    {
        None,
        Liquid,
        Solid,
        Dirt
    }
    public struct ShowerPlan
    {
        public ShowerKind Kind;
        public int Count;
        public double SpeedMin;
        public double SpeedMax;
        public double LifeMin;
        public double LifeMax;
        public double Drag;
        public double UpBias;
        public double HeadSize;
        public double TrailWidth;
        public double Gravity;
        public bool Trails;
        public double TrailLife;
        public double TrailStep;
        public Vec3 Axis;
        public double Cone;
        public double MinUp;
        public int Clumps;
        public double ClumpShare;
    }
    public struct FragmentMotion
    {
        public Vec3 Pivot;
        public Vec3 Velocity;
        public Vec3 SpinAxis;
        public double SpinRate;
        public double Drag;
        public double Heat;
        public double Char;
        public double LandTime;
        public double RestHeight;
        public double BurnTime;
        public bool Burning;
        public double LandHeight;
        public double Hop;
        public double SlideTime;
        public double SettleAngle;
        public Vec3 Slide;
        public Vec3 SettleAxis;
        public double SlopeX;
        public double SlopeZ;
    }
    public struct FireTrailStep
    {
        public double Distance;
        public double Delay;
        public double Fuel;
        public double Speed;
        public double Side;
    }
    public enum SmokeStyle
    {
        None,
        Column,
        Billow,
        Creep,
        Puffing
    }
    public enum TankCharacter
    {
        Mixed,
        Fireball,
        Jet,
        Chain,
        Flash
    }
    /// <summary>
    /// Evaluate turns each active seed into a LobeState, and BoxRadius and Evaluate both skip an
    /// inactive one. A lobe waits Delay times the fireball duration before it grows: Delay 0.1 in a
    /// 3.4 s fireball starts at 0.34 s. It then swells towards Size times the fireball radius.
    /// </summary>
    public struct LobeSeed
    {
        public Vec3 Offset;
        public Vec3 Drift;
        public Vec3 Axis;
        public double Tau;
        public double Size;
        public double Delay;
        public double Heat;
        public double Stretch;
        public bool Active;
        public bool Relative;
    }
    /// <summary>
    /// Evaluate fills only Center, Radius and Heat. Center and Radius are shares of the box radius,
    /// so a 10 m lobe in a 40 m box has Radius 0.25. Heat is the seed's heat times the glow left.
    /// </summary>
    public struct LobeState
    {
        public Vec3 Center;
        public Vec3 Axis;
        public Vec3 Displacement;
        public double Radius;
        public double Stretch;
        public double Heat;
        public Vec3 SimOrigin;
        public double SimCos;
        public double SimSin;
        public double SimScale;
        public double SimFrame;
        public double SimAfter;
        public double SimCapLow;
        public double SimCapRadius;
        public double SimCapTop;
        public double SimCapFrac;
        public bool Sim;
    }
    public struct SplashFrame
    {
        public bool Visible;
        public double Reach;
        public double Top;
        public Vec4 Crown;
        public Vec4 Sheet;
        public Vec4 Jet;
        public Vec4 Spray;
        public Vec4 Haze;
        public Vec4 Surge;
        public Vec4 Foam;
        public Vec4 Dome;
        public Vec4 Drift;
        public Vec4 Wind;
    }
    public enum Quality
    {
        Low,
        Medium,
        High,
        Ultra,
        Custom
    }
    public enum VolumeCameraSelection
    {
        Near,
        Far,
        Both
    }
}
