using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>The fire a burst leaves on the ground, and its smoke.</summary>
    public sealed class ResiduePlan
    {
        public bool HasFire;
        /// <summary>Seconds before the pool catches, and to reach full flame.</summary>
        public double Delay, Ramp;
        public double FireSeconds, SmokeSeconds;
        /// <summary>Metres.</summary>
        public double FireRadius, FlameHeight;
        /// <summary>How often the flames breathe, per second.</summary>
        public double PuffHz;
        /// <summary>Flames and smoke puffs emitted per second at full level.</summary>
        public double FlameRate, SmokeRate;
        /// <summary>m/s the smoke climbs.</summary>
        public double PlumeSpeed;
    }

    public static class Residue
    {
        /// <summary>
        /// The pool fire: only on dry ground with air and at least 20 kg to burn. A warhead
        /// leaves one only when it is incendiary or thermobaric; a tank spills its burnable mass
        /// times its fill. Fuel 5 cm deep at 800 kg/m³ covers 40 kg a square metre, so 1500 kg
        /// spreads to a radius of about 3.5 m. The fire burns for the given seconds and its
        /// smoke half as long again and ten seconds more.
        /// </summary>
        public static ResiduePlan Plan(FxPlan fx, bool surface, bool water, double seconds)
        {
            double pool = fx.Warhead != WarheadKind.None
                ? (Warhead.LeavesFire(fx.Warhead) ? Numbers.Positive(fx.BurnableKg) : 0)
                : Numbers.Positive(fx.BurnableKg) * Numbers.Clamp(fx.Fill, 0, 1);
            ResiduePlan p = new ResiduePlan();
            p.HasFire = surface && !water && fx.Atmosphere >= 0.05 && pool >= 20;
            p.FireSeconds = Math.Max(seconds, 0);
            p.SmokeSeconds = 1.5 * p.FireSeconds + 10;
            // It catches as the fireball dies and takes two seconds to spread.
            p.Delay = 0.5 * VolumeEvolution.FireballDuration(fx) / Reconfig.Speed(fx);
            p.Ramp = 2;
            p.FireRadius = Numbers.Clamp(Math.Sqrt(pool / 40 / Math.PI), 1, 40);
            double d = 2 * p.FireRadius;
            // Pool flames stand about 1.6 diameters tall, breathe at 1.5/√D Hz and push their
            // smoke up at √(g·D): a 7 m pool stands 11 m, breathes at 0.57 Hz, rises at 8.3 m/s.
            p.FlameHeight = 1.6 * d;
            p.PuffHz = 1.5 / Math.Sqrt(d);
            p.PlumeSpeed = Math.Sqrt(9.81 * d);
            p.FlameRate = Numbers.Clamp(6 + 4 * d, 6, 60);
            p.SmokeRate = Numbers.Clamp(2 + 1.5 * d, 2, 30) * Numbers.Clamp(fx.Atmosphere, 0, 1);
            return p;
        }

        /// <summary>
        /// The flame level, 0..1: nothing before Delay, up over Ramp, full until 60% of
        /// FireSeconds, then down to nothing at FireSeconds.
        /// </summary>
        public static double FireLevel(ResiduePlan plan, double age)
        {
            if (!plan.HasFire || age < plan.Delay) return 0;
            double up = Numbers.Clamp((age - plan.Delay) / Math.Max(plan.Ramp, 0.01), 0, 1);
            double down = 1 - Numbers.Clamp((age - 0.6 * plan.FireSeconds) / Math.Max(0.4 * plan.FireSeconds, 0.01), 0, 1);
            return up * down;
        }

        /// <summary>Real seconds until the fireball's own smoke starts: when its glow begins to fade.</summary>
        public static double SmokeStart(FxPlan fx) => 0.4 * Reconfig.GlowSeconds(fx);
    }
}
