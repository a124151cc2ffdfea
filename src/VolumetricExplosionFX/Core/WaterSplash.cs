using System;
using VolumetricExplosionFX.Api;

namespace VolumetricExplosionFX.Core
{
    // A projectile that enters the water: the crown that rises and opens, the
    // sheet under it, the column jet once a deep dome bursts, the spray, the
    // haze, the surge rings, the foam disc and the dome of a deep burst.
    //
    // Everything is analytic, so the same seed and age give the same picture
    // on every machine:
    //
    //   r(t) = Rb·(1 − e^(−t/τ))       the crown's radius.
    //   jet top = max over J0 ≤ s ≤ min(t, J0 + Span) of ( u(s)·(t−s) − g(t−s)²/2 ),
    //             u(s) = Vj·(1 − (s − J0)/Span)
    //                                  each parcel rises until its own speed is
    //                                  spent — a ballistic envelope.
    //
    // Nothing here creates anything that outlives the call.
    public static class WaterSplash
    {
        // The whole display mode: only a water hit with a modern look and a
        // column to throw up.
        public static bool Applies(FxPlan plan)
        {
            if (plan == null || plan.Kind != EventKind.WaterImpact) return false;
            if (plan.Look == null || !plan.Look.Modern) return false;
            if (plan.Warhead == WarheadKind.Nuke) return false;      // a nuclear burst is not a splash
            return Splash.ColumnHeight(plan) > 0;
        }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, 0.5 halfway. a must differ from b.
        /// </summary>
        static double Smooth(double a, double b, double x)
        {
            var f = Numbers.Clamp((x - a) / (b - a), 0, 1);
            return f * f * (3 - 2 * f);
        }

        // A fixed number in [0, 1) drawn from the explosion's seed and a salt:
        // it cannot change between two ticks.
        static double Hash(uint seed, uint salt)
        {
            // uint multiplication wraps modulo 2³² in an unchecked context. The mask keeps 24
            // bits, so the result is at most (2²⁴ − 1) / 2²⁴, below 1.
            var h = (seed ^ salt) * 2654435761u;
            var w = (h ^ (h >> 15)) * 2246822519u;
            return ((w ^ (w >> 13)) & 0xFFFFFF) / 16777216.0;
        }

        // The whole shape, from the plan, per explosion. The only hash is the
        // crown's small sigma; everything else is analytic.
        struct Shape
        {
            public double H, Hc, V0, Rc, Hj, Vj, Rj, J0, Span, Jet, Mist;   // Mist ∈ [0.6,1]
            public double Deep, DomeR, Burst;                               // a deep burst's dome and when it bursts
            public double Rb, Tau, Life, Steep;                             // crown bulge, τ, life (s), steepness
        }

        // Built on every frame while an impact lives, so it allocates nothing.
        static Shape Make(FxPlan plan, double gravity, uint seed)
        {
            var s = new Shape();
            // Gravity is floored at 0.5 so square roots and divisions by g stay finite for zero or
            // negative input.
            var g = Math.Max(gravity, 0.5);
            s.H = Splash.ColumnHeight(plan);
            s.DomeR = Splash.DomeRadius(plan);
            // Deep is a 0/1 flag and is used as a multiplier throughout.
            s.Deep = s.DomeR > 0 ? 1 : 0;
            s.Burst = s.Deep > 0 ? 0.25 + Splash.DomeDelay(plan) : 0;
            s.Steep = plan.Warhead != WarheadKind.None && s.Deep <= 0 ? 1 : 0;
            // A shallow hit throws back a crown nearer its whole column height
            // than a deep burst does.
            s.Hc = s.H * (s.Deep > 0 ? 0.45 : 0.62 + 0.10 * Hash(seed, 11));
            // This is the launch speed that reaches Hc: at Hc = 12.4 and g = 9.81, about 15.6 m/s.
            s.V0 = Math.Sqrt(2 * g * s.Hc);
            s.Rc = Numbers.Clamp(0.13 * s.H + 0.30 * Math.Max(plan.Radius, 0.5), 1.2, 0.5 * s.H);
            // A dome sits inside the crown instead of rising above it.
            if (s.Deep > 0) s.Rc = Math.Max(s.Rc, 0.55 * s.DomeR);
            // The jet is the column thrown up once a deep dome bursts; a
            // shallow hit has none.
            s.Jet = s.Deep;
            s.Hj = s.H;
            s.Vj = Math.Sqrt(2 * g * s.Hj);
            s.Rj = Math.Max(0.38 * s.DomeR, 0.5);
            s.J0 = s.Burst;
            // The jet is fed for 30% of the time Vj takes to be spent. At H = 20, Vj ≈ 19.8 m/s
            // and Span ≈ 0.61 s.
            s.Span = 0.30 * s.Vj / g;
            s.Mist = 0.6 + 0.4 * Smooth(1.5, 5.0, plan.VisualEnergyScore);

            // With H = 20, Hc = 12.4 and Radius 6: Rc = 4.4, Rb ≈ 9.46, τ ≈ 0.25 s and Life ≈ 1.37
            // s, or 1.92 s when Steep.
            s.Rb = Numbers.Clamp(0.55 * s.Hc + 0.60 * s.Rc, 2, 0.9 * s.H) * (s.Deep > 0 ? 1.30 : 1);
            s.Tau = Numbers.Clamp(0.08 * Math.Sqrt(s.Rb), 0.10, 0.45);
            s.Life = Numbers.Clamp(0.6 + 0.25 * Math.Sqrt(s.Rb), 0.9, 2.6) * (1 + 0.4 * s.Steep);
            return s;
        }

        // Height of the jet at `t`: the highest of 25 ballistic parcels launched
        // over the jet's span, each slower than the one before.
        static double JetTop(Shape s, double t, double g)
        {
            if (t <= s.J0 || s.Jet <= 0) return 0;
            // Only parcels already launched by t count.
            var end = Math.Min(t, s.J0 + s.Span);
            var top = 0.0;
            for (var i = 0; i <= 24; i++)
            {
                var tj = s.J0 + (end - s.J0) * i / 24;
                // Launch speed falls linearly from Vj at J0 to zero at J0 + Span.
                var u = s.Vj * (1 - (tj - s.J0) / s.Span);
                var dt = t - tj;
                // tj never exceeds t, so dt ≥ 0. Falling parcels give negatives, and the 0 start
                // keeps the top at zero or above.
                top = Math.Max(top, u * dt - 0.5 * g * dt * dt);
            }
            return top;
        }

        // How long the whole display lives: the crown or the jet, whichever
        // lasts longer, then the mist settling, and a second more.
        public static double Duration(FxPlan plan, double gravity)
        {
            if (!Applies(plan)) return 0;
            // A fixed seed makes the duration the same for every explosion's seed.
            var s = Make(plan, gravity, 0);
            var g = Math.Max(gravity, 0.5);
            return Math.Max(s.Burst + s.Life, s.Jet > 0 ? s.J0 + s.Span + 1.4 * s.Vj / g : 0)
                 + MistSeconds(s) * 1.6 + 1.0;
        }

        /// <summary>
        /// Grows with the column: H = 20 gives 2.9 s.
        /// </summary>
        static double MistSeconds(Shape s) { return 2.2 + 0.035 * s.H; }

        // The whole picture, one frame of it: draw data for the shader, and how
        // far (Reach) and how high (Top) the drawn points extend.
        public static SplashFrame Evaluate(FxPlan plan, double age, double gravity, Vec3 travel, Vec3 wind, uint seed)
        {
            var f = new SplashFrame();
            // A negative age or an inapplicable plan yields the default frame, not marked visible.
            if (!Applies(plan) || age < 0) return f;
            var g = Math.Max(gravity, 0.5);
            var s = Make(plan, g, seed);
            var lifetime = Duration(plan, g);
            if (age >= lifetime) return f;

            f.Visible = true;
            // Fades over the last min(4, 0.4 × lifetime) seconds; a lifetime of 8 s fades over the
            // last 3.2 s.
            var fade = 1 - Smooth(lifetime - Math.Min(4, 0.4 * lifetime), lifetime, age);
            // Negative until a deep dome bursts. For a shallow hit Burst is 0, so this equals age.
            var post = age - s.Burst;
            var riseTime = s.V0 / g;
            var life = s.Life;
            var opening = Smooth(0.25 * life, life, post);
            var crown = post > 0 && post < life ? 1.0 : 0.0;

            // Crown: its bulge, τ and life, and how long it has been open.
            f.Crown = new Vec4(s.Rb, s.Tau, life, post > 0 ? post : 0);

            // Sheet: drawn while the crown lives.
            var layer = Numbers.Clamp(0.12 * s.Rb, 0.3, 6);
            f.Sheet = new Vec4(layer, crown * 2.2 / layer * fade, opening, s.Steep);
            // The crown radius r(t) from the header, used only for the reach bound below.
            var rb = post > 0 ? s.Rb * (1 - Math.Exp(-post / s.Tau)) : 0;

            // Column: its top is the ballistic envelope of the jet.
            var sinceJet = age - s.J0;
            var jetSpan = s.Vj / g;
            var jetTop = JetTop(s, age, g);
            var jetLife = Smooth(0.55 * jetSpan, 1.4 * jetSpan, sinceJet);
            // The jet is drawn only once its top clears 0.05.
            f.Jet = new Vec4(s.Rj, jetTop, jetTop > 0.05 ? s.Jet * 2.4 / s.Rj * fade : 0, jetLife);

            // Spray: the crown's own tail, decaying once the crown has opened.
            var settle = MistSeconds(s);
            // Decay starts after 60% of the crown's life.
            var grace = Math.Max(post - 0.6 * life, 0);
            var spray = s.Mist * Smooth(0.3 * life, life, post) * Math.Exp(-grace / settle) * fade * (1 + 0.8 * s.Steep);
            var top = 0.6 * s.Rb;
            var up = 0.35 * s.Rb * (1 + 0.12 * grace);
            var radial = 0.30 * s.Rb * (1 + 0.08 * grace);
            f.Spray = new Vec4(top * (1 - 0.4 * s.Steep), up,
                               Math.Max(0.35 * s.Rb * (1 + 1.2 * s.Steep) - 0.6 * grace, radial * 0.7), spray * 0.14 / Math.Max(up, 0.5));

            // Haze: the jet's own top, settling after the jet is spent.
            var rise = Math.Max(sinceJet - jetSpan, 0);
            var haze = s.Jet * s.Mist * Smooth(0.6 * jetSpan, 1.3 * jetSpan, sinceJet) * Math.Exp(-rise / settle) * fade;
            var radius = Math.Max(2.5 * s.Rj, 0.12 * s.Hj) * (1 + 0.1 * rise);
            f.Haze = new Vec4(radial, haze * 0.14 / Math.Max(radius, 0.5), Math.Max(0.55 * s.Hj - 0.8 * rise, 0.25 * s.Hj), radius);

            // Surge rings: spreading out from the crown and fading as they go.
            var start = s.Burst + (s.Deep > 0 ? 0.3 : 0.8 * riseTime);
            var since = Math.Max(age - start, 0);
            var decay = 1.6;
            var speed = 0.3 * s.V0 + 3;
            var r0 = s.Rc * 1.3 + speed * decay * (1 - Math.Exp(-since / decay));
            var surge = age > start ? s.Mist * Smooth(0, 0.8, since) * Math.Exp(-since / (1.3 * settle)) * fade : 0;
            var aft = 0.12 * s.H + 0.12 * (r0 - s.Rc);
            var width = 0.16 * s.Hc * (1 + 0.25 * Math.Min(since / decay, 2.0));
            // The multiplier is zero for a shallow hit, so only a deep burst shows surge rings.
            f.Surge = new Vec4(r0, aft, width, surge * (s.Deep > 0 ? 0.42 : 0) / Math.Max(aft, 0.5));

            // Foam disc: a deep burst's is wider by its dome.
            var foam = 0.75 * s.Rb + (s.Deep > 0 ? 0.6 * s.DomeR : 0);
            f.Foam = new Vec4(foam, 0.35 * foam, Smooth(0, 0.4, age) * Math.Exp(-age / (1.6 * settle)) * fade, s.Deep);

            // Dome: a deep burst's swelling surface, gone once it bursts.
            if (s.Deep > 0)
            {
                var swell = Smooth(0, s.Burst, age);
                var visible = 1 - Smooth(s.Burst, s.Burst + 0.45, age);
                f.Dome = new Vec4(s.DomeR * (0.6 + 0.4 * swell), 0.7 * s.DomeR * swell,
                                  visible > 0 ? 3 / Math.Max(0.15 * s.DomeR, 0.3) * visible : 0, 0);
            }

            // Drift: along the projectile's travel over the surface.
            var dx = travel.X; var dz = travel.Z;
            var along = Math.Sqrt(dx * dx + dz * dz);
            // ImpactSpeed is floored at 1, and drift tops out at 0.9 × 0.45 = 0.405.
            var drift = Numbers.Clamp(along / Math.Max(plan.ImpactSpeed, 1), 0, 0.9) * 0.45;
            // Below 0.001 of surface travel, as in a vertical entry, the direction is zero instead
            // of dividing by near zero.
            f.Drift = new Vec4(g, along > 0.001 ? dx / along * drift : 0,
                                  along > 0.001 ? dz / along * drift : 0, 0.6 * s.Rb);

            // Wind: takes hold once half the crown's life has passed.
            var windAge = Math.Max(age - 0.5 * life, 0);
            // seed % 997 stays within 0–996.
            f.Wind = new Vec4(wind.X * windAge * 0.8, wind.Z * windAge * 0.8, seed % 997, age);

            // The smallest reach and height that keep every drawn point on
            // screen.
            var drawn = Math.Sqrt(f.Wind.X * f.Wind.X + f.Wind.Y * f.Wind.Y);
            var reach = crown > 0 ? (1.35 * rb + 4 * layer) * (1 + drift) + 1.2 * drift * 1.15 * (1.35 * rb + 4 * layer) : s.Rc;
            var height = crown > 0 ? (1.15 + 0.9 * s.Steep) * (1.35 * rb + 4 * layer) : 0;
            if (f.Jet.Z > 0) { reach = Math.Max(reach, s.Rj * (s.Deep > 0 ? 2.6 : 5) + 0.6 * drawn); height = Math.Max(height, jetTop + s.Rj * 4); }
            if (f.Spray.W > 0) { reach = Math.Max(reach, top * 0.75 + up * 2.3 + drawn); height = Math.Max(height, f.Spray.Z + radial * 2.2); }
            if (f.Haze.Y > 0) { reach = Math.Max(reach, radius * 2.2 + drawn); height = Math.Max(height, f.Haze.Z * 3.2); }
            if (f.Surge.W > 0) { reach = Math.Max(reach, r0 + aft * 2.4 + 0.6 * drawn); height = Math.Max(height, width * 2.2); }
            if (f.Foam.Z > 0) { reach = Math.Max(reach, foam * 1.6 + 0.3 * drawn); }
            if (f.Dome.Z > 0) { reach = Math.Max(reach, f.Dome.X * 1.15); height = Math.Max(height, f.Dome.Y * 1.15); }
            f.Reach = reach;
            // Top never drops below 1.
            f.Top = Math.Max(height, 1);
            return f;
        }
    }
}
