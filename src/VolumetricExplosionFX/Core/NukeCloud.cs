using System;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// The nuclear look: the flash and glare curves, the light cast on the world, and the
    /// per-frame numbers of the mushroom cloud that the GPU kernel reads.
    /// </summary>
    public static class NukeCloud
    {
        /// <summary>The flash on age seconds, tf the fireball's duration.</summary>
        public static double Flash(double age, double tf)
        {
            // Before the burst there is no flash; the curves below that test a negative age return
            // nothing the same way.
            if (age < 0) return 0;
            // x is floored at 0.01 because for tf below 5.5 the power minus one goes negative, and
            // Pow(x, 0.44) would then be NaN. For example, tf 5.5 gives x 0.01, tr about 0.055 s
            // and tw about 0.60 s.
            double x = Math.Max(Math.Pow(10, (tf - 5.5) / 2.2) - 1, 0.01);
            double tr = 0.05 + 0.04 * Math.Pow(x, 0.44);
            double tw = 0.6 + 0.35 * Math.Log10(1 + x);
            double hump = 0.95 * Smooth(0, tr, age) * Math.Exp(-Math.Max(age - tr, 0) / tw);
            // This takes the larger of a 60 ms spike and the slower hump, then doubles it. It is 0
            // at age 0 and peaks near 2 just after the 12 ms ramp-in.
            return 2.0 * Math.Max(Math.Exp(-age / 0.06), hump) * Smooth(0, 0.012, age);
        }

        /// <summary>
        /// Intensity, flash term, cap and torus term, and how much of this frame may show it:
        /// faded out as the fireball's time passes.
        /// </summary>
        public static Vec4 Glare(NukeFrame f, double age, double tf)
        {
            if (age < 0) return new Vec4();
            double flash = Flash(age, tf);
            double cap = f.Cap.W, torus = f.Torus.W, ball = f.Ball.W, dust = f.Dust.W;
            // W reaches 0 at 1.5 tf, so no glare is allowed after that. The cap term reads Cap.W,
            // which is already 0 after 0.3 tf.
            return new Vec4(
                (2.4 + 5.5 * flash) * (1 + 0.3 * (1 - ball)),
                flash * dust,
                (1.1 * cap + 0.35 * torus * (1 - ball)) * dust,
                1 - Smooth(0.1 * tf, 1.5 * tf, age));
        }

        /// <summary>
        /// How far the world is lit beyond the burn volume: three decay terms, stronger at night.
        /// </summary>
        public static double LightLevel(double age, double tf, double night = 0)
        {
            if (age < 0) return 0;
            double body = 6 * Math.Exp(-age / (0.25 + 0.08 * tf))
                        + 1.8 * Math.Exp(-age / (1.1 * tf))
                        + (0.5 + 0.6 * night) * Math.Exp(-age / (6 * tf));
            return body * (1 + 2 * night) * Smooth(0, 0.02, age);
        }

        /// <summary>
        /// How far the lit area reaches, in blocks: shrinking with age, wider at night, never
        /// below 2.4 times the burst height, between 2000 and 50000.
        /// </summary>
        public static double LightRange(double age, double tf, double fireball,
                                        double night = 0, double height = 0)
        {
            // For example, a fireball of 100 at age 0 gives 8000 blocks by day and 12000 at night.
            // The height floor keeps the ground under a high burst lit.
            double r = Math.Max(fireball * 80 * (0.45 + 0.55 * Math.Exp(-age / (0.6 * tf)))
                                * (1 + 0.5 * night), 2.4 * height);
            return Numbers.Clamp(r, 2000, 50000);
        }

        /// <summary>
        /// The sky around the burn: its radius, its strength from the torus and heat (stronger
        /// at night), and its reach.
        /// </summary>
        public static Vec4 Halo(NukeFrame f, double box, double night)
        {
            // Clamped at 0 so that Pow(reach, 0.8) never takes a negative base.
            double reach = Math.Max(f.Torus.W, 0), dust = f.Dust.W;
            double strength = ((0.15 + 0.85 * night) * Math.Pow(reach, 0.8) + 0.5 * night * f.Heat.W) * dust;
            return new Vec4(2.6 * f.Ball.Y * box, strength,
                            Numbers.Clamp(reach * 1.6, 0, 1), 0);
        }

        /// <summary>
        /// The lit world's colour: white at first, gliding to a warmer tint as the flash cools.
        /// </summary>
        public static Vec3 LightColour(double age, double tf)
        {
            double cool = Smooth(0.1 * tf, 1.6 * tf, age);
            return new Vec3(1.0, 0.97 - 0.41 * cool, 0.92 - 0.66 * cool);
        }

        /// <summary>
        /// How warm the backdrop has grown, 0 to 1, on a saturating curve so the first second
        /// carries most of the change.
        /// </summary>
        public static double ScreenWarmth(double age) => 1 - Math.Exp(-Math.Max(age, 0) / 0.45);

        /// <summary>
        /// The flash's white wash of the backdrop, 0..0.97, gone after nine seconds: an
        /// overexposure that fades with distance.
        /// </summary>
        public static double ScreenFlash(double age, double distance, double fireball)
        {
            if (age < 0 || age > 9) return 0;
            // The apparent brightness falls as the square of the distance.
            double near = 1 / (1 + Math.Pow(distance / Math.Max(150 * fireball, 800), 2));
            // A big yield is also a little slower off.
            double yield = Numbers.Clamp(Math.Sqrt(fireball / 150), 0.85, 2);
            // near is 0.5 at a distance of max(150 fireball, 800), e.g. 800 blocks for a fireball
            // of 4. yield is 1 at fireball 150 and stretches both decays above that.
            double burst = (0.95 * Math.Exp(-age / (0.3 * yield))
                          + 0.4 * Math.Exp(-age / (1.6 * yield)))
                         * Smooth(0, 0.03, age) * near;
            // The sum can reach about 1.35 close in, and the clamp keeps part of the backdrop
            // showing.
            return Numbers.Clamp(burst, 0, 0.97);
        }

        /// <summary>
        /// Smoothstep from 0 at a to 1 at b, with flat ends. a must differ from b, because equal
        /// ends divide by zero.
        /// </summary>
        static double Smooth(double a, double b, double x)
        {
            double t = Numbers.Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// This is log base 50 of the yield in megatons: 0 up to 1000 kt, 1 at 50000 kt, and about
        /// 0.5 at 7070 kt. The floor keeps Log10 defined at zero yield.
        /// </summary>
        public static double Megaton(double kt) =>
            Numbers.Clamp(Math.Log10(Math.Max(kt, 0.001) / 1000) / Math.Log10(50), 0, 1);

        /// <summary>The cap's width over the cloud top, growing with yield.</summary>
        public static double CapShare(double kt) => 0.3 + 0.25 * Megaton(kt);

        /// <summary>
        /// Where the top is for a frame: rising from the fireball towards the layout's top
        /// (or four fireballs, at least 700) on the time constant tau, with a slow start.
        /// </summary>
        public static double Top(BlastLayout layout, double fireball, double tf, double age)
        {
            // A non-positive layout value counts as unset.
            double free = layout.NukeTop > 0 ? layout.NukeTop : Math.Max(fireball * 4, 700);
            double tau = layout.NukeTau > 0 ? layout.NukeTau : 60;
            double ramp = 0.4 * tf;
            // aged is about age²/(2·ramp) early and age − ramp late, so the rise starts slowly.
            // For example, tf 10 and age 40 give aged of about 36.
            double aged = Math.Max(0, age - ramp * (1 - Math.Exp(-age / ramp)));
            // The top never drops below the fireball, even when the free top is lower.
            return fireball + Math.Max(free - fireball, 0) * (1 - Math.Exp(-aged / tau));
        }

        /// <summary>
        /// How much of the fireball ball is already up, rising quickly at first.
        /// </summary>
        public static double Growth(double fireball, double tf, double age)
        {
            // The floor on the time constant guards a zero tf. Growth starts at 0.08 fireball and
            // is about 0.81 fireball by 0.05 tf.
            double t = 1 - Math.Exp(-age / Math.Max(0.05 * tf, 0.001));
            return fireball * (0.08 + 0.92 * Math.Sqrt(t));
        }

        /// <summary>
        /// The nuclear frame for these numbers, in box units: ball, stem, skirt, cap, torus,
        /// dust, piles, heat, lean, shock ring and surface cone.
        /// </summary>
        public static NukeFrame Evaluate(FxPlan plan, BlastLayout layout, VolumeState s, double age,
                                double box, double seed, double bodyRadius)
        {
            NukeFrame f = new NukeFrame();
            // Every length below is divided by box, so a non-positive box returns the empty frame.
            if (plan == null || layout == null || box <= 0) return f;
            double kt = Math.Max(plan.WarheadTnt / 1e6, 0.001);
            double fireball = Math.Max(VolumeEvolution.FireballRadius(plan), 1);
            double tf = VolumeEvolution.FireballDuration(plan);

            // Ground is drawn as Surface. floor is the distance from the burst down to the ground,
            // and is 0 when the burst sits on it.
            NukeKind kind = layout.Nuke == NukeKind.Ground ? NukeKind.Surface : layout.Nuke;
            double floor = kind == NukeKind.Surface ? 0 : Math.Max(layout.NukeGround, 0);
            double atmosphere = Numbers.Clamp(plan.Atmosphere, 0, 1);
            bool water = s.Water;
            bool vacuum = atmosphere < 0.03;

            double growth = Growth(fireball, tf, age);
            double top = Math.Max(Top(layout, fireball, tf, age), growth);
            // In a vacuum the ball keeps swelling and is the top; thin air holds the top lower.
            if (vacuum) { growth *= 1 + 2.2 * Smooth(0.1 * tf, 2.5 * tf, age); top = growth; }
            else if (atmosphere < 0.5)
                top = growth + (top - growth) * (0.35 + 0.65 * Math.Sqrt(atmosphere / 0.5));
            double lift = vacuum ? 0 : Smooth(0.25 * tf, 2.2 * tf, age);
            double share = CapShare(kt);
            // The cap is never narrower than CapShare of the top, which runs from 0.3 to 0.55.
            double capR = Math.Max(growth * (1 + 0.2 * lift), share * top);
            // The mound shrinks from the ball's size to 0.55 of the cap radius as lift goes from 0
            // to 1.
            double moundR = growth + (0.55 * capR - growth) * lift;
            // The canopy widens and the mound contracts as the cloud hangs.
            double life = VolumeEvolution.VolumeDuration(plan);
            double hanging = Smooth(0.45 * life, 0.96 * life, age);
            capR *= 1 + 0.7 * hanging;
            moundR *= 1 - 0.4 * hanging;
            double topH = Math.Max(0, top - moundR);
            // The torus: radial half width 0.6 capR, half height 0.42 capR.
            double halfWidth = 0.6 * capR;
            double halfHeight = 0.42 * capR;
            // halfHeight is floored at 1 so that a tiny cap cannot divide by zero.
            double radial = 0.9 * (top - fireball) / Math.Max(halfHeight, 1);
            double megaton = Megaton(kt);
            // Outside a vacuum the weights 0.5, 0.38 and 0.12 sum to 1, so at age 0 this is 0.5 +
            // 0.5·(1 + 0.3·megaton), exactly 1 below a megaton. Glare and Halo read it through
            // Torus.W.
            double ballDecay = vacuum ? Math.Exp(-age / (0.15 * tf))
                : 0.5 * Math.Exp(-age / (0.9 * tf)) + (0.38 * Math.Exp(-age / (6 * tf))
                  + 0.12 * Math.Exp(-age / (22 * tf * (1 + megaton)))) * (1 + 0.3 * megaton);
            // Lengths are in box units; W stays the dimensionless lift.
            f.Ball = new Vec4(topH / box, capR / box, moundR / box,
                              lift);
            f.Torus = new Vec4(halfWidth / box, halfHeight / box, radial, ballDecay);

            // The stem runs from the floor (the surface) up towards the cap's base, filling as
            // it forms; it thins as the cloud hangs.
            double bottomR = -floor;
            double foot = topH - 0.55 * moundR;
            double fill;
            if (vacuum) fill = 0;
            else switch (kind)
            {
                // A low airburst gets a full stem up to 1.59 fireballs of height, falling to 0.25
                // at 5 fireballs. A high airburst gets none.
                case NukeKind.LowAir: fill = Numbers.Clamp(1.35 - 0.22 * floor / fireball, 0.25, 1)
                                       * Smooth(0.5 * tf, 4 * tf, age); break;
                case NukeKind.Surface: fill = Smooth(0.03 * tf, 0.7 * tf, age); break;
                default: fill = 0; break;
            }
            // Its width comes from the cap and the yield; airbursts get a narrower stem.
            double stemR = capR * Numbers.Clamp(0.2 * Math.Pow(kt / 20.0, -0.1), 0.11, 0.26)
                          * (1 + 0.6 * megaton) * (kind == NukeKind.Surface ? 1.0 : 0.65);
            // The width factor is 0.2 at 20 kt and clamps to 0.11 from about 7900 kt. Stem holds
            // bottom, radius, the top grown by fill, and density.
            f.Stem = new Vec4(bottomR / box, stemR / box,
                              (bottomR + fill * Math.Max(foot - bottomR, 0)) / box,
                              (fill > 0 ? (kind == NukeKind.Surface ? 1.0 : 0.6)
                                             * (0.4 + 0.6 * Smooth(0.1 * tf, 1.6 * tf, age)) : 0)
                              * (1 - 0.5 * hanging));

            // The skirt spreads around the stem's foot, wider on water, strongest for a surface
            // blast and fading with height for airbursts and as the cloud hangs.
            double skirt = stemR * (1.5 + (water ? 4.2 : 2.1) * (1 + 1.5 * megaton)
                         * Smooth(0.05 * tf, (water ? 5 : 4) * tf, age));
            double skirtDensity;
            switch (kind)
            {
                case NukeKind.LowAir: skirtDensity = 0.7 * Math.Exp(-floor / (2.5 * fireball)); break;
                case NukeKind.Surface: skirtDensity = 1; break;
                default: skirtDensity = 0.35 * Math.Exp(-floor / (4 * fireball)); break;
            }
            // Density fades in over 0.03 to 0.4 tf, then out over 30% to 65% of the volume's
            // duration.
            skirtDensity *= Smooth(0.03 * tf, 0.4 * tf, age);
            skirtDensity *= 1 - Smooth(0.3 * life, 0.65 * life, age);
            // A vacuum replaces both radius and density, and only a surface burst keeps a brief
            // dust skirt.
            if (vacuum)
            {
                skirt = fireball * (1 + 3 * Smooth(0.05 * tf, 1.5 * tf, age));
                skirtDensity = kind == NukeKind.Surface
                    ? 0.6 * Smooth(0.02 * tf, 0.2 * tf, age) * (1 - Smooth(0.6 * tf, 3.5 * tf, age))
                    : 0;
            }
            double missing = 1.4 * (top - fireball) + 12 * age;
            f.Skirt = new Vec4(skirt / box, (water ? 0.34 : 0.22) * skirt / box,
                               skirtDensity * (water ? 0.85 : 1.0),
                               missing / box);
            // The cap's colour: dark at first, broadening to grey, then to the settled colour.
            double broadenP = Smooth(0.6 * tf, 3.5 * tf, age);
            double broadenS = Smooth(4 * tf, 14 * tf, age);
            double cr = 0.36, cg = 0.21, cb = 0.14;
            double gr = 0.50, gg = 0.44, gb = 0.40;
            if (vacuum)
            {
                // Pure dust is whiter than soot-dark smoke.
                cr = 0.55; cg = 0.53; cb = 0.52;
                gr = 0.62; gg = 0.61; gb = 0.60;
            }
            double fr, fg, fb;
            if (kind == NukeKind.Surface && !water)
            {
                fr = 0.40 * plan.DustR + 0.42;
                fg = 0.40 * plan.DustG + 0.38;
                fb = 0.40 * plan.DustB + 0.33;
            }
            else if (layout.NukeHumid || water)
            {
                fr = 0.86; fg = 0.85; fb = 0.84; // vapour
            }
            else
            {
                fr = 0.76; fg = 0.72; fb = 0.68; // uplifted dust
            }
            // This blends dark towards grey first, then from that towards the final colour, so
            // late frames settle on the final colour whatever the start.
            double er = cr + (gr - cr) * broadenP, eg = cg + (gg - cg) * broadenP, eb = cb + (gb - cb) * broadenP;
            er += (fr - er) * broadenS; eg += (fg - eg) * broadenS; eb += (fb - eb) * broadenS;
            if (plan.Tint == Exotic.TintGreen) Exotic.GreenSmoke(ref er, ref eg, ref eb, 0.85);
            // Cap.W falls from 1 to 0 over 0.03 to 0.3 tf, which ends Glare's cap term early.
            double capFade = 1 - Smooth(0.03 * tf, 0.3 * tf, age);
            f.Cap = new Vec4(er, eg, eb, capFade);
            // Dust.W scales Glare's flash and cap terms and the Halo strength, so fading the
            // volume fades them too.
            double dustFade = Numbers.Clamp(s.Fade, 0, 1) * (1 - 0.85 * s.Dissolve);
            f.Dust = water
                ? new Vec4(0.74, 0.77, 0.80, dustFade) // water vapour
                : new Vec4(Numbers.Clamp(0.45 * plan.DustR + 0.25, 0, 1),
                           Numbers.Clamp(0.45 * plan.DustG + 0.20, 0, 1),
                           Numbers.Clamp(0.45 * plan.DustB + 0.14, 0, 1),
                           dustFade);
            f.Extra = new Vec4(s.NukeWilson.X, s.NukeWilson.Y, s.Nuke.Z, s.NukeIce.Z);

            // Ground-fed wall: humid, not high-air, not vacuum, within its time window.
            bool ground = layout.NukeHumid && kind != NukeKind.HighAir && !vacuum
                          && age > 0.55 * tf && age < 12 * tf;
            // The wall also needs stem density this frame; otherwise Pile2 is all zero.
            f.Pile2 = f.Stem.W > 0.001 && ground
                ? new Vec4(s.NukeGround.W, 0.9 * Numbers.Clamp(s.Fade, 0, 1), age, tf)
                : default(Vec4);
            // W compares box with the body radius, which is floored at 1000 so that small bodies
            // cannot inflate it.
            f.Scale = new Vec4(0.03 * box, vacuum ? 0.15 : Smooth(0.03 * tf, 0.6 * tf, age),
                age, box / Math.Max(bodyRadius, 1000));
            // Where the wall is ground-fed (humid or on water) in enough air, a pile cloud forms
            // above the top.
            if ((layout.NukeHumid | water) && !vacuum && atmosphere > 0.5)
            {
                double seq = 0.9 * tf;
                for (int front = 0; front < 2; front++)
                {
                    double cLofted = seq + (0.6 + 1.4 * front) * tf;
                    double fireballL = Growth(fireball, tf, cLofted);
                    double topL = Math.Max(Top(layout, fireball, tf, cLofted), fireballL);
                    double coalescedL = Math.Max(fireballL * (1 + 0.2 * Smooth(0.25 * tf,
                        2.2 * tf, cLofted)), CapShare(kt) * topL);
                    double layer = topL + (0.12 + 0.05 * front) * coalescedL;
                    double slanted = Smooth(layer - 0.3 * capR, layer + 1.1 * capR, top);
                    // For front 0 the lofted time is 1.5 tf. The pile fades in over 0.9 to 1.5 tf
                    // and out over 5.9 to 11.9 tf, and loses up to 55% as the current top climbs
                    // through its layer.
                    double d = Smooth(seq + 0.25 * front * tf, seq + (0.6 + 0.25 * front) * tf, age)
                        * (1 - 0.2 * front) * (1 - 0.55 * slanted)
                        * (1 - Smooth(seq + 5 * tf, seq + 11 * tf, age));
                    Vec4 pile = new Vec4(layer / box, coalescedL * 1.15
                        * (1 + 0.25 * Smooth(seq, seq + 6 * tf, age)) / box, d, 0.09 * coalescedL / box);
                    if (front == 0) f.Pile0 = pile;
                    else f.Pile1 = pile;
                }
            }

            // Heat: emission, cooling (vacuum only), and a charring term that rises and then
            // cools on two time scales; none in a vacuum.
            double charOn = Smooth(0.3 * tf, 1.0 * tf, age);
            // Both cooling terms hold at full until age tf, and their weights sum to 1.
            double charCool = 0.62 * Math.Exp(-Math.Max(age - tf, 0) / (3.5 * tf))
                            + 0.38 * Math.Exp(-Math.Max(age - tf, 0) / (16 * tf));
            f.Heat = new Vec4(Smooth(0.3 * tf, 2.5 * tf, age),
                              vacuum ? (1 - Smooth(0.15 * tf, 1.2 * tf, age)) / (1 + growth / Math.Max(fireball, 1)) : 1,
                              1, vacuum ? 0 : charOn * charCool);

            // The cloud's lean: the layout's lean direction, or one from the seed when there is none.
            double leanX = layout.SimLeanX, leanZ = layout.SimLeanZ;
            double leanN = Math.Sqrt(leanX * leanX + leanZ * leanZ);
            // A zero lean takes an angle from the seed. Otherwise the lean is normalised so that
            // leanMax alone sets its length.
            if (leanN < 1e-6) { double angle = seed * 2.399; leanX = Math.Cos(angle); leanZ = Math.Sin(angle); }
            else { leanX /= leanN; leanZ /= leanN; }
            // It grows late in the cloud's life; the slanted late top settles up the stem.
            double leanMax = vacuum ? 0
                : top * (0.05 * Smooth(4 * tf, 0.4 * life, age)
                        + 0.2 * Smooth(0.4 * life, 0.98 * life, age));
            // leanMax reaches 0.05 of the top by 0.4 life and 0.25 of the top by 0.98 life;
            // there is none in a vacuum.
            double settle = Smooth(0.5 * life, 0.86 * life, age);
            // The late top starts three stem widths below the stem's bottom and rises to 8% past
            // the foot as settle reaches 1.
            double lateTop = bottomR - 3 * stemR + settle * (1.08 * Math.Max(foot - bottomR, 0)
                           + 3 * stemR);
            f.Late = new Vec4(Smooth(0.5 * life, life, age),
                              leanX * leanMax / box, leanZ * leanMax / box,
                              lateTop / box);
            // ShockRadius is in box units, so blastR goes back to world units to be compared with
            // floor.
            double blastR = s.ShockRadius * box;
            f.Air = new Vec4(s.ShockRadius, 0, s.NukeWilson.W, 0);
            // The ring the shock lifts where its front meets the ground, shown in enough air for
            // a low burst while the front is young.
            double lifted = Math.Sqrt(Math.Max(blastR * blastR - floor * floor, 0));
            // lifted is where the shock sphere cuts the ground: a radius of 500 with floor 300
            // gives 400, and it is 0 until the front arrives. The ring shows only below 6
            // fireballs and fades as ShockRadius passes from 0.7 to 0.95.
            double seen = atmosphere > 0.3 && !vacuum && floor < 6 * fireball
                ? Numbers.Clamp(s.ShockStrength, 0, 1)
                  * Smooth(0.02, 0.3, age) * (1 - Smooth(0.7, 0.95, s.ShockRadius))
                  * (1 - Smooth(2 * fireball, 6 * fireball, floor))
                  * Smooth(2.5 * fireball, 4 * fireball, lifted) : 0;
            // The ring's thickness is clamped to 20 to 320 world units before scaling by box.
            f.Wave = new Vec4(lifted / box, (0.3 * lifted + 0.5 * fireball) / box,
                              Numbers.Clamp(0.06 * lifted + 0.35 * fireball, 20, 320) / box, seen);
            // A surface blast's cone: growing over the fireball's time, strongest early.
            if (kind == NukeKind.Surface && !vacuum)
            {
                // Jets stays zero for other bursts and in a vacuum.
                double extent = fireball * (0.6 + 2.4 * Smooth(0, 1.4 * tf, age));
                double thermal = Smooth(0.01 * tf, 0.12 * tf, age)
                               * (1 - Smooth(0.6 * tf, 1.8 * tf, age));
                f.Jets = new Vec4(extent / box, 0, thermal, 0);
            }

            // The smoke dial thins the heat, the stem and the skirt at once.
            if (plan.SmokeScale < 1)
            {
                // Only a dial below 1 acts. At 0 it removes heat emission, stem density and skirt
                // density.
                double k = Numbers.Clamp(plan.SmokeScale, 0, 1);
                f.Heat = new Vec4(f.Heat.X, f.Heat.Y * k, f.Heat.Z, f.Heat.W);
                f.Stem = new Vec4(f.Stem.X, f.Stem.Y, f.Stem.Z, f.Stem.W * k);
                f.Skirt = new Vec4(f.Skirt.X, f.Skirt.Y, f.Skirt.Z * k, f.Skirt.W);
            }
            return f;
        }
    }
}
