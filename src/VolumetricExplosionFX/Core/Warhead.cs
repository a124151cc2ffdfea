using System;
using VolumetricExplosionFX.Api;

namespace VolumetricExplosionFX.Core
{
    // Decides what physically makes the burst — blast, incendiary fire,
    // fragments, EMP or a nuclear burst — and turns that into the volume's
    // shape, colour, smoke, energy and envelope.
    public static class Warhead
    {
        /// <summary>
        /// Matches anywhere in the string, including inside longer words, so it is used only for
        /// fragments long enough not to turn up by accident.
        /// </summary>
        private static bool Has(string s, string part)
        {
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Whole-word match: an occurrence counts only when neither neighbour is a letter. "emp" in
        /// "temp" fails, while "emp-2" or "emp1" pass because hyphens and digits are not letters.
        /// </summary>
        private static bool Word(string s, string word)
        {
            // Restarting at i + 1 tries every occurrence, so a later standalone token is still
            // found after an embedded one.
            for (var i = s.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0; i = s.IndexOf(word, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                var lead = i == 0 || !char.IsLetter(s[i - 1]);
                var trail = i + word.Length >= s.Length || !char.IsLetter(s[i + word.Length]);
                if (lead && trail) return true;
            }
            return false;
        }

        // Which effect the blast is. The warhead type says what it is outright
        // when it is nuclear, EMP, kinetic or continuous-rod; anything else is
        // read off the weapon's name and its size. A shell has to be called a
        // shell before the tonnage test, or a 30 mm round reads as a small bomb.
        public static WarheadKind Classify(string warheadType, string source, string weapon, double tntKg)
        {
            // A null type or name becomes empty and matches nothing. Type is compared
            // case-sensitively with ==, except for the "Continuous" test.
            var type = warheadType ?? "";
            var name = (weapon ?? "").ToLowerInvariant();

            if (type == "EMP") return WarheadKind.Emp;
            // A charge of 5000 kg or more is nuclear whatever the name. Only an explicit "EMP"
            // type, tested first, wins over it.
            if (type == "Nuke" || Has(name, "nuke") || Has(name, "nuclear") || Has(name, "atomic") || tntKg >= 5000) return WarheadKind.Nuke;
            // The name test for EMP comes after the nuclear tests, so "nuclear emp" reads as Nuke.
            if (Word(name, "emp")) return WarheadKind.Emp;

            if (type == "Kinetic") return WarheadKind.Kinetic;
            if (Has(name, "thermobaric") || Has(name, "fuel-air") || Has(name, "fuelair") || Has(name, "fuel air")) return WarheadKind.Thermobaric;
            if (Has(name, "napalm") || Has(name, "incend") || Has(name, "thermite") || Has(name, "phosphor")) return WarheadKind.Incendiary;
            // This comes after the name tests, so a continuous-rod type whose name says "napalm"
            // reads as Incendiary.
            if (Has(type, "Continuous")) return WarheadKind.ContinuousRod;

            if (source == "Bullet") return WarheadKind.Shell;
            if (Has(name, "bomb") || Has(name, "gbu") || Has(name, "jdam") || Has(name, "mk8") || Has(name, "fab")) return WarheadKind.Bomb;
            // These short tokens go through Word because as substrings they would hit "same",
            // "claim" and the like.
            if (Has(name, "missile") || Word(name, "asm") || Word(name, "agm") || Word(name, "aim") || Word(name, "sam") || Has(name, "cruise") || Has(name, "torpedo") || Has(name, "rocket")) return WarheadKind.HighExplosive;
            // A NaN charge fails both tonnage tests and ends here as HighExplosive.
            return tntKg >= 80 ? WarheadKind.Bomb : WarheadKind.HighExplosive;
        }

        // Does this warhead change how the event looks? Any known kind brings
        // its own effect, and the factory's generic picture must step aside.
        public static bool Replaces(WarheadInfo w) { return w.Kind != WarheadKind.None; }

        // Fragments nothing: the blast is only flash and smoke.
        public static bool Small(WarheadInfo w)
        {
            // None and Kinetic are always small. EMP never falls under the 0.01 kg rule.
            if (w.Kind == WarheadKind.None || w.Kind == WarheadKind.Kinetic) return true;
            if (w.Kind == WarheadKind.Shell) return w.TntKg < 0.25;
            return w.TntKg <= 0.01 && w.Kind != WarheadKind.Emp;
        }

        // How large the visual volume looks: the cube root of the charge, or,
        // without a charge, a size taken from the calibre.
        public static double BurstSize(double tntKg, double caliberMm)
        {
            // !(x > 0) also catches zero, negatives and NaN. A 30 mm calibre gives 0.18; 20 mm
            // gives 0.12, raised to 0.15.
            if (!(tntKg > 0)) return Numbers.Clamp(caliberMm * 0.006, 0.15, 1.5);
            // 1 kg gives 1.6 and 8 kg gives 3.2. The 6.0 ceiling is reached at about 52.7 kg
            // (3.75³).
            return Numbers.Clamp(Math.Pow(tntKg, 1.0 / 3.0) * 1.6, 0.2, 6.0);
        }

        // Write the warhead's effect into a plan: the substance it burns, its
        // tint, how much smoke and flash, how long it lasts. A nuclear burst
        // gets its own energy, size, lifetime and colour on top.
        public static void Apply(FxPlan plan, WarheadInfo w)
        {
            // Returns with the plan untouched for a null plan or a None kind.
            if (plan == null || w.Kind == WarheadKind.None) return;
            var tnt = Numbers.Clamp(w.TntKg, 0.01, 1.0e11);
            // Uses 4.184 MJ per kg of TNT. For 1 kg the score below is log10(1 + 4184) ≈ 3.62.
            var joules = tnt * 4.184e6;
            var range = Numbers.Clamp(w.RangeM, 1, 5000);

            plan.Warhead = w.Kind;
            plan.WarheadRange = range;
            plan.WarheadTnt = tnt;
            // Only a fraction of a burst's energy travels with the fragments; the
            // rest is the flash, the heat and the shock.
            plan.KineticJoules = joules * 0.25;
            plan.VisualEnergyScore = Numbers.Clamp(Math.Log10(1 + joules / 1000.0), 2.0, 8.5);
            // A range of 100 m or more reaches the 30 m ceiling.
            plan.Radius = Numbers.Clamp(0.3 * range, 0.35, 30.0);
            // Earlier chemistry is reset so that only the warhead's values drive the look.
            plan.Hydrogen = 0;
            plan.Mono = 0;
            plan.Brown = 0;
            plan.OreKg = 0;
            plan.ElectricFraction = 0;

            double burnKg, soot, white, vapour = 0;
            double smoke;
            switch (w.Kind)
            {
                case WarheadKind.Shell: burnKg = 6; soot = 0.55; white = 0.40; smoke = 0.34; break;
                case WarheadKind.HighExplosive: burnKg = 7; soot = 0.45; white = 0.32; smoke = 0.30; break;
                case WarheadKind.Bomb: burnKg = 8; soot = 0.55; white = 0.28; smoke = 0.27; break;
                case WarheadKind.ContinuousRod: burnKg = 5; soot = 0.30; white = 0.40; smoke = 0.50; break;
                case WarheadKind.Thermobaric: burnKg = 30; soot = 0.35; white = 0.08; smoke = 0.32; break;
                case WarheadKind.Incendiary: burnKg = 12; soot = 0.85; white = 0.10; smoke = 0.18; break;
                case WarheadKind.Nuke: burnKg = 1.0e7; soot = 0.15; white = 0.12; vapour = 0; smoke = 0.60; break;
                case WarheadKind.Emp:
                    if (tnt >= 0.5) { burnKg = 5; soot = 0.45; white = 0.35; smoke = 0.38; plan.ElectricFraction = 0.6; }
                    else { burnKg = 0; soot = 0; white = 0; smoke = 0.60; plan.ElectricFraction = 1.0; }
                    break;
                default: burnKg = 0; soot = 0.30; white = 0; smoke = 0.5; break;
            }
            // For a nuclear burst, 1 kg or more reaches the 1e7 cap.
            plan.BurnableKg = Math.Min(tnt * burnKg, 1.0e7);
            // Saturating: 10 kg gives 0.5, 90 kg gives 0.9, and 0 gives no fire.
            plan.FireFraction = plan.BurnableKg / (plan.BurnableKg + 10.0);
            // With zero Atmosphere there is no smoke, however much burns.
            plan.SmokeFraction = plan.Atmosphere * plan.FireFraction;
            plan.Soot = soot;
            plan.WhiteFlame = white;
            plan.SmokeR = smoke + (w.Kind == WarheadKind.Nuke ? 0.02 : 0.0);
            // A warm grey: smoke 0.30 gives 0.30, 0.288, 0.27.
            plan.SmokeG = smoke * 0.96;
            plan.SmokeB = smoke * 0.90;
            // Max keeps vapour set earlier. The nuclear override that follows must stay after it.
            plan.VaporFraction = Math.Max(plan.VaporFraction, vapour);
            // Nothing nuclear makes a mushroom of water vapour.
            if (w.Kind == WarheadKind.Nuke) plan.VaporFraction = 0;
            // A burst that hits the ground is driven into it: it throws up what
            // it hit as well as whatever it was made of.
            if (plan.Kind == EventKind.GroundImpact && (w.Kind == WarheadKind.Bomb || w.Kind == WarheadKind.HighExplosive
                || w.Kind == WarheadKind.Nuke || w.Kind == WarheadKind.Shell))
            {
                var dirt = w.Kind == WarheadKind.Bomb ? 0.65 : w.Kind == WarheadKind.Nuke ? 0.35 : 0.40;
                // Each channel moves toward a darkened dust colour by the dirt fraction. For a
                // bomb that is 65% of the way.
                plan.SmokeR += (plan.DustR * 0.62 - plan.SmokeR) * dirt;
                plan.SmokeG += (plan.DustG * 0.60 - plan.SmokeG) * dirt;
                plan.SmokeB += (plan.DustB * 0.58 - plan.SmokeB) * dirt;
                plan.Soot *= 1 - 0.6 * dirt;
                // A 10 kg bomb throws up 60 kg; a shell or HE charge of 10 kg throws up 20 kg.
                plan.OreKg = w.Kind == WarheadKind.Nuke ? 1.0e6 : tnt * (w.Kind == WarheadKind.Bomb ? 6 : 2);
                plan.ImpactSpeed = Math.Max(plan.ImpactSpeed, w.Kind == WarheadKind.Bomb ? 140 : w.Kind == WarheadKind.Nuke ? 250 : 60);
            }
            if (w.Kind == WarheadKind.Nuke)
            {
                // 1e6 kg gives 8.6 and 2e7 kg about 9.12. Very small charges bottom out at 8.2.
                // This replaces the 8.5-capped score set earlier.
                plan.VisualEnergyScore = Numbers.Clamp(8.6 + 0.4 * Math.Log10(Math.Max(tnt / 1.0e6, 0.01)), 8.2, 10.0);
                plan.Radius = 30;
                plan.Lifetime = 60;
                // Overrides both the dirt blend and the per-kind smoke set above.
                plan.SmokeR = 0.60; plan.SmokeG = 0.43; plan.SmokeB = 0.34;
            }
            // A shell caps debris at 16. Other kinds only raise it: 1 kg gives 23, 1000 kg gives
            // 56, and 80 is reached near 1e5 kg.
            plan.DebrisCount = w.Kind == WarheadKind.Shell ? Math.Min(plan.DebrisCount, 16)
                : Math.Max(plan.DebrisCount, (int)Numbers.Clamp(20 + 12.0 * Math.Log10(1 + tnt), 20, 80));
        }

        // A building coming down: a heavy smoke base, a fire when it carries
        // fuel, rubble dust and a larger debris field. No vapour, no electric
        // flash.
        //
        // `width` and `height` are the building's own dimensions in metres.
        // `fuelKg` is what the contents carry (fuel, oil, munitions), or 0 for
        // a bare structure.
        public static void Collapse(FxPlan plan, double width, double height, double fuelKg)
        {
            if (plan == null) return;
            var w = Numbers.Clamp(width, 4, 200);
            var h = Numbers.Clamp(height, 3, 120);
            // Width squared times height. A 20 m by 10 m building gives 4000, a score of about
            // 4.41 and a radius of 6.4 m.
            var footprint = w * w * h;

            plan.Warhead = WarheadKind.Structure;
            plan.WarheadRange = w;
            plan.Hydrogen = 0; plan.Mono = 0; plan.Brown = 0; plan.ElectricFraction = 0;
            plan.VaporFraction = 0;

            // A small building is smaller than a large one.
            plan.VisualEnergyScore = Numbers.Clamp(2.5 + Math.Log10(1 + footprint / 50.0), 3.0, 8.0);
            plan.Radius = Numbers.Clamp(0.32 * w, 3, 40);
            // The recorded fuel load, or a timber-equivalent load from the
            // width, whichever is larger.
            var load = Math.Pow(0.62 * w / 2.9, 3) / 0.30;     // kg of timber-equivalent
            plan.BurnableKg = Math.Min(Math.Max(Numbers.Clamp(fuelKg, 0, 1.0e6), load), 1.0e7);
            // Uses the raw fuelKg, not BurnableKg. A bare structure still gets a 0.04 flicker, and
            // 10 kg of fuel gives 0.5.
            plan.FireFraction = fuelKg > 0 ? fuelKg / (fuelKg + 10.0) : 0.04;
            // Smoke is at least 0.6 × Atmosphere even without fire, for the dust.
            plan.SmokeFraction = plan.Atmosphere * Math.Max(plan.FireFraction, 0.6);
            // 4000 × 60 = 240,000 kg for the 20 m by 10 m example.
            plan.OreKg = footprint * 60;                       // rubble and dust

            // Charred and dark when it burns, pale dust when it does not.
            plan.Soot = fuelKg > 0 ? 0.55 : 0.08;
            plan.WhiteFlame = 0;
            plan.SmokeR = fuelKg > 0 ? 0.38 : 0.70;
            plan.SmokeG = fuelKg > 0 ? 0.36 : 0.67;
            plan.SmokeB = fuelKg > 0 ? 0.34 : 0.61;

            // These Max calls only raise earlier values and never lower them. Debris at w = 20 is
            // 46.
            plan.ImpactSpeed = Math.Max(plan.ImpactSpeed, 40);
            plan.DebrisCount = Math.Max(plan.DebrisCount, (int)Numbers.Clamp(30 + w * 0.8, 30, 90));
            plan.Lifetime = Math.Max(plan.Lifetime, 10);
        }

        // How long the fire lingers, as a fraction, for each kind of warhead.
        public static double FireLife(WarheadKind k)
        {
            switch (k)
            {
                case WarheadKind.Shell: case WarheadKind.ContinuousRod: case WarheadKind.Kinetic: return 0.8;
                case WarheadKind.HighExplosive: case WarheadKind.Emp: return 0.95;
                case WarheadKind.Bomb: return 0.98;
                // Thermobaric, Incendiary, Nuke, Structure and None all keep the fire for its
                // full life.
                default: return 1.0;
            }
        }

        // Thermobaric and incendiary warheads leave a fire; no other kind does.
        public static bool LeavesFire(WarheadKind k) { return k == WarheadKind.Incendiary || k == WarheadKind.Thermobaric; }

        // The distance within which two nuclear bursts count as the same one:
        // at least 800 m, or three fireball radii.
        public static double SameNuke(double fireballRadius) { return Math.Max(800.0, 3.0 * fireballRadius); }
    }
}
