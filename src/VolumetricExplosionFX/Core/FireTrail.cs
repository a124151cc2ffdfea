using System;

namespace VolumetricExplosionFX.Core
{
    // Multi-stage fuel trail / chained fireballs: the classic flip-and-scatter aftermath where a
    // plane that kept flying slides across the ground leaving a line of secondary fireballs, each
    // weaker. Pure math — no Unity. Deterministic for a seed.
    public static class FireTrail
    {
        public const int MaxSteps = 5;

        // Fills up to MaxSteps entries and returns how many are used (0 = no trail: too slow,
        // nothing left to burn, or a missing impact size). Each step trades a bit of kinetic energy
        // and fuel for a small hop along the ground with a bounded sideways wander — early steps
        // are the big fireballs, later ones fade to ignition bursts/pockets.
        public static int Plan(double horizontalSpeed, double fireballRadius, double burnableKg,
            FireTrailStep[] steps, uint seed = 0)
        {
            var rnd = new SplitRandom(seed ^ 0xF1AE7u);
            if (steps == null || horizontalSpeed < 25.0 || burnableKg < 30.0 || fireballRadius <= 0.0)
            {
                return 0;
            }

            double r = Math.Max(fireballRadius, 2.0);
            int maxCount = Math.Min(MaxSteps, steps.Length);
            // About one step per 35 m/s, never fewer than one: 100 m/s rounds 2.86 up to 3 steps.
            int count = (int)Numbers.Clamp(Math.Round(horizontalSpeed / 35.0), 1.0, maxCount);
            // Trail length is 60% of speed, kept between 2.2 and 12 radii: 100 m/s with r = 10
            // gives 60.
            double total = Numbers.Clamp(horizontalSpeed * 0.6, 2.2 * r, 12.0 * r);
            double gapSpeed = 0.55 * horizontalSpeed;

            double side = 0.0;
            // Each step makes four random draws in a fixed order, so reordering them changes every
            // trail for a seed.
            for (int i = 0; i < count; i++)
            {
                // Step i lands in its own slot, (i+0.3 .. i+0.95)/count of the total, so distances
                // always increase.
                double d = total * (i + 0.3 + 0.65 * rnd.Next()) / count;
                // Sideways random walk, moving at most 1.1 radii per step and bounded to ±2.6
                // radii.
                side = Numbers.Clamp(side + (rnd.Next() * 2.0 - 1.0) * 1.1 * r, -2.6 * r, 2.6 * r);
                steps[i] = new FireTrailStep
                {
                    Distance = d,
                    Delay = d / gapSpeed * (0.85 + 0.3 * rnd.Next()),
                    Fuel = 0.5 * Math.Pow(0.72, i) * (0.55 + 0.9 * rnd.Next()),
                    // keeps ~60% of the leader's speed and sheds 10% per step, floored at 20%.
                    Speed = horizontalSpeed * Math.Max(0.2, 0.6 - 0.1 * i),
                    Side = side
                };
            }
            return count;
        }
    }
}
