using System;

namespace VolumetricExplosionFX.Core
{
    public static class ExplosionLight
    {
        /// <summary>
        /// Hermite smoothstep: 0 at or below a, 1 at or above b, with zero slope at both ends; a
        /// and b must differ.
        /// </summary>
        private static double Smooth(double a, double b, double x)
        {
            double t = Numbers.Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }

        // White-hot core, paling towards yellow and orange as the glow fades.
        public static Vec3 Colour(VolumeState s)
        {
            double fire = Numbers.Clamp(Math.Max(s.FireHeat, s.Heat), 0, 1);
            double glow = Numbers.Clamp(s.Glow, 0, 1);
            // Fading colour: green rises from 0.42 to 0.78 and blue from 0.12 to 0.45 as fire goes
            // from 0 to 1.
            double rAt = 1.0, gAt = 0.42 + 0.36 * fire, bAt = 0.12 + 0.33 * fire * fire;
            // White flame pulls green and blue at most 60% of the way towards 0.86 and 0.72.
            double w = Numbers.Clamp(s.WhiteFlame, 0, 1) * 0.6;
            gAt += (0.86 - gAt) * w;
            bAt += (0.72 - bAt) * w;
            // Hot blue is 0.96 at Atmosphere 0 and 0.82 at Atmosphere 1.
            double rHot = 1.0, gHot = 0.95, bHot = 0.88 - 0.06 * s.Atmosphere + 0.08 * (1 - s.Atmosphere);
            return new Vec3(rAt + (rHot - rAt) * glow, gAt + (gHot - gAt) * glow, bAt + (bHot - bAt) * glow);
        }

        // Floored so a small fireball doesn't lose its footprint entirely.
        public static double Range(VolumeState s, double fireballRadius, double domeRadius)
        {
            double footprint = Math.Max(Math.Max(fireballRadius * 8, domeRadius * 2), 6);
            // Radius 1 and a small dome give footprint 8, so range runs from 23 with no glow to
            // 41.4 at full glow.
            return Numbers.Clamp((footprint + 15) * (1 + 0.8 * Numbers.Clamp(s.Glow, 0, 1)), 15, 400);
        }

        // How much a lamp matters, falling off with its distance from the camera
        // relative to its range.
        public static double Priority(double intensity, double range, double cameraDistance)
        {
            if (intensity <= 0.03 || range <= 0) return 0;
            // Range is floored at 1 so a tiny range can't blow up the falloff.
            double d = cameraDistance / Math.Max(range, 1);
            return intensity * range / (1 + d * d * 4);
        }

        // Picks up to 'max' entries with positive priority, highest first; returns how
        // many were written to 'order'.
        public static int Select(double[] priority, int count, int max, bool[] chosen, int[] order)
        {
            int n = 0;
            // Reset here so the caller can reuse the buffers; priority and chosen need at least
            // count entries, order at least max.
            for (int i = 0; i < count; i++) chosen[i] = false;
            for (int k = 0; k < max; k++)
            {
                int best = -1;
                for (int i = 0; i < count; i++)
                    if (!chosen[i] && priority[i] > 0 && (best < 0 || priority[i] > priority[best]))
                        best = i;
                if (best < 0) break;
                chosen[best] = true;
                order[n++] = best;
            }
            return n;
        }

        public static double LampScore(double intensity, double range, double distance, double size,
                                       bool spot, double angleToCloud, double halfAngle)
        {
            if (intensity <= 0.05 || range <= 0) return 0;
            if (distance - size > range) return 0;  // the point term is already below the threshold
            // The spot cone is widened by the cloud's angular radius; at size 5 and distance 10
            // that is asin(0.5), 30 degrees. The test is skipped when the lamp is inside the
            // cloud.
            if (spot && distance > size
                && angleToCloud > halfAngle + Math.Asin(Numbers.Clamp(size / distance, 0, 1))) return 0;
            // Distance is taken to the cloud's near surface, so a lamp inside it scores its full
            // intensity.
            double nd = Math.Max(0, distance - size) / range;
            return intensity / (1 + nd * nd * 8);
        }

        // Scaled by the fraction of the fire in view, fading out over 0.18 s.
        public static double FallbackFlash(double fireFraction, double age)
        {
            // Peak 3 at age 0 with all the fire in view; at 0.09 s it is 3 × 0.25 = 0.75.
            return 3 * Numbers.Clamp(fireFraction, 0, 1)
                * Math.Pow(Numbers.Clamp(1 - age / 0.18, 0, 1), 2);
        }

        // Two incommensurate sines, faded in with the fireball's age.
        public static double Flicker(double age, double phase)
        {
            // No flicker before 0.2 s, full amplitude after 0.4 s, keeping the result within 0.85
            // to 1.15.
            return 1 + 0.15 * Smooth(0.20, 0.40, age)
                 * (0.6 * Math.Sin(age * 13.7 + phase) + 0.4 * Math.Sin(age * 23.3 + phase * 2.3));
        }
    }
}
