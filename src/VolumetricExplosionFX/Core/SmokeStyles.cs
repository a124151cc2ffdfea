using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Which breed of smoke a modern-mode event gets, and how it behaves: a pure static
    /// function of the event.
    /// </summary>
    public static class SmokeStyles
    {
        /// <summary>Bands of column, billow and creep at the event's draw, puffing beyond them.</summary>
        public static SmokeStyle Choose(FxPlan plan, double chance)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern) return SmokeStyle.None;
            double soot = Numbers.Clamp(plan.Soot, 0, 1);
            double chance0 = Numbers.Clamp(chance, 0, 1 - 1e-6); // draw in [0,1)
            // At soot 0 the cuts are Column below 0.20, Billow below 0.45, Creep below 0.75, and
            // Puffing for the rest. At soot 1 the cuts move to 0.35, 0.70 and 0.85.
            double columnBand = 0.20 + 0.15 * soot;
            double billowBand = columnBand + 0.25 + 0.10 * soot;
            double creepBand = billowBand + 0.30 - 0.15 * soot;
            if (chance0 < columnBand) return SmokeStyle.Column;
            if (chance0 < billowBand) return SmokeStyle.Billow;
            if (chance0 < creepBand) return SmokeStyle.Creep;
            return SmokeStyle.Puffing;
        }

        /// <summary>
        /// Rise speed, size and drift multipliers the emitter rolls into each new streamer.
        /// </summary>
        public static void Shape(SmokeStyle style, out double rise, out double size, out double drift)
        {
            switch (style)
            {
                case SmokeStyle.Column:
                    rise = 1.45; size = 0.7; drift = 0.6; break;
                case SmokeStyle.Billow:
                    rise = 0.8; size = 1.45; drift = 0.9; break;
                case SmokeStyle.Creep:
                    rise = 0.45; size = 1.25; drift = 1.7; break;
                // Puffing and None both get unit multipliers.
                default:
                    rise = 1; size = 1; drift = 1; break;
            }
        }

        /// <summary>The puffing style's 0.35 Hz pulsed emission; steady at 1 for the others.</summary>
        public static double Pulse(SmokeStyle style, double age, double phase)
        {
            if (style != SmokeStyle.Puffing) return 1;
            // The period is about 2.86 s. The negative half of the sine is cut to 0, so for half
            // of each cycle emission sits at the 0.25 floor.
            double s = Math.Max(0, Math.Sin(age * 2 * Math.PI * 0.35 + phase));
            // Emission peaks at 1.85 and averages 0.65 over a cycle.
            return 0.25 + 1.6 * s * s;
        }
    }
}
