using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>Atmospheric re-entry numbers, a pure function of a plan.</summary>
    public static class Reentry
    {
        /// <summary>The slowest impact that runs the upper-atmosphere branch.</summary>
        public const double MinSpeed = 900;

        /// <summary>Gates the special upper-atmosphere branch.</summary>
        public static bool Applies(FxPlan plan, bool surface, double airSpeed)
        {
            // plan must not be null. Both atmosphere bounds are strict: it must lie between 0.0002
            // and 0.45.
            double k = Numbers.Clamp(plan.Atmosphere, 0, 1);
            return !surface && plan.Kind == EventKind.Destruction
                && airSpeed >= MinSpeed && k > 0.0002 && k < 0.45;
        }

        /// <summary>
        /// The planner: how many glowing trails, how they drag, spread and glow, the flash and
        /// wake, and how many leave smoke, all within the particle budget.
        /// </summary>
        public static ReentryPlan Plan(FxPlan plan, bool surface, double airSpeed, int budget)
        {
            ReentryPlan f = new ReentryPlan();
            // With fewer than 8 particles the plan stays the inactive default.
            if (!Applies(plan, surface, airSpeed) || budget < 8) return f;
            double k = Numbers.Clamp(plan.Atmosphere, 0, 1);
            // This is the cube of speed against 2500: 2500 gives 1, while 900 gives 0.047 and is
            // clamped to 0.1.
            double scale = Numbers.Clamp(Math.Pow(airSpeed / 2500.0, 3), 0.1, 2.5);
            double radius = Numbers.Clamp(plan.Radius, 0.5, 30);

            f.Active = true;
            // For example, score 2 at 2500 gives 14 + 10 + 18 = 42 trails, which the budget may
            // cut further.
            f.Count = (int)Math.Min(Numbers.Clamp(14
                + plan.VisualEnergyScore * 5 + 18 * Math.Min(scale, 1.5), 12, 96), budget);
            double drag = 0.02 + 1.6 * k;
            f.DragMin = drag * 0.3;
            f.DragMax = drag * 3.5;
            f.Spread = Numbers.Clamp(25 + 0.02 * airSpeed, 25, 120);
            f.HeadSize = Numbers.Clamp(0.8 + 0.4 * radius, 1.0, 6) * (0.8 + 0.4 * Math.Min(scale, 1));
            f.TrailWidth = Numbers.Clamp(0.5 + 0.25 * radius, 0.6, 4);
            f.GlowSeconds = Numbers.Clamp(2.5 + 3.0 * scale, 2.5, 9);
            f.FlareShare = 0.18;
            f.FlashSize = Numbers.Clamp(6 * radius, 4, 120);
            f.FlashSeconds = Numbers.Clamp(0.25 + 0.1 * radius, 0.25, 1.2);
            f.WakeLength = Numbers.Clamp(airSpeed * 0.12, 60, 600);
            // The smoke share (k − 0.05)·4 tops out at 0.5 from k 0.175. For example, 42 trails at
            // k 0.1 give 8.4, truncated to 8.
            f.SmokeTrails = k > 0.05 ? (int)Numbers.Clamp(f.Count * Numbers.Clamp((k - 0.05) * 4, 0, 0.5), 0, 24) : 0;
            return f;
        }

        /// <summary>
        /// The gas-cloud emergence time from the fireball's radius and the air's density,
        /// infinite at near vacuum.
        /// </summary>
        public static double GasTime(double air, double fireballRadius)
        {
            air = Numbers.Clamp(air, 0, 1);
            if (air < 0.002) return double.PositiveInfinity;
            // For example, radius 10 in full air gives 0.8 s, and a quarter of the air doubles it.
            return Numbers.Clamp((0.45 + 0.035 * Math.Max(fireballRadius, 0)) / Math.Sqrt(air), 0.35, 60);
        }
    }
}
