/*
 * Works out when the lingering smoke layer begins and builds its puffs from a VolumeState's lobes
 * and stem, and derives the side effects: wind vectors, a lightning rate, after-heat glow,
 * cook-off pops and a grass creep speed. Each random method seeds its own SplitRandom from the
 * seed XORed with a fixed salt, so one seed gives repeatable draws per effect. Nothing here
 * assigns SceneWind; the modern Wind overload only reads it. Build fills a caller-owned array,
 * returns how many slots it wrote, and uses Puff for each particle.
 */
using System;

namespace VolumetricExplosionFX.Core
{
    // Aftermath. Two layers that outlive the fireball: the smoke that stays
    // behind (a large volumetric, slower rise, longer lived), and the derived
    // effects — wind, lightning, after-heat, secondary cook-offs, grass creep —
    // computed off existing fields.
    public static class Aftermath
    {
        /// <summary>
        /// Shared by every caller; while it stays near zero, the modern Wind overload falls back to
        /// the seeded wind.
        /// </summary>
        public static Vec3 SceneWind;

        public static double Start(FxPlan plan, double tempo = 1d)
        {
            // Infinity means the aftermath never starts: thin air, little fire, or no fireball.
            if (Numbers.Clamp(plan.Atmosphere, 0d, 1d) < 0.05 || plan.FireFraction < 0.05 || VolumeEvolution.FireballRadius(plan) <= 0d)
            {
                return double.PositiveInfinity;
            }
            // Takes the later of two times, e.g. fireball duration 4, tempo 1, speed 1 gives 3,
            // real duration 10 gives 5.5, so 5.5.
            return Math.Max(0.75 * VolumeEvolution.FireballDuration(plan) * tempo / Reconfig.Speed(plan), 0.55 * VolumeEvolution.RealDuration(plan));
        }

        public static Vec3 NewSceneWind(uint seed)
        {
            SplitRandom rnd = new SplitRandom(seed ^ 6088677u);
            double angle = rnd.Next() * Math.PI * 2d;
            // Multiplying two uniform draws skews speeds toward the low end of 0.6 to 3.0.
            double speed = 0.6 + 2.4 * rnd.Next() * rnd.Next();
            return new Vec3(Math.Cos(angle) * speed, 0d, Math.Sin(angle) * speed);
        }

        public static Vec3 Wind(uint seed, double air, bool modern)
        {
            if (!modern || SceneWind.Length < 1e-06)
            {
                return Wind(seed, air);
            }
            SplitRandom rnd = new SplitRandom(seed ^ 1464421956u);
            // Turn is within ±0.2 radians and gust is within 0.85 to 1.15; the X/Z lines below
            // rotate SceneWind about the vertical axis.
            double turn = (rnd.Next() - 0.5) * 0.4;
            double gust = 0.85 + 0.3 * rnd.Next();
            double cos = Math.Cos(turn);
            double sin = Math.Sin(turn);
            double scale = gust * Numbers.Clamp(air, 0d, 1d);
            return new Vec3((SceneWind.X * cos - SceneWind.Z * sin) * scale, 0d, (SceneWind.X * sin + SceneWind.Z * cos) * scale);
        }

        public static double LightningRate(FxPlan plan, double age)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern || plan.Atmosphere < 0.3 || plan.VisualEnergyScore < 6.5)
            {
                return 0d;
            }
            if (plan.Warhead == WarheadKind.Emp || plan.Warhead == WarheadKind.Structure)
            {
                return 0d;
            }
            // Within the window, the rate is full until 60% of it and then falls linearly to zero
            // at its end.
            double window = plan.Warhead == WarheadKind.Nuke ? 25 : 12;
            if (age < 1.5 || age > window)
            {
                return 0d;
            }
            double fade = 1d - Numbers.Clamp((age - 0.6 * window) / (0.4 * window), 0d, 1d);
            // Example: a nuke at age 20 gives fade (20-15)/10 = 0.5; a score of 8.5 gives 1.25, so
            // the rate is 0.625.
            return (0.35 + 0.45 * (plan.VisualEnergyScore - 6.5)) * fade;
        }

        public static double Afterheat(double fireEnd, double age)
        {
            if (fireEnd <= 0d || age < fireEnd || age > fireEnd + 60d)
            {
                return 0d;
            }
            // Decays with a 25 s constant and is ramped to zero over the last 10 s of the 60 s
            // window.
            return 0.3 * Math.Exp(-(age - fireEnd) / 25d) * (1d - Numbers.Clamp((age - fireEnd - 50d) / 10d, 0d, 1d));
        }

        public static int Pops(FxPlan plan, uint seed, double radius, Pop[] output)
        {
            if (output == null || plan == null || plan.Look == null || !plan.Look.Modern || plan.Atmosphere < 0.05)
            {
                return 0;
            }
            // Only the default warhead kind with at least 300 kg burnable and depth at most 3 gets
            // pops.
            if (plan.Warhead != default(WarheadKind) || plan.BurnableKg < 300d || plan.Depth > 3d)
            {
                return 0;
            }
            SplitRandom rnd = new SplitRandom(seed ^ 37013u);
            // The count is drawn before the 25% skip so the stream order stays fixed; e.g. 3000 kg
            // gives 3 plus up to 2, truncated and clamped to 1..5, then capped by output length.
            int count = Math.Min(output.Length, (int)Numbers.Clamp(1d + Math.Log10(plan.BurnableKg / 300d) * 2d + rnd.Next() * 2d, 1d, 5d));
            if (rnd.Next() < 0.25)
            {
                return 0;
            }
            for (int i = 0; i < count; i++)
            {
                double angle = rnd.Next() * Math.PI * 2d;
                // The square root spreads pops evenly by area across the ring from 0.2 to 1
                // radius.
                double distance = radius * (0.2 + 0.8 * Math.Sqrt(rnd.Next()));
                output[i] = new Pop
                {
                    At = 2d + 13d * rnd.Next(),
                    X = Math.Cos(angle) * distance,
                    Z = Math.Sin(angle) * distance,
                    Size = Numbers.Clamp(0.6 + 0.25 * Math.Pow(plan.BurnableKg, 1d / 3d) * (0.5 + rnd.Next()), 0.8, 4d)
                };
            }
            return count;
        }

        public static double CreepSpeed(FxPlan plan)
        {
            if (plan == null || plan.Look == null || !plan.Look.Modern || plan.Surface != GroundKind.Grass || plan.Atmosphere < 0.5)
            {
                return 0d;
            }
            return 0.25;
        }

        public static Vec3 Wind(uint seed, double air)
        {
            SplitRandom rnd = new SplitRandom(seed ^ 1464421956u);
            double angle = rnd.Next() * Math.PI * 2d;
            double speed = (0.8 + 2.6 * rnd.Next()) * Numbers.Clamp(air, 0d, 1d);
            return new Vec3(Math.Cos(angle) * speed, 0d, Math.Sin(angle) * speed);
        }

        public static int Build(VolumeState s, FxPlan plan, uint seed, Vec3 wind, bool surface, AftermathPuff[] output)
        {
            if (output == null || output.Length == 0 || s.BoxRadius <= 0d)
            {
                return 0;
            }
            double air = Numbers.Clamp(plan.Atmosphere, 0d, 1d);
            SplitRandom rnd = new SplitRandom(seed ^ 11501074u);
            double box = s.BoxRadius;
            // The fire body and soot term is clamped to 0.2..0.85, then scaled by 0.6..1.0 for air
            // and by 0.7.
            double alpha = Numbers.Clamp(0.2 + 0.75 * Math.Min(1d, s.FireBody * 2.2 + 0.25 * plan.Soot), 0.2, 0.85) * (0.6 + 0.4 * air) * 0.7;

            double largest = 0d;
            for (int i = 0; i < 4; i++)
            {
                largest = Math.Max(largest, s.Lobe(i).Radius * box);
            }
            // A largest lobe under 0.5 units yields no smoke.
            if (largest < 0.5)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < 4 && count < output.Length; i++)
            {
                LobeState lobe = s.Lobe(i);
                double lobeRadius = lobe.Radius * box;
                // Lobes under 30% of the largest add no puffs.
                if (lobeRadius < 0.3 * largest)
                {
                    continue;
                }
                Vec3 center = lobe.Center * box;
                // Gives 7 puffs for the largest lobe and 4 for one at 30% (4.2 truncated).
                int puffs = (int)Numbers.Clamp(3d + 4d * lobeRadius / largest, 4d, 7d);
                for (int j = 0; j < puffs && count < output.Length; j++)
                {
                    Vec3 direction = rnd.Direction();
                    // The cube root spreads offsets evenly through the sphere's volume; outer
                    // puffs come out slightly smaller.
                    double depth = Math.Pow(rnd.Next(), 1d / 3d);
                    Vec3 offset = direction * (lobeRadius * 0.6 * depth);
                    double size = Math.Max(lobeRadius, 0.5 * largest) * rnd.Range(1.2, 1.6) * (1.1 - 0.25 * depth);
                    Vec3 position = center + offset;
                    if (surface)
                    {
                        // On a surface, the center is raised to at least 0.3 of the size so the
                        // puff does not sink below ground.
                        position = new Vec3(position.X, Math.Max(position.Y, size * 0.3), position.Z);
                    }
                    AftermathPuff puff = Puff(position, offset, size, alpha * 0.75, air, wind, ref rnd);
                    // Puffs above the lobe center get extra lift in proportion to their height;
                    // lower ones get none.
                    puff.Velocity = puff.Velocity + new Vec3(0d, Math.Max(0d, offset.Y / Math.Max(lobeRadius, 1e-06)) * 1.6 * air, 0d);
                    output[count++] = puff;
                }
            }

            LobeState stem = s.Stem;
            if (surface && s.StemDensity > 0.05 && stem.Radius > 0d)
            {
                double stemRadius = stem.Radius * box;
                double stemHeight = stem.Center.Y * box * 2d;
                // Example: height 20 and radius 2.5 give 20/4 = 5 puffs, within 2..6.
                int puffs = (int)Numbers.Clamp(stemHeight / (stemRadius * 1.6), 2d, 6d);
                for (int j = 0; j < puffs && count < output.Length; j++)
                {
                    double size = stemRadius * rnd.Range(2.2, 2.8);
                    // Puffs sit at the midpoints of equal height bands up the stem.
                    double height = Math.Max(stemHeight * (j + 0.5) / puffs, size * 0.3);
                    Vec3 position = new Vec3(stem.Center.X * box + rnd.Range(-0.3, 0.3) * stemRadius, height, stem.Center.Z * box + rnd.Range(-0.3, 0.3) * stemRadius);
                    output[count++] = Puff(position, default(Vec3), size, alpha * Numbers.Clamp(s.StemDensity * 1.5, 0.3, 1d), air, wind, ref rnd);
                }
            }
            return count;
        }

        /// <summary>
        /// Passing rnd by ref advances the caller's stream, so draw order here affects all later
        /// puffs; life is 25..50 scaled down to 60% in empty air.
        /// </summary>
        private static AftermathPuff Puff(Vec3 position, Vec3 offset, double size, double alpha, double air, Vec3 wind, ref SplitRandom rnd)
        {
            Vec3 rise = new Vec3(0d, (0.5 + 1.6 * air) * rnd.Range(0.7, 1.3), 0d);
            return new AftermathPuff
            {
                Position = position,
                Velocity = rise + offset * 0.05 + wind * rnd.Range(0.8, 1.2),
                Size = size,
                Life = rnd.Range(25d, 50d) * (0.6 + 0.4 * air),
                Alpha = alpha * rnd.Range(0.85, 1.1)
            };
        }

        /// <summary>
        /// At is drawn in 2..15, and X and Z are ground-plane offsets within the given radius.
        /// </summary>
        public struct Pop
        {
            public double At;
            public double X;
            public double Z;
            public double Size;
        }
    }
}
