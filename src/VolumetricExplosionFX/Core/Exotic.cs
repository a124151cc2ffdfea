using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Exotic fuels: antimatter, graviolium, lithium, nuclear salt water and
    /// fission pulse units, with their warheads, chemistry and timings.
    /// </summary>
    public static class Exotic
    {
        /// <summary>Resource names that count as exotic fuels.</summary>
        public const string AntimatterName = "Antimatter";
        public const string GravioliumName = "Graviolium";
        public const string LithiumName = "Lithium";
        public const string SaltWaterName = "NuclearSaltWater";
        public const string PulseUnitsName = "FissionPulses";

        /// <summary>Joules per unit of antimatter, and the share that is shown.</summary>
        public const double AntimatterJoulesPerUnit = 3.6e10;
        public const double AntimatterVisibleShare = 0.1;
        private const double TntJoules = 4.184e6;
        private const double MinUnits = 1e-4;

        /// <summary>Tint index of the green mushroom look.</summary>
        public const int TintGreen = 4;

        // Ring lifetime in seconds.
        private const double RingLife = 1.4;
        /// <summary>Kilotonnes per fission pulse.</summary>
        public const double PulseUnitKt = 1.0;

        /// <summary>
        /// Resource names compare case-insensitively.
        /// </summary>
        private static bool Is(ResourceSnapshot r, string name)
        {
            return string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Eased step: 0 at or below a, 1 at or above b.
        /// </summary>
        private static double Smooth(double a, double b, double x)
        {
            double k = Numbers.Clamp((x - a) / (b - a), 0.0, 1.0);
            return k * k * (3.0 - 2.0 * k);
        }

        /// <summary>What a part would detonate. Kind is None if it holds nothing exotic.</summary>
        public static ExoticInfo Of(PartSnapshot p)
        {
            ExoticInfo info = new ExoticInfo();
            if (p == null || p.Resources == null)
            {
                return info;
            }
            double anti = 0.0;
            double gravio = 0.0;
            double lith = 0.0;
            double lithMass = 0.0;
            double salt = 0.0;
            double saltMass = 0.0;
            double pulse = 0.0;
            // Amounts of the same resource listed more than once are summed.
            for (int i = 0; i < p.Resources.Length; i++)
            {
                ResourceSnapshot r = p.Resources[i];
                if (r == null || r.Name == null)
                {
                    continue;
                }
                if (Is(r, AntimatterName))
                {
                    anti += r.Amount;
                }
                else if (Is(r, GravioliumName))
                {
                    gravio += r.Amount;
                }
                else if (Is(r, LithiumName))
                {
                    lith += r.Amount;
                    lithMass += r.MassKg;
                }
                else if (Is(r, SaltWaterName))
                {
                    salt += r.Amount;
                    saltMass += r.MassKg;
                }
                else if (Is(r, PulseUnitsName))
                {
                    pulse += r.Amount;
                }
            }
            // Only one kind is reported, in this priority order, so a part holding both antimatter
            // and lithium counts as antimatter alone. Each kind has its own minimum amount below
            // which it is ignored.
            if (anti >= MinUnits)
            {
                info.Kind = ExoticKind.Antimatter;
                info.Units = anti;
            }
            else if (pulse >= 0.5)
            {
                info.Kind = ExoticKind.PulseUnits;
                info.Units = pulse;
            }
            else if (salt >= 1.0)
            {
                info.Kind = ExoticKind.SaltWater;
                info.Units = salt;
                // Without a reported mass, the mass is estimated at 1.05 kg per unit. Lithium
                // below uses 0.53.
                info.MassKg = saltMass > 0.0 ? saltMass : salt * 1.05;
            }
            else if (gravio >= MinUnits)
            {
                info.Kind = ExoticKind.Graviolium;
                info.Units = gravio;
            }
            else if (lith >= 1.0)
            {
                info.Kind = ExoticKind.Lithium;
                info.Units = lith;
                info.MassKg = lithMass > 0.0 ? lithMass : lith * 0.53;
            }
            return info;
        }

        // ---- Antimatter ----

        /// <summary>
        /// TNT equivalent of the visible share of the annihilation energy.
        /// </summary>
        public static double AntimatterTntKg(double units)
        {
            // One unit gives 3.6e10 × 0.1 / 4.184e6 ≈ 860 kg of TNT.
            return Numbers.Positive(units) * AntimatterJoulesPerUnit *
                AntimatterVisibleShare / TntJoules;
        }

        /// <summary>
        /// A hazard below 80 kg of TNT, a larger charge below a kilotonne and a
        /// nuke from there on; the range grows with the yield.
        /// </summary>
        public static WarheadInfo AntimatterWarhead(double units)
        {
            // 1e6 kg is one kilotonne, about 1,160 units, and the 80 kg hazard limit is about
            // 0.093 units. Example: 2e7 kg reaches 900 m, and a non-nuclear 1,000 kg reaches 70 m.
            double tnt = Numbers.Clamp(AntimatterTntKg(units), 0.02, 1.0e10);
            if (tnt >= 1.0e6)
            {
                return new WarheadInfo
                {
                    Kind = WarheadKind.Nuke,
                    TntKg = tnt,
                    RangeM = Numbers.Clamp(900.0 * Math.Pow(tnt / 2.0e7, 0.4), 150.0, 20000.0)
                };
            }
            return new WarheadInfo
            {
                Kind = tnt < 80.0 ? WarheadKind.HighExplosive : WarheadKind.Bomb,
                TntKg = tnt,
                RangeM = Numbers.Clamp(7.0 * Math.Pow(tnt, 1.0 / 3.0), 2.0, 400.0)
            };
        }

        /// <summary>
        /// Antimatter chemistry: almost no soot, no ore dust, a white-hot flame
        /// and pale smoke.
        /// </summary>
        public static void ApplyAntimatter(FxPlan plan, double units)
        {
            if (plan == null)
            {
                return;
            }
            plan.Exotic = ExoticKind.Antimatter;
            plan.ExoticUnits = units;
            // Unlike the Chemistry methods, this runs whether or not the look is modern.
            plan.Soot = Math.Min(plan.Soot, 0.04);
            plan.OreKg = 0.0;
            plan.WhiteFlame = Math.Max(plan.WhiteFlame, 0.6);
            plan.SmokeR = 0.84;
            plan.SmokeG = 0.84;
            plan.SmokeB = 0.88;
            // Outside a nuke, the burnable mass is capped by the yield.
            if (plan.Warhead != WarheadKind.Nuke)
            {
                // plan.Warhead must be set before this call. Example: 1 unit caps BurnableKg at
                // about 1,290 kg.
                plan.BurnableKg = Math.Min(plan.BurnableKg, AntimatterTntKg(units) * 1.5);
            }
        }

        /// <summary>Glow size by air density.</summary>
        public static double AntimatterGlowScale(double air)
        {
            // Near vacuum returns 2.0, which is below the 3.5 floor that any denser air gets. Air
            // 1.0 gives 3.5, and the 12 cap is reached near 0.085.
            if (air < 0.01)
            {
                return 2.0;
            }
            return Numbers.Clamp(3.5 / Math.Sqrt(air), 3.5, 12.0);
        }

        /// <summary>Glow strength over time: a fast flash and a slower tail.</summary>
        public static double AntimatterGlow(double age)
        {
            if (age < 0.0)
            {
                return 0.0;
            }
            // Starts at 1.3. By 0.5 s the fast term is under 0.02 and the tail carries about 0.17.
            return Math.Exp(-age / 0.12) + 0.3 * Math.Exp(-age / 0.9);
        }

        /// <summary>
        /// The tail is down to about 0.001 here.
        /// </summary>
        public static double AntimatterGlowEnd => 5.0;

        /// <summary>
        /// Applies a look chosen by name. Returns false for a null plan or an
        /// unrecognised name, so the caller's own default still wins.
        /// </summary>
        public static bool ApplyLook(FxPlan plan, string look, double tntKg)
        {
            if (plan == null || string.IsNullOrEmpty(look))
            {
                return false;
            }
            switch (look.ToLowerInvariant())
            {
                case "antimatter":
                    // tntKg becomes units by dividing by one unit's TNT, so 860 kg counts as one
                    // unit. ApplyAntimatter reads plan.Warhead, so that must be set first.
                    ApplyAntimatter(plan, Numbers.Positive(tntKg) / AntimatterTntKg(1.0));
                    plan.SmokeScale = 0.45;
                    plan.PinkFlash = true;
                    return true;
                case "mushroom":
                    // Mushroom changes colour, soot and ore only. BurnableKg and flame are left
                    // alone.
                    plan.Tint = TintGreen;
                    plan.Soot = Math.Max(plan.Soot, 0.3);
                    plan.OreKg = 0.0;
                    plan.SmokeR = 0.1;
                    plan.SmokeG = 0.26;
                    plan.SmokeB = 0.08;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// One smoke colour moved partway toward the mushroom green.
        /// </summary>
        public static void GreenSmoke(ref double r, ref double g, ref double b, double share)
        {
            // share 1 lands on 0.09, 0.24, 0.07, and share 0 keeps the colour. Outside 0–1,
            // nothing is clamped.
            r = r + (0.09 - r) * share;
            g = g + (0.24 - g) * share;
            b = b + (0.07 - b) * share;
        }

        // ---- Graviolium ----

        /// <summary>Lens radius: 15 m per square root of 6.25 units, 10 m to 600 m.</summary>
        public static double LensRadius(double units)
        {
            // 100 units give 60 m. The 10 m floor holds below about 2.8 units, and the 600 m cap
            // applies from 10,000 units.
            return Numbers.Clamp(15.0 * Math.Sqrt(Numbers.Positive(units) / 6.25), 10.0, 600.0);
        }

        /// <summary>Lens duration: 3 to 6 seconds on a logarithmic scale.</summary>
        public static double LensDuration(double units)
        {
            // 6.25 units or fewer last 3 s, and 6.25 × 1740.8 = 10,880 units reach 6 s.
            return 3.0 + 3.0 * Numbers.Clamp(
                Math.Log10(Math.Max(units, 1.0e-6) / 6.25) /
                Math.Log10(1740.8), 0.0, 1.0);
        }

        /// <summary>
        /// An EMP with almost no blast, reaching as far as the lens.
        /// </summary>
        public static WarheadInfo GravioliumWarhead(double units)
        {
            // The 0.2 kg of TNT is fixed whatever the amount.
            return new WarheadInfo
            {
                Kind = WarheadKind.Emp,
                TntKg = 0.2,
                RangeM = LensRadius(units)
            };
        }

        /// <summary>
        /// Marks the plan as graviolium and keeps it alive for the whole lens.
        /// </summary>
        public static void ApplyGraviolium(FxPlan plan, double units)
        {
            if (plan == null)
            {
                return;
            }
            plan.Exotic = ExoticKind.Graviolium;
            plan.ExoticUnits = units;
            // 1.5 s beyond the lens duration outlasts LensEnd, which is duration + RingLife (1.4 s).
            plan.Lifetime = Math.Max(plan.Lifetime, LensDuration(units) + 1.5);
        }

        /// <summary>
        /// One frame of the lens. It fills in over a third of a second and lets
        /// go over the last 0.6 s of its duration; a ring expands at the start
        /// and again as the lens collapses, and a flash marks both moments.
        /// </summary>
        public static LensState Lens(double units, double age)
        {
            LensState s = new LensState();
            double radius = LensRadius(units);
            double duration = LensDuration(units);
            // Radius is set even when the lens is not alive.
            s.Radius = radius;
            if (age < 0.0 || age > duration + RingLife)
            {
                return s;
            }
            // grow is 0 at age 0, full by 0.35 s and back to 0 at duration.
            s.Alive = true;
            double grow = Smooth(0.0, 0.35, age) *
                Math.Pow(1.0 - Smooth(duration - 0.6, duration, age), 1.5);
            s.Einstein = 0.4 * radius * grow;
            s.Core = 0.13 * radius * grow;
            // The opening ring starts 0.1 s in and ends by 1.5 s, before the shortest duration of
            // 3 s, so the two rings never overlap. The collapse ring is 1.2 times stronger.
            double after = age - 0.1;
            double past = age - duration;
            double since = past >= 0.0 ? past : after;
            if (since >= 0.0 && since <= RingLife)
            {
                // The ring grows from 0.3 to 2.5 times the radius over RingLife.
                s.RingRadius = radius * (0.3 + 2.2 * since / RingLife);
                s.RingAmp = Math.Pow(1.0 - since / RingLife, 1.5) * (past >= 0.0 ? 1.2 : 1.0);
            }
            // The opening flash starts at 1 and decays over 0.15 s. The collapse flash starts at
            // 1.3, decays over 0.2 s and uses a larger radius.
            s.Flash = Math.Exp(-age / 0.15) +
                (past >= 0.0 ? 1.3 * Math.Exp(-past / 0.2) : 0.0);
            s.FlashRadius = past >= 0.0
                ? 1.6 * radius
                : 1.2 * radius;
            return s;
        }

        /// <summary>
        /// When the lens has fully gone.
        /// </summary>
        public static double LensEnd(double units)
        {
            // Must match the alive window in Lens.
            return LensDuration(units) + RingLife;
        }

        private static double Log(double x)
        {
            // Returns 0 for x at or below 0, and 1 at x = 9.
            return Math.Log10(1.0 + Math.Max(x, 0.0));
        }

        // ---- Lithium ----

        /// <summary>
        /// How long a lithium pool burns for, 6 to 30 seconds.
        /// </summary>
        public static double LithiumBurnSeconds(double kg)
        {
            // 20 kg burns for 7.5 s and 180 kg for 11 s. The 30 s cap needs over a million
            // kilograms.
            return Numbers.Clamp(6.0 + 5.0 * Log(kg / 20.0), 6.0, 30.0);
        }

        /// <summary>
        /// An incendiary worth a quarter of the lithium mass in TNT.
        /// </summary>
        public static WarheadInfo LithiumWarhead(double kg)
        {
            // Example: 8 kg gives 2 kg of TNT and an 8 m range.
            return new WarheadInfo
            {
                Kind = WarheadKind.Incendiary,
                TntKg = Numbers.Clamp(kg * 0.25, 0.5, 5000.0),
                RangeM = Numbers.Clamp(4.0 * Math.Pow(Math.Max(kg, 1.0), 1.0 / 3.0), 3.0, 60.0)
            };
        }

        /// <summary>
        /// A widened plan, not a replacement: white-hot, almost sootless, with
        /// a burning pool of sparks.
        /// </summary>
        public static void ApplyLithium(FxPlan plan, double units, double kg)
        {
            if (plan == null)
            {
                return;
            }
            plan.Exotic = ExoticKind.Lithium;
            plan.ExoticUnits = units;
            plan.ExoticKg = kg;
            plan.PartKind = PartKind.LiquidTank;
            plan.Soot = 0.02;
            plan.WhiteFlame = 1.0;
            plan.OreKg = 0.0;
            plan.SmokeR = 0.94;
            plan.SmokeG = 0.94;
            plan.SmokeB = 0.95;
            // Sparks is set before Lifetime reads Sparks.End, and the plan then lives 2 s past the
            // burn.
            plan.Sparks = LithiumSparks(kg);
            plan.Lifetime = Math.Max(plan.Lifetime, plan.Sparks.End + 2.0);
        }

        /// <summary>
        /// The pool's sparks, flame and smoke over its burn.
        /// </summary>
        public static SparkSpec LithiumSparks(double kg)
        {
            // L = log10(1 + kg/10). 90 kg gives L = 1, so Rate 400, Speed 42 and Size 0.33.
            double L = Log(kg / 10.0);
            return new SparkSpec
            {
                Jets = 0,
                Start = 0.05,
                Seconds = LithiumBurnSeconds(kg),
                Rate = Numbers.Clamp(250.0 + 150.0 * L, 250.0, 900.0),
                Speed = Numbers.Clamp(30.0 + 12.0 * L, 30.0, 70.0),
                Spread = 1.0,
                Size = Numbers.Clamp(0.25 + 0.08 * L, 0.25, 0.5),
                Life = 2.0,
                Hot = new Vec3(1.0, 0.95, 0.95),
                Cool = new Vec3(1.0, 0.30, 0.40),
                FlameRate = 10.0,
                FlameSize = Numbers.Clamp(0.6 + 0.5 * L, 0.6, 3.0),
                Flame = new Vec3(1.0, 0.45, 0.55),
                SmokeRate = 5.0,
                SmokeSize = Numbers.Clamp(1.5 + L, 1.5, 6.0),
                SmokeAlpha = 0.5,
                Smoke = new Vec3(0.95, 0.95, 0.96)
            };
        }

        // ---- Charged battery ----

        /// <summary>
        /// The release of a stored charge: one to four jets of sparks with a
        /// flame and smoke layer and a pop flash. null below 20 units.
        /// </summary>
        public static SparkSpec BatterySparks(double ec)
        {
            // Callers get null below 20 units and must check for it. SparkLevel and JetAt treat
            // null as no sparks.
            if (ec < 20.0)
            {
                return null;
            }
            // The jet count steps up with the charge. Example: 1,800 units give 2 jets over 2.8 s.
            double L = Log(ec / 100.0);
            return new SparkSpec
            {
                Jets = (int)Numbers.Clamp(1.0 + Math.Floor(Log(ec / 250.0) * 1.2), 1.0, 4.0),
                Start = 0.15,
                Seconds = Numbers.Clamp(1.2 + 1.6 * Log(ec / 200.0), 1.2, 7.0),
                Rate = Numbers.Clamp(500.0 + 400.0 * L, 500.0, 1500.0),
                Speed = Numbers.Clamp(70.0 + 25.0 * L, 70.0, 130.0),
                Spread = 0.3,
                Size = Numbers.Clamp(0.2 + 0.1 * L, 0.2, 0.45),
                Life = 2.0,
                Hot = new Vec3(1.0, 0.95, 0.80),
                Cool = new Vec3(1.0, 0.60, 0.20),
                FlameRate = 30.0,
                FlameSize = Numbers.Clamp(0.6 + 0.4 * L, 0.6, 1.8),
                Flame = new Vec3(1.0, 0.55, 0.18),
                SmokeRate = 4.0,
                SmokeSize = Numbers.Clamp(0.8 + 0.4 * L, 0.8, 2.0),
                SmokeAlpha = 0.35,
                Smoke = new Vec3(0.78, 0.78, 0.80),
                PopFlash = Numbers.Clamp(0.5 + 0.2 * L, 0.5, 1.2)
            };
        }

        /// <summary>Spark emission level at an age: per jet, or a steady decline without jets.</summary>
        public static double SparkLevel(SparkSpec s, double age)
        {
            if (s == null)
            {
                return 0.0;
            }
            double since = age - s.Start;
            // Floored so a zero duration cannot divide by zero.
            double seconds = Math.Max(s.Seconds, 0.001);
            if (since < 0.0)
            {
                return 0.0;
            }
            if (since > seconds)
            {
                // After the release, the level fades out over 0.6 s, from 0.3 with jets or 0.4
                // without. 0.4 is where a steady release ends.
                return Math.Max(0.0, 1.0 - (since - seconds) / 0.6) * (s.Jets > 0 ? 0.3 : 0.4);
            }
            if (s.Jets <= 0)
            {
                return 1.0 - 0.6 * since / seconds;
            }
            // Each jet rises over the first eighth of its slot and falls over its last quarter,
            // while the whole burn sinks to 60%.
            double each = seconds / s.Jets;
            double within = (since % each) / each;
            return Numbers.Clamp(within * 8.0, 0.0, 1.0) *
                Numbers.Clamp((1.0 - within) * 4.0, 0.0, 1.0) *
                (1.0 - 0.4 * since / seconds);
        }

        public static int JetAt(SparkSpec s, double age)
        {
            if (s == null || s.Jets <= 0)
            {
                return -1;
            }
            double since = age - s.Start;
            if (since < 0.0 || since > s.Seconds)
            {
                return -1;
            }
            // Min keeps the final instant, where since equals Seconds, on the last jet.
            return (int)Math.Min(Math.Floor(since / (s.Seconds / s.Jets)), s.Jets - 1);
        }

        // ---- Arc flashes ----

        /// <summary>
        /// A bright flash decaying over 0.1 s, plus three to five smaller arcs
        /// of 0.5 to 1.1 at random times between 0.1 and 1.3 s.
        /// </summary>
        public static double ArcFlash(double age, uint seed)
        {
            if (age < 0.0)
            {
                return 0.0;
            }
            double flash = 2.5 * Math.Exp(-age / 0.1);
            // The generator is rebuilt from the seed on each call, so every age of one charge sees
            // the same arcs.
            SplitRandom r = new SplitRandom(seed ^ 0x41524353u);
            int count = 3 + (int)(r.Next() * 3.0);
            for (int i = 0; i < count; i++)
            {
                // Both draws are made even for arcs still to come, so each arc keeps its time and
                // strength whatever the age.
                double at = 0.1 + 1.2 * r.Next();
                double amp = 0.5 + 0.6 * r.Next();
                double since = age - at;
                if (since >= 0.0)
                {
                    flash += amp * Math.Exp(-since / 0.05);
                }
            }
            return flash;
        }

        /// <summary>When the last arc has faded.</summary>
        public static double ArcFlashEnd => 1.6;

        // ---- Nuclear salt water ----

        /// <summary>
        /// A conventional blast worth a twentieth of the salt water's mass in TNT.
        /// </summary>
        public static WarheadInfo SaltWaterWarhead(double kg)
        {
            // 1,000 kg gives 50 kg of TNT and about 26 m.
            double tnt = Numbers.Clamp(kg * 0.05, 5.0, 20000.0);
            return new WarheadInfo
            {
                Kind = WarheadKind.Bomb,
                TntKg = tnt,
                RangeM = Numbers.Clamp(7.0 * Math.Pow(tnt, 1.0 / 3.0), 5.0, 250.0)
            };
        }

        /// <summary>
        /// A widened plan, not a replacement: little fire, no soot, almost all
        /// steam.
        /// </summary>
        public static void ApplySaltWater(FxPlan plan, double units, double kg)
        {
            if (plan == null)
            {
                return;
            }
            plan.Exotic = ExoticKind.SaltWater;
            plan.ExoticUnits = units;
            plan.ExoticKg = kg;
            // These steps multiply, so applying the method twice compounds the cut.
            plan.FireFraction *= 0.12;
            plan.BurnableKg *= 0.12;
            plan.Soot = 0.0;
            plan.WhiteFlame = 0.0;
            plan.OreKg = 0.0;
            plan.VaporFraction = Math.Max(plan.VaporFraction, 0.85);
            plan.SmokeR = 0.9;
            plan.SmokeG = 0.91;
            plan.SmokeB = 0.93;
        }

        /// <summary>
        /// The two arrays are read by the same index and must stay the same length.
        /// </summary>
        private static readonly double[] SaltFlashTimes = new double[] { 0.0, 0.45, 1.2 };
        private static readonly double[] SaltFlashPower = new double[] { 2.0, 0.8, 0.5 };

        /// <summary>
        /// Flashes of 2, 0.8 and 0.5 at 0, 0.45 and 1.2 s, each decaying over 0.08 s.
        /// </summary>
        public static double SaltWaterFlash(double age)
        {
            // Each flash decays over 0.08 s, so by SaltWaterEnd the last one is down by a factor
            // of over 10^7.
            double sum = 0.0;
            for (int i = 0; i < SaltFlashTimes.Length; i++)
            {
                double since = age - SaltFlashTimes[i];
                if (since >= 0.0)
                {
                    sum += SaltFlashPower[i] * Math.Exp(-since / 0.08);
                }
            }
            return sum;
        }

        /// <summary>The flashes are over by 2.5 s.</summary>
        public static double SaltWaterEnd => 2.5;

        // ---- Fission pulse units ----

        /// <summary>
        /// Radius of one pulse ball, 61 m scaled by its yield, 30 m to 3 km.
        /// </summary>
        public static double PulseUnitBallRadius =>
            Numbers.Clamp(61.0 * Math.Pow(PulseUnitKt, 0.4), 30.0, 3000.0);

        /// <summary>Number of pulses: round(2 + log2(units/700)), 2–7; one below 1.5 units.</summary>
        public static int PulseCount(double units)
        {
            // Of needs at least 0.5 units, so 0.5 to 1.5 units give one pulse. 700 units give 2,
            // 1,400 give 3, and 22,400 or more give 7. Anything from 1.5 up to about 990 units
            // gives 2.
            if (units < 1.5)
            {
                return 1;
            }
            return (int)Numbers.Clamp(Math.Round(2.0 + Math.Log(units / 700.0, 2.0)), 2.0, 7.0);
        }

        /// <summary>
        /// A nuke of one kilotonne per pulse.
        /// </summary>
        public static WarheadInfo PulseWarhead(double units)
        {
            // Two pulses give 2e6 kg and about 358 m.
            double kilotonnes = PulseCount(units) * PulseUnitKt;
            double tnt = kilotonnes * 1.0e6;
            return new WarheadInfo
            {
                Kind = WarheadKind.Nuke,
                TntKg = tnt,
                RangeM = Numbers.Clamp(900.0 * Math.Pow(tnt / 2.0e7, 0.4), 150.0, 20000.0)
            };
        }

        /// <summary>
        /// Marks the plan as fission pulses.
        /// </summary>
        public static void ApplyPulseUnits(FxPlan plan, double units)
        {
            if (plan == null)
            {
                return;
            }
            plan.Exotic = ExoticKind.PulseUnits;
            plan.ExoticUnits = units;
        }

        /// <summary>
        /// Pulse times and offsets: the first at the core, the rest around it,
        /// launched 0.12–0.4 s apart.
        /// </summary>
        public static void PulseSchedule(double units, uint seed,
            double[] times, Vec3[] offsets, out int count)
        {
            // times and offsets must be non-null. count is cut to the shorter array, and entries
            // past count are left as they were.
            count = Math.Min(PulseCount(units), Math.Min(times.Length, offsets.Length));
            SplitRandom r = new SplitRandom(seed ^ 0x50554C53u);
            double t = 0.0;
            for (int i = 0; i < count; i++)
            {
                // The first pulse fires at 0 with a zero offset and skips two draws, so it uses
                // two numbers and each later pulse uses four.
                times[i] = t;
                t += 0.12 + 0.28 * r.Next();
                double ang = r.Next() * Math.PI * 2.0;
                // Later pulses sit 0.5 to 1.4 out horizontally and −0.24 to 0.56 vertically.
                double reach = i == 0 ? 0.0 : 0.5 + 0.9 * r.Next();
                offsets[i] = new Vec3(Math.Cos(ang) * reach,
                    i == 0 ? 0.0 : (r.Next() - 0.3) * 0.8,
                    Math.Sin(ang) * reach);
            }
        }

        /// <summary>
        /// The flash of one pulse, "sinceDetonation" seconds after it went off.
        /// </summary>
        public static double PulseFlash(double sinceDetonation)
        {
            if (sinceDetonation < 0.0)
            {
                return 0.0;
            }
            // Starts at 3.0, and the slow term leaves about 0.12 at one second.
            return 2.5 * Math.Exp(-sinceDetonation / 0.09) +
                0.5 * Math.Exp(-sinceDetonation / 0.7);
        }
    }
}
