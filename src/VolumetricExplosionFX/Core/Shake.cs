using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>How a blast's pressure wave shakes the camera: its speed, strength and envelope.</summary>
    public static class Shake
    {
        /// <summary>m/s of sound: 343 in sea-level air, 295 in the cold thin air above.</summary>
        public static double Speed(double air) => 295 + 48 * Numbers.Clamp(air, 0, 1);

        /// <summary>
        /// Degrees of shake at a distance in metres. A blast reaches 30 m at score 3 and ten
        /// times as far every 2.9 points (a nuke ten times further again); past four reaches
        /// nothing arrives. Air carries it, and so does water over a dome; in vacuum without a
        /// dome nothing does. Score 6 at 100 m: reach 336 m, amplitude about 1.3 degrees.
        /// </summary>
        public static double Amplitude(double score, double distance, double air, double dome, bool nuclear)
        {
            double medium = Numbers.Clamp(air, 0, 1) + (dome > 0 ? 0.5 : 0);
            double strength = Numbers.Clamp(0.4 * (score - 2.5), 0, 3) * (nuclear ? 2 : 1);
            if (medium < 0.01 || strength <= 0) return 0;
            double reach = 30 * Math.Pow(10, 0.35 * (score - 3)) * (nuclear ? 10 : 1);
            double d = Math.Max(distance, 0) / reach;
            if (d > 4) return 0;
            return strength * Math.Min(medium, 1) / (1 + d * d);
        }

        /// <summary>Seconds a jolt lasts: 0.7 s at score 4, three times that for a nuke, half a second more over a dome.</summary>
        public static double Duration(double score, bool nuclear, double dome) =>
            Numbers.Clamp(0.4 + 0.15 * (score - 2), 0.3, 3) * (nuclear ? 3 : 1) + (dome > 0 ? 0.5 : 0);

        /// <summary>
        /// 0..1: up in 50 ms, then down as the square of the time left; 0 before the start and
        /// after the end. Halfway through it is 0.25.
        /// </summary>
        public static double Envelope(double age, double duration)
        {
            if (age < 0 || duration <= 0 || age > duration) return 0;
            double left = 1 - age / duration;
            return Math.Min(1, age / 0.05) * left * left;
        }
    }
}
