using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>The size and timing of what a water hit throws up.</summary>
    public static class Splash
    {
        /// <summary>
        /// Metres of water column, 0 unless the plan hit water. It grows with the square root of
        /// size times speed and with the energy: radius 6 at 120 m/s and score 5 throws 20 m.
        /// </summary>
        public static double ColumnHeight(FxPlan plan)
        {
            if (plan.Kind != EventKind.WaterImpact) return 0;
            double body = Math.Sqrt(Math.Max(plan.Radius, 0.5) * Math.Max(plan.ImpactSpeed, 1) / 720);
            return Numbers.Clamp(20 * body * (0.5 + 0.1 * plan.VisualEnergyScore), 1, 400);
        }

        /// <summary>
        /// Metres of the dome a burst deep under the water (over 3 m) lifts, 0 otherwise; it
        /// widens with size and depth: radius 6 at 10 m gives 10.4 m.
        /// </summary>
        public static double DomeRadius(FxPlan plan)
        {
            if (plan.Kind != EventKind.WaterImpact || plan.Depth <= 3) return 0;
            return Numbers.Clamp(1.4 * Math.Max(plan.Radius, 0.5) + 0.2 * plan.Depth, 2, 300);
        }

        /// <summary>
        /// Seconds the bubble takes to reach the surface, rising at √(g·radius): 10 m down with
        /// radius 6 takes about 1.3 s.
        /// </summary>
        public static double DomeDelay(FxPlan plan) =>
            Numbers.Positive(plan.Depth) / Math.Max(Math.Sqrt(9.81 * Math.Max(plan.Radius, 0.5)), 1);
    }
}
