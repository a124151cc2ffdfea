/*
 * Adjusts an explosion plan's colours and fractions for fuel mix, burial depth, ground colour and
 * per-charge randomness, and picks smoke tones from it. Apply, Vary and GroundDust edit the plan
 * in place and return early unless its Look is modern, and SmokeMix then returns a zero Vec4;
 * OreDust checks only for a null plan, and OreColour takes no plan. GroundDust stores the Classify
 * result in Surface and moves DustR/G/B, which SmokeMix reads for ground-impact smoke, so it must
 * run first for those tones to show ground colour.
 */
using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Fuel-chemistry and ground effects on plans. Only modern looks are
    /// changed: every plan call is a no-op when Look is null or not modern.
    /// </summary>
    public static class Chemistry
    {
        /// <summary>
        /// Linear blend with no clamp on t: t=0 gives a and t=1 gives b, so callers keep t within
        /// 0..1.
        /// </summary>
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Hydrogen/Monopropellant/BrownGas recolouring and too-deep blasts
        /// turning to vapour.
        /// </summary>
        public static void Apply(FxPlan plan)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern)
            {
                return;
            }
            // A deeply buried blast has little air to burn in, so it turns
            // mostly to vapour instead of a burning plume.
            if (plan.Depth > 3.0)
            {
                // Fire drops to 8% of itself, while vapour is only ever raised to at least 0.6,
                // never lowered.
                plan.FireFraction *= 0.08;
                plan.SmokeFraction = 0.0;
                plan.Soot = 0.0;
                plan.WhiteFlame = 0.0;
                plan.VaporFraction = Math.Max(plan.VaporFraction, 0.6);
                plan.SmokeR = 0.92;
                plan.SmokeG = 0.94;
                plan.SmokeB = 0.96;
            }

            // Clamping keeps a blend weight from overshooting its target colour; shares of 0.01 or
            // less are skipped.
            double h = Numbers.Clamp(plan.Hydrogen, 0.0, 1.0);
            double m = Numbers.Clamp(plan.Mono, 0.0, 1.0);
            double b = Numbers.Clamp(plan.Brown, 0.0, 1.0);
            // The three fuel blocks compound in order: each blend starts from the colour left by
            // the one before, and soot factors multiply, so h=1 leaves 10% soot and a following
            // m=0.5 halves that to 5%.
            if (h > 0.01)
            {
                plan.Soot *= 1.0 - 0.9 * h;
                plan.WhiteFlame = Math.Max(plan.WhiteFlame, 0.25 * h);
                plan.SmokeR = Lerp(plan.SmokeR, 0.86, h);
                plan.SmokeG = Lerp(plan.SmokeG, 0.87, h);
                plan.SmokeB = Lerp(plan.SmokeB, 0.89, h);
            }
            if (m > 0.01)
            {
                // At m=1 soot is removed, burnable mass falls to 40% and fire to 55%.
                plan.Soot *= 1.0 - m;
                plan.WhiteFlame = Math.Max(plan.WhiteFlame, 0.15 * m);
                plan.BurnableKg *= 1.0 - 0.6 * m;
                plan.FireFraction *= 1.0 - 0.45 * m;
                plan.VaporFraction = Math.Max(plan.VaporFraction, 0.5 * m);
                plan.SmokeR = Lerp(plan.SmokeR, 0.86, m);
                plan.SmokeG = Lerp(plan.SmokeG, 0.82, m);
                plan.SmokeB = Lerp(plan.SmokeB, 0.70, m);
            }
            // Applied last, so at b=1 the smoke ends at exactly this rust tone whatever came
            // before.
            if (b > 0.01)
            {
                plan.Soot *= 1.0 - 0.5 * b;
                plan.SmokeR = Lerp(plan.SmokeR, 0.62, b);
                plan.SmokeG = Lerp(plan.SmokeG, 0.31, b);
                plan.SmokeB = Lerp(plan.SmokeB, 0.12, b);
            }
        }

        /// <summary>
        /// Charge-to-charge variance, kept within tight ranges.
        /// </summary>
        public static void Vary(FxPlan plan, uint seed)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern)
            {
                return;
            }
            // The four draws below are taken in a fixed order, so reordering them changes which
            // value each field gets for a given seed.
            SplitRandom r = new SplitRandom(seed ^ 0x4348454Du);
            plan.BurnableKg *= r.Range(0.7, 1.25);
            // Warm scales all channels together; tilt is added to red and taken from blue,
            // shifting hue without touching green.
            double warm = r.Range(0.82, 1.12);
            double tilt = r.Range(-0.035, 0.035);
            plan.SmokeR = Numbers.Clamp(plan.SmokeR * warm + tilt, 0.0, 1.0);
            plan.SmokeG = Numbers.Clamp(plan.SmokeG * warm, 0.0, 1.0);
            plan.SmokeB = Numbers.Clamp(plan.SmokeB * warm - tilt, 0.0, 1.0);
            plan.Soot = Numbers.Clamp(plan.Soot * r.Range(0.75, 1.25), 0.0, 1.0);
        }

        /// <summary>Ground colour into a surface type.</summary>
        public static GroundKind Classify(double r, double g, double b)
        {
            double l = (r + g + b) / 3.0;
            double sat = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            // Tests run in order and the first match wins: (0.8,0.8,0.8) is Snow, (0.3,0.5,0.3) is
            // Grass, (0.7,0.55,0.35) with l≈0.53 is Sand, and (0.3,0.3,0.32) is Rock.
            if (l > 0.68 && sat < 0.12)
            {
                return GroundKind.Snow;
            }
            if (g - Math.Max(r, b) > 0.03)
            {
                return GroundKind.Grass;
            }
            if (r > g && g > b && r - b > 0.12 && l > 0.42)
            {
                return GroundKind.Sand;
            }
            if (sat < 0.06)
            {
                return GroundKind.Rock;
            }
            // Anything left, such as a dark brown (0.4,0.3,0.2) whose l=0.3 fails the Sand
            // brightness test.
            return GroundKind.Soil;
        }

        /// <summary>
        /// The ground itself becomes dust, in the colour of what it is.
        /// </summary>
        public static void GroundDust(FxPlan plan, double r, double g, double b)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern)
            {
                return;
            }
            // Surface is set before any early return, so it is recorded even when the dust colour
            // is not changed.
            plan.Surface = Classify(r, g, b);
            if (plan.Surface == GroundKind.Snow)
            {
                plan.DustR = 0.9;
                plan.DustG = 0.92;
                plan.DustB = 0.95;
                return;
            }
            // Green excess is scaled by 4, so an excess of 0.25 or more gives 1, take becomes 0
            // and grass leaves the dust as it was.
            double green = Numbers.Clamp((g - Math.Max(r, b)) * 4.0, 0.0, 1.0);
            double luma = (r + g + b) / 3.0;
            // Blend weight: 0.85 for sand, 0.6 otherwise, cut by greenness; a green excess of 0.1
            // gives 0.6×0.6=0.36.
            double take = (plan.Surface == GroundKind.Sand ? 0.85 : 0.6) * (1.0 - green);
            if (take <= 0.01)
            {
                return;
            }
            // Keeps 60% of each channel's distance from luma, then brightens by 15%; r=0.7 with
            // luma≈0.533 gives ≈0.728.
            double tr = Numbers.Clamp((luma + (r - luma) * 0.6) * 1.15, 0.05, 0.95);
            double tg = Numbers.Clamp((luma + (g - luma) * 0.6) * 1.15, 0.05, 0.95);
            double tb = Numbers.Clamp((luma + (b - luma) * 0.6) * 1.15, 0.05, 0.95);
            plan.DustR += (tr - plan.DustR) * take;
            plan.DustG += (tg - plan.DustG) * take;
            plan.DustB += (tb - plan.DustB) * take;
        }

        /// <summary>
        /// One smoke tone. A ground impact grows ground-coloured smoke in part
        /// of its cloud.
        /// </summary>
        public static Vec4 SmokeMix(FxPlan plan, double pick)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern)
            {
                return default(Vec4);
            }
            double luma = (plan.SmokeR + plan.SmokeG + plan.SmokeB) / 3.0;
            // The fractional part of pick×3 sweeps 0..1 three times over pick 0..1, giving alpha
            // 0.5..0.85; pick 0.5 gives 0.675.
            double alpha = 0.5 + 0.35 * Numbers.Clamp((pick * 3.0) % 1.0, 0.0, 1.0);
            // Brown is read unclamped here; above 0.3 it returns the fixed orange whatever pick
            // is, with alpha capped at 0.95.
            if (plan.Brown > 0.3)
            {
                return new Vec4(0.80, 0.42, 0.13, Numbers.Clamp(0.55 + 0.40 * plan.Brown, 0.0, 0.95));
            }
            if (luma > 0.6)
            {
                return new Vec4(luma * 0.62, luma * 0.60, luma * 0.58, alpha * 0.8);
            }
            // On ground impacts the lowest 35% of picks take the dust colour, darkened most in
            // blue.
            if (plan.Kind == EventKind.GroundImpact && pick < 0.35)
            {
                return new Vec4(plan.DustR * 0.8, plan.DustG * 0.75, plan.DustB * 0.7, alpha);
            }
            // Other picks split between a dark grey below 0.7 and a lighter grey above.
            if (pick < 0.7)
            {
                return new Vec4(0.58, 0.57, 0.55, alpha);
            }
            return new Vec4(0.80, 0.81, 0.83, alpha * 0.8);
        }

        /// <summary>Ore-bearing dust saturation.</summary>
        public static double OreDust(FxPlan plan)
        {
            if (plan == null || plan.OreKg <= 0.0)
            {
                return 0.0;
            }
            // Saturating curve: 400 kg gives 0.5 and 1200 kg gives 0.75, approaching 1.
            return Numbers.Clamp(plan.OreKg / (plan.OreKg + 400.0), 0.0, 1.0);
        }

        /// <summary>
        /// Keeps 70% of the dust colour and adds a fixed warm offset; a channel of 0.5 in X becomes
        /// 0.485.
        /// </summary>
        public static Vec3 OreColour(Vec3 dust)
        {
            return new Vec3(
                dust.X * 0.7 + 0.135,
                dust.Y * 0.7 + 0.108,
                dust.Z * 0.7 + 0.081);
        }
    }
}
