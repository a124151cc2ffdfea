using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// The fireball volume in closed form: how big and how long a burst is, the box that holds
    /// it, and its state at any age. The same plan, layout and age give the same state.
    /// </summary>
    public static class VolumeEvolution
    {
        /// <summary>The smoke counts as gone when 2% of it is left.</summary>
        private const double SmokeEnd = 0.02;

        /// <summary>
        /// Metres. A nuke is 61 m per kilotonne^0.4 (20 kt gives about 202 m); anything else
        /// burns 30% of its burnable mass, 2.9 m per cube root kg (1500 kg gives about 22 m).
        /// </summary>
        public static double FireballRadius(FxPlan plan)
        {
            if (plan.Warhead == WarheadKind.Nuke)
                return 61.0 * Math.Pow(Math.Max(plan.WarheadTnt / 1e6, 0.001), 0.4);
            return 2.9 * Math.Pow(0.30 * Numbers.Positive(plan.BurnableKg), 1.0 / 3.0);
        }

        /// <summary>
        /// Simulation seconds. A nuke takes 5.5 + 2.2·log10(1 + kt), so 20 kt gives about 8.4 s;
        /// anything else 0.45 s per cube root kg burnt, so 1500 kg gives about 3.4 s.
        /// </summary>
        public static double FireballDuration(FxPlan plan)
        {
            if (plan.Warhead == WarheadKind.Nuke)
                return 5.5 + 2.2 * Math.Log10(1 + Math.Max(plan.WarheadTnt / 1e6, 0.001));
            return 0.45 * Math.Pow(0.30 * Numbers.Positive(plan.BurnableKg), 1.0 / 3.0);
        }

        /// <summary>
        /// Real seconds: the glow and then the smoke until 2% of it is left, about 5.6
        /// half-lives, capped by the longest smoke. A 2 s glow and a 4 s half-life give 24.6 s.
        /// </summary>
        public static double RealDuration(FxPlan plan)
        {
            double smoke = Math.Max(Reconfig.SmokeHalfLife(plan), 0.25) * Math.Log(1 / SmokeEnd, 2);
            return Math.Min(Reconfig.GlowSeconds(plan) + smoke, Reconfig.MaxSeconds(plan));
        }

        /// <summary>RealDuration in simulation seconds: twice as long at explosion speed 2.</summary>
        public static double VolumeDuration(FxPlan plan) => RealDuration(plan) * Reconfig.Speed(plan);

        /// <summary>
        /// Metres: half the side of the cube that holds every lobe and the stem over the whole
        /// life, and a nuke's top as well; every length in VolumeState is a share of it.
        /// </summary>
        public static double BoxRadius(FxPlan plan, BlastLayout layout)
        {
            double r = FireballRadius(plan), tf = FireballDuration(plan), life = VolumeDuration(plan);
            if (layout == null || r <= 0) return 0;
            double reach = 0;
            foreach (LobeSeed lobe in layout.Lobes)
                if (lobe.Active)
                    reach = Math.Max(reach, lobe.Offset.Length * r + lobe.Size * r + lobe.Drift.Length * tf);
            reach += Rise(plan, r, tf) * life;
            if (plan.Warhead == WarheadKind.Nuke)
                reach = Math.Max(reach, NukeCloud.Top(layout, Math.Max(r, 1), tf, life));
            return 1.05 * reach;
        }

        /// <summary>
        /// How fast hot gas climbs, m/s: a quarter fireball per fireball duration in full air,
        /// nothing in vacuum.
        /// </summary>
        private static double Rise(FxPlan plan, double r, double tf) =>
            Numbers.Clamp(plan.Atmosphere, 0, 1) * 0.25 * r / Math.Max(tf, 0.1);

        /// <summary>
        /// The volume at an age in simulation seconds. lit draws the fireball's heat and glow,
        /// smoky its smoke; surface stands it on the ground with a stem, water marks a water
        /// burst. Lengths are shares of BoxRadius.
        /// </summary>
        public static VolumeState Evaluate(FxPlan plan, double age, bool lit, bool smoky,
                                           bool surface, bool water, BlastLayout layout)
        {
            VolumeState s = new VolumeState { Water = water, Atmosphere = plan.Atmosphere, WhiteFlame = plan.WhiteFlame };
            double box = BoxRadius(plan, layout);
            s.BoxRadius = box;
            if (box <= 0) return s;
            double r = FireballRadius(plan), tf = FireballDuration(plan), life = VolumeDuration(plan);
            double air = Numbers.Clamp(plan.Atmosphere, 0, 1);
            double real = Math.Max(age, 0) / Reconfig.Speed(plan);
            double left = lit ? Reconfig.GlowLeft(plan, real) : 0;
            s.Heat = left;
            s.Glow = left;
            // The burning fuel glows twice as long as the flash: at a real age of 2 s it is as
            // hot as the flash was at 1 s.
            s.FireHeat = lit ? Numbers.Clamp(plan.FireFraction, 0, 1) * Reconfig.GlowLeft(plan, real / 2) : 0;
            s.FireBody = Numbers.Clamp(plan.FireFraction, 0, 1) * left;
            s.Fade = smoky ? Reconfig.SmokeLeft(plan, real) : 0;
            s.Dissolve = Smooth(0.8 * life, life, age);

            // Each lobe swells towards its share of the fireball on the expansion's time constant
            // and climbs in air; an expansion speed of 6 m/s makes a 22 m fireball take 3.7 s.
            double grow = Math.Max(plan.ExpansionSpeed > 0 ? r / plan.ExpansionSpeed : 0.3 * tf, 1e-3);
            double rise = Rise(plan, r, tf);
            for (int i = 0; i < 4; i++)
            {
                LobeSeed seed = layout.Lobes[i];
                if (!seed.Active) continue;
                double t = Math.Max(age - seed.Delay * tf, 0);
                Vec3 centre = seed.Offset * r + seed.Drift * (tf * (1 - Math.Exp(-t / Math.Max(tf, 1e-3))))
                            + new Vec3(0, rise * t, 0);
                s.SetLobe(i, new LobeState
                {
                    Center = centre * (1 / box),
                    Radius = seed.Size * r * (1 - Math.Exp(-t / grow)) / box,
                    Heat = seed.Heat * left,
                });
            }
            // The stem rises from the ground to the core lobe, a third of its width.
            if (surface && layout.Stem.Active)
            {
                LobeState core = s.Lobe(0);
                s.Stem = new LobeState
                {
                    Center = new Vec3(core.Center.X, core.Center.Y / 2, core.Center.Z),
                    Radius = layout.Stem.Size * core.Radius,
                };
                s.StemDensity = 0.8 * Smooth(0, tf, age) * s.Fade * (1 - s.Dissolve);
            }
            // The shock front runs out as t^0.4 from twice the fireball at its duration and
            // weakens as the cube of the radius it has passed; there is none in vacuum.
            double front = age > 0 ? 2 * r * Math.Pow(age / Math.Max(tf, 1e-3), 0.4) : 0;
            s.ShockRadius = front / box;
            s.ShockStrength = age > 0 && air > 0.001 ? Math.Pow(r / Math.Max(front, r), 1.5) : 0;

            if (plan.Warhead == WarheadKind.Nuke)
            {
                // The condensation ring that trails the shock in humid air for its first second.
                double wilson = layout.NukeHumid && air > 0.3
                    ? Smooth(0, 0.1 * tf, age) * (1 - Smooth(0.3 * tf, 1.2 * tf, age)) : 0;
                s.NukeWilson = new Vec4(1.1 * s.ShockRadius, wilson, 0, 0.15 * s.ShockRadius);
                s.Nuke = new Vec4(r / box, NukeCloud.Top(layout, Math.Max(r, 1), tf, age) / box, left, 0);
                s.NukeIce = new Vec4(0, 0, air * Smooth(2 * tf, 8 * tf, age), 0);
                s.NukeGround = new Vec4(0, 0, 0, layout.NukeHumid && surface
                    ? Smooth(0.5 * tf, 2 * tf, age) * s.Fade : 0);
            }
            return s;
        }

        private static double Smooth(double a, double b, double x)
        {
            double t = Numbers.Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }
    }

    /// <summary>
    /// The volume at one age. Lengths are shares of BoxRadius, which is in metres; heats, glow,
    /// fade and densities run 0..1.
    /// </summary>
    public struct VolumeState
    {
        public double BoxRadius;
        public double Heat, FireHeat, Glow, FireBody;
        public double WhiteFlame, Atmosphere;
        public bool Water;
        /// <summary>How much smoke is left; Dissolve rises to 1 as the volume's life ends.</summary>
        public double Fade, Dissolve;
        public LobeState Stem;
        public double StemDensity;
        public double ShockRadius, ShockStrength;
        public Vec4 NukeWilson, Nuke, NukeIce, NukeGround;
        private LobeState lobe0, lobe1, lobe2, lobe3;

        /// <summary>Lobe 0 is the core; 1 to 3 bud off it.</summary>
        public LobeState Lobe(int index)
        {
            switch (index)
            {
                case 0: return lobe0;
                case 1: return lobe1;
                case 2: return lobe2;
                default: return lobe3;
            }
        }

        internal void SetLobe(int index, LobeState lobe)
        {
            switch (index)
            {
                case 0: lobe0 = lobe; break;
                case 1: lobe1 = lobe; break;
                case 2: lobe2 = lobe; break;
                default: lobe3 = lobe; break;
            }
        }
    }

    /// <summary>
    /// Where a burst's lobes and stem sit, fixed at its start, and the nuclear fields the cloud
    /// reads. Lobe offsets and sizes are in fireball radii, delays in fireball durations and
    /// drifts in m/s.
    /// </summary>
    public sealed class BlastLayout
    {
        public NukeKind Nuke;
        /// <summary>Metres from the burst down to the ground; 0 on it.</summary>
        public double NukeGround;
        public bool NukeHumid;
        /// <summary>0 leaves the cloud's own top and time constant.</summary>
        public double NukeTop, NukeTau;
        /// <summary>The horizontal travel; 0 when the burst came straight down.</summary>
        public double SimLeanX, SimLeanZ;
        internal readonly LobeSeed[] Lobes = new LobeSeed[4];
        internal LobeSeed Stem;

        /// <summary>
        /// Lays out a burst that arrived with this velocity. The probe gives the height above
        /// the ground under a point offset from the burst; without one an air burst counts as
        /// high.
        /// </summary>
        public static BlastLayout Create(FxPlan plan, Vec3 velocity, bool surface, bool water, uint seed,
                                         Func<Vec3, double> probe)
        {
            BlastLayout layout = new BlastLayout { SimLeanX = velocity.X, SimLeanZ = velocity.Z };
            SplitRandom rnd = new SplitRandom(seed ^ 0x1A7047u);
            // A tenth of the horizontal travel carries the lobes along: 60 m/s drifts them 6 m/s.
            Vec3 drift = new Vec3(velocity.X, 0, velocity.Z) * 0.1;
            // The core sits on the ground, its centre 0.6 of its radius up, or at the burst.
            layout.Lobes[0] = new LobeSeed { Active = true, Size = 1, Heat = 1, Drift = drift,
                                             Offset = new Vec3(0, surface ? 0.6 : 0, 0) };
            for (int i = 1; i < 4; i++)
            {
                Vec3 d = rnd.Direction();
                if (surface) d = new Vec3(d.X, Math.Abs(d.Y) + 0.6, d.Z);
                layout.Lobes[i] = new LobeSeed
                {
                    Active = true, Offset = d * 0.45, Size = rnd.Range(0.55, 0.8),
                    Delay = rnd.Range(0, 0.15), Heat = rnd.Range(0.7, 1), Drift = drift,
                };
            }
            layout.Stem = new LobeSeed { Active = surface, Size = 0.3 };
            if (plan.Warhead == WarheadKind.Nuke)
            {
                double r = VolumeEvolution.FireballRadius(plan);
                double height = surface ? 0 : probe != null ? Math.Max(probe(new Vec3(0, 0, 0)), 0) : double.PositiveInfinity;
                // Below half a fireball the burst touches the surface; under six it is low.
                layout.Nuke = surface ? (water ? NukeKind.Surface : NukeKind.Ground)
                    : height <= 0.5 * r ? NukeKind.Surface : height < 6 * r ? NukeKind.LowAir : NukeKind.HighAir;
                layout.NukeGround = height;
                // Water, or air at over 80% of sea level's density, feeds a humid cloud.
                layout.NukeHumid = water || plan.Atmosphere > 0.8;
            }
            return layout;
        }
    }
}
