/*
 * Checks the explosion core's math with xUnit. Each test builds fresh plans from the Plans
 * helpers, runs them through one stage of the core (warhead rules, chemistry, exotic cargo, volume
 * growth, the nuclear cloud, splashes, aftermath, residual fire, shake, simulated fire runs and
 * small helpers) and compares the numbers that come back. Stages are chained in the order the core
 * needs: Warhead.Apply writes into a plan before anything reads it, and a nuclear frame is built
 * from the volume state of the same age. Some tests set static state (Reconfig.Current,
 * Aftermath.SceneWind, FireSim.NukeHave) and put it back before they end, and the assembly
 * attribute turns off parallel runs so no other test sees those values in the meantime.
 */
using System;
using VolumetricExplosionFX.Api;
using VolumetricExplosionFX.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VolumetricFXReconfigured.Tests
{
    /// <summary>
    /// Plan builders shared by the test classes. Each call returns a new FxPlan, so a test may
    /// change its plan freely without touching another test's.
    /// </summary>
    internal static class Plans
    {
        /// <summary>The warm-up's burning land hit: 1500 kg of fuel, a modern tank look.</summary>
        internal static FxPlan Tank(EventKind kind = EventKind.GroundImpact, double air = 1.0) => new FxPlan
        {
            PartKind = PartKind.LiquidTank, Kind = kind, Atmosphere = air, ImpactSpeed = 60, Radius = 6,
            FireFraction = 0.9, SmokeFraction = 0.9, VisualEnergyScore = 4.7, BurnableKg = 1500, Soot = 0.6,
            Fill = 1.0, ExpansionSpeed = 6, Lifetime = 6, Look = LookProfile.Default(LookKind.Tank)
        };

        /// <summary>A 20 kt warhead on a plan of the given kind.</summary>
        internal static FxPlan Nuke(EventKind kind)
        {
            // The nuke starts from the ground-hit tank, and Warhead.Apply then rewrites that
            // plan's fields for the warhead, as the checks in
            // ANukeOnTheGroundGetsItsOwnEnergyAndDirt show.
            var plan = Tank(kind);
            // 2.0e7 kg of TNT is the 20 kt of the summary, at 1e6 kg of TNT per kiloton.
            Warhead.Apply(plan, new WarheadInfo { Kind = WarheadKind.Nuke, TntKg = 2.0e7, RangeM = 900 });
            return plan;
        }

        /// <summary>
        /// Same tank mass and radius as Tank, but a water hit at twice the impact speed, with no
        /// Fill, Soot or Lifetime set and Depth left at 0; the splash tests raise Depth where they
        /// need a deep burst.
        /// </summary>
        internal static FxPlan Water() => new FxPlan
        {
            PartKind = PartKind.LiquidTank, Kind = EventKind.WaterImpact, Atmosphere = 1.0, ImpactSpeed = 120,
            Radius = 6, FireFraction = 0.5, SmokeFraction = 0.5, VisualEnergyScore = 5.0, BurnableKg = 1500,
            Look = LookProfile.Default(LookKind.Tank)
        };
    }

    public class WarheadTests
    {
        [Fact]
        public void ClassifiesADetonationAndWritesItIntoAPlan()
        {
            // A GBU name with 90 kg of TNT is expected to come out as a bomb even though its
            // source is Missile, while the AGM-65 below with 1 kg is expected to be high
            // explosive.
            Assert.Equal(WarheadKind.Bomb, Warhead.Classify("", "Missile", "GBU-12", 90));
            var plan = Plans.Tank();
            Warhead.Apply(plan, new WarheadInfo { Kind = Warhead.Classify("", "Missile", "AGM-65 missile", 1), TntKg = 1, RangeM = 100 });
            Assert.Equal(WarheadKind.HighExplosive, plan.Warhead);
            // After Apply, the plan carries the warhead's kind, energy, radius and fire share in
            // place of the tank's 4.7, 6 and 0.9.
            Assert.Equal(3.62, plan.VisualEnergyScore, 2);
            Assert.Equal(30, plan.Radius);
            Assert.Equal(7 / 17.0, plan.FireFraction, 6);
            // A ground hit throws up what it hit: 1 kg of HE throws 2 kg and raises the speed to 60.
            Assert.Equal(2, plan.OreKg);
        }

        /// <summary>
        /// Each row sets two rules against each other: an EMP type beats any name; a nuclear word
        /// beats the emp in the same name; 5000 kg of TNT is a nuke whatever its name; a Bullet
        /// source gives a shell; emp inside the word temp does not count, while emp-2 does; the
        /// napalm name outranks the ContinuousRod type; and a Kinetic type with a plain name stays
        /// kinetic.
        /// </summary>
        [Theory]
        [InlineData("EMP", "", "anything", 1, WarheadKind.Emp)]
        [InlineData("", "", "nuclear emp", 1, WarheadKind.Nuke)]
        [InlineData("", "", "big thing", 5000, WarheadKind.Nuke)]
        [InlineData("", "Bullet", "30mm", 0.1, WarheadKind.Shell)]
        [InlineData("", "", "temp charge", 10, WarheadKind.HighExplosive)]
        [InlineData("", "", "emp-2", 10, WarheadKind.Emp)]
        [InlineData("ContinuousRod", "", "napalm", 10, WarheadKind.Incendiary)]
        [InlineData("Kinetic", "", "slug", 10, WarheadKind.Kinetic)]
        public void ClassifyRulesTakeTheirOrder(string type, string source, string name, double tnt, WarheadKind expected)
        {
            Assert.Equal(expected, Warhead.Classify(type, source, name, tnt));
        }

        [Fact]
        public void ANukeOnTheGroundGetsItsOwnEnergyAndDirt()
        {
            // The expected values are energy 9.12, burnable mass 1e7 kg (half the 2e7 kg of TNT),
            // 1e6 kg of thrown ground, an impact speed raised from 60 to 250 and a lifetime raised
            // from 6 s to 60 s.
            var plan = Plans.Nuke(EventKind.GroundImpact);
            Assert.Equal(9.12, plan.VisualEnergyScore, 2);
            Assert.Equal(1e7, plan.BurnableKg);
            Assert.Equal(1e6, plan.OreKg);
            Assert.Equal(250, plan.ImpactSpeed);
            Assert.Equal(60, plan.Lifetime);
        }

        [Fact]
        public void CollapseOfATwentyByTenBuilding()
        {
            var plan = Plans.Tank();
            // A 20 by 10 collapse with a last argument of 0 turns the tank plan into a Structure
            // event. It is expected to have little fire (0.04), a 6.4 m radius, 240000 kg of ore
            // and 46 debris pieces.
            Warhead.Collapse(plan, 20, 10, 0);
            Assert.Equal(WarheadKind.Structure, plan.Warhead);
            Assert.Equal(4.41, plan.VisualEnergyScore, 2);
            Assert.Equal(6.4, plan.Radius, 6);
            Assert.Equal(240000, plan.OreKg);
            Assert.Equal(0.04, plan.FireFraction);
            Assert.Equal(46, plan.DebrisCount);
        }

        [Fact]
        public void TheZeroKindIsSmallReplacesNothingAndLeavesThePlan()
        {
            // default(WarheadInfo) has the zero kind. The test expects it to count as small, to
            // replace nothing and to give a fire-life factor of 1, and Apply must leave the plan's
            // 1500 kg untouched.
            var none = default(WarheadInfo);
            Assert.True(Warhead.Small(none));
            Assert.False(Warhead.Replaces(none));
            Assert.Equal(1.0, Warhead.FireLife(none.Kind));
            var plan = Plans.Tank();
            Warhead.Apply(plan, none);
            Assert.Equal(1500, plan.BurnableKg);
            // Smallness depends on the kind as well as the mass: a 0.2 kg shell is small, but a
            // 0.001 kg EMP is not.
            Assert.True(Warhead.Small(new WarheadInfo { Kind = WarheadKind.Shell, TntKg = 0.2 }));
            Assert.False(Warhead.Small(new WarheadInfo { Kind = WarheadKind.Emp, TntKg = 0.001 }));
        }
    }

    public class ChemistryTests
    {
        [Fact]
        public void FuelSharesRecolourAModernPlanOnly()
        {
            var plan = Plans.Tank();
            plan.Hydrogen = 1;
            Chemistry.Apply(plan);
            // Pure hydrogen on the default look turns the smoke nearly white. The look below,
            // built from a bare LookProfile, keeps the 0.5 smoke red.
            Assert.Equal(new[] { 0.86, 0.87, 0.89 }, new[] { plan.SmokeR, plan.SmokeG, plan.SmokeB });
            var classic = Plans.Tank();
            classic.Hydrogen = 1;
            classic.Look = new LookProfile { Kind = LookKind.Tank };
            Chemistry.Apply(classic);
            Assert.Equal(0.5, classic.SmokeR);
        }

        [Fact]
        public void ADeepBlastTurnsToVapour()
        {
            var plan = Plans.Tank();
            // A depth of 4 is expected to drop all smoke, give a 0.6 vapour share and cut the 0.9
            // fire share to 8% of itself, which is 0.072.
            plan.Depth = 4;
            Chemistry.Apply(plan);
            Assert.Equal(0, plan.SmokeFraction);
            Assert.Equal(0.6, plan.VaporFraction);
            Assert.Equal(0.9 * 0.08, plan.FireFraction, 9);
        }

        [Fact]
        public void GroundColourGivesTheSurfaceAndItsDust()
        {
            // Near-white is expected to read as snow, a green-led colour as grass and nearly equal
            // mid greys as rock.
            Assert.Equal(GroundKind.Snow, Chemistry.Classify(0.8, 0.8, 0.82));
            Assert.Equal(GroundKind.Grass, Chemistry.Classify(0.3, 0.5, 0.2));
            Assert.Equal(GroundKind.Rock, Chemistry.Classify(0.3, 0.31, 0.32));
            var plan = Plans.Tank();
            // A warm tan sets the surface to sand with reddish dust. The snow colour passed next
            // overwrites the dust, and dust red becomes 0.9.
            Chemistry.GroundDust(plan, 0.5, 0.45, 0.35);
            Assert.Equal(GroundKind.Sand, plan.Surface);
            Assert.True(plan.DustR > plan.DustB);
            Chemistry.GroundDust(plan, 0.8, 0.8, 0.82);
            Assert.Equal(0.9, plan.DustR);
        }
    }

    public class ExoticTests
    {
        /// <summary>
        /// Builds a part snapshot holding a single resource, so Exotic.Of sees only that name,
        /// amount and mass, with the mass left at 0 unless it is given.
        /// </summary>
        private static PartSnapshot Holding(string name, double amount, double kg = 0) =>
            new PartSnapshot { Resources = new[] { new ResourceSnapshot { Name = name, Amount = amount, MassKg = kg } } };

        [Fact]
        public void EachExoticResourceGivesItsKindWarheadAndPlan()
        {
            // The lower-case antimatter is still recognised. AntimatterWarhead and ApplyAntimatter
            // both write to the same plan, which is expected to end with a bomb-kind warhead, the
            // antimatter tag and a 0.84 smoke red.
            var anti = Exotic.Of(Holding("antimatter", 1));
            Assert.Equal(ExoticKind.Antimatter, anti.Kind);
            var plan = Plans.Tank();
            Warhead.Apply(plan, Exotic.AntimatterWarhead(anti.Units));
            Exotic.ApplyAntimatter(plan, anti.Units);
            Assert.Equal(WarheadKind.Bomb, plan.Warhead);
            Assert.Equal(ExoticKind.Antimatter, plan.Exotic);
            Assert.Equal(0.84, plan.SmokeR);

            // The expected masses come from the amounts, with MassKg left at 0: 10 units of
            // lithium weigh 5.3 kg (0.53 each), and 20 units of nuclear salt water weigh 21 kg
            // (1.05 each).
            Assert.Equal(5.3, Exotic.Of(Holding("Lithium", 10)).MassKg, 9);
            Assert.Equal(21, Exotic.Of(Holding("NuclearSaltWater", 20)).MassKg, 9);
            Assert.Equal(ExoticKind.PulseUnits, Exotic.Of(Holding("FissionPulses", 1)).Kind);
            Assert.Equal(ExoticKind.Graviolium, Exotic.Of(Holding("Graviolium", 1)).Kind);
            // An ordinary fuel is expected to give ExoticKind.None.
            Assert.Equal(ExoticKind.None, Exotic.Of(Holding("LiquidFuel", 100)).Kind);
            Assert.Equal(WarheadKind.Emp, Exotic.GravioliumWarhead(1).Kind);
        }

        /// <summary>
        /// The rows sit on each side of two thresholds: 0.09 units stay high explosive while 0.1
        /// units make a bomb, and 1100 units stay a bomb while 1200 units make a nuke.
        /// </summary>
        [Theory]
        [InlineData(0.09, WarheadKind.HighExplosive)]
        [InlineData(0.1, WarheadKind.Bomb)]
        [InlineData(1100, WarheadKind.Bomb)]
        [InlineData(1200, WarheadKind.Nuke)]
        public void AntimatterWarheadOnEachSideOfEightyKgAndAKilotonne(double units, WarheadKind kind)
        {
            Assert.Equal(kind, Exotic.AntimatterWarhead(units).Kind);
        }

        [Fact]
        public void ApplyLookByName()
        {
            var plan = Plans.Tank();
            // A known look name sets its fields on the plan and returns true. An unknown name, or
            // a null plan, returns false.
            Assert.True(Exotic.ApplyLook(plan, "Antimatter", 860));
            Assert.True(plan.PinkFlash);
            Assert.Equal(0.45, plan.SmokeScale);
            Assert.True(Exotic.ApplyLook(plan, "mushroom", 0));
            Assert.Equal(Exotic.TintGreen, plan.Tint);
            Assert.False(Exotic.ApplyLook(plan, "sparkles", 0));
            Assert.False(Exotic.ApplyLook(null, "mushroom", 0));
        }
    }

    public class VolumeTests
    {
        [Fact]
        public void SizeDurationAndBoxOfATankAndOfANuke()
        {
            var tank = Plans.Tank();
            // The expected 22.2 m equals 2.9 × (0.30 × 1500)^(1/3) = 2.9 × 7.66, the same relation
            // the 12 m fireball in the next test uses to build its mass.
            Assert.Equal(22.2, VolumeEvolution.FireballRadius(tank), 1);
            Assert.Equal(3.45, VolumeEvolution.FireballDuration(tank), 2);
            var empty = Plans.Tank();
            empty.BurnableKg = 0;
            // With no burnable mass there is no fireball.
            Assert.Equal(0, VolumeEvolution.FireballRadius(empty));
            var nuke = Plans.Nuke(EventKind.GroundImpact);
            Assert.Equal(202, VolumeEvolution.FireballRadius(nuke), 0);
            // The cloud's flash reads the yield back from the duration: x is the yield in kt.
            double tf = VolumeEvolution.FireballDuration(nuke);
            // For 20 kt this fixes tf at 5.5 + 2.2 × log10(21), which is about 8.41 s.
            Assert.Equal(20, Math.Pow(10, (tf - 5.5) / 2.2) - 1, 6);
            // NukeCloud.Top, given the 202 m radius, the duration and 1e9, gives the cloud top
            // that the box must reach. For the tank, the box must be wider than its 22.2 m
            // fireball.
            var layout = BlastLayout.Create(nuke, new Vec3(0, -100, 0), true, false, 4, null);
            Assert.True(VolumeEvolution.BoxRadius(nuke, layout) >= NukeCloud.Top(layout, 202, tf, 1e9));
            Assert.True(VolumeEvolution.BoxRadius(tank, BlastLayout.Create(tank, default(Vec3), true, false, 1, null)) > 22.2);
        }

        [Fact]
        public void RealDurationIsTheGlowAndTheSmokeCappedByTheLongestSmoke()
        {
            // This test sets the shared settings to a 2 s glow, a 4 s smoke half-life, a 180 s
            // smoke cap and double speed. Its last line puts them back to null so later tests see
            // the defaults.
            Reconfig.Current = new FxSettings { GlowSeconds = 2, SmokeHalfLife = 4, SmokeMaxSeconds = 180, ExplosionSpeed = 2 };
            var plan = Plans.Tank();
            plan.BurnableKg = Math.Pow(12 / 2.9, 3) / 0.30; // a 12 m fireball
            // The expected time is 2 s of glow plus log2(50) ≈ 5.64 half-lives of 4 s, about 22.6
            // s, which brings the smoke down to a fiftieth. That makes about 24.6 s in all, well
            // under the 180 s cap.
            Assert.Equal(2 + 4 * Math.Log(50, 2), VolumeEvolution.RealDuration(plan), 6);
            // With ExplosionSpeed at 2, the volume is expected to run for twice the real time.
            Assert.Equal(2 * VolumeEvolution.RealDuration(plan), VolumeEvolution.VolumeDuration(plan), 6);
            // Lowering the cap to 10 s makes the cap itself the result.
            Reconfig.Current.SmokeMaxSeconds = 10;
            Assert.Equal(10, VolumeEvolution.RealDuration(plan));
            Reconfig.Current = null;
        }

        [Fact]
        public void LobesGrowAndRiseWhileGlowAndSmokeFade()
        {
            var plan = Plans.Tank();
            var layout = BlastLayout.Create(plan, new Vec3(0, -60, 0), true, false, 1, null);
            // Between 0.5 s and 20 s the lobes must grow and rise, glow, fade and shock strength
            // must fall, the shock ring must widen and a stem must form. A non-nuclear plan leaves
            // the Nuke vector at zero.
            var early = VolumeEvolution.Evaluate(plan, 0.5, true, true, true, false, layout);
            var late = VolumeEvolution.Evaluate(plan, 20, true, true, true, false, layout);
            Assert.True(late.Lobe(0).Radius > early.Lobe(0).Radius);
            Assert.True(late.Lobe(0).Center.Y > early.Lobe(0).Center.Y);
            Assert.True(early.Glow > late.Glow && early.Fade > late.Fade);
            Assert.True(late.StemDensity > 0 && late.Stem.Radius > 0);
            Assert.True(early.ShockStrength > late.ShockStrength && late.ShockRadius > early.ShockRadius);
            Assert.Equal(default(Vec4), late.Nuke);
            // With the three leading flags all false, glow, fade and stem density all come out
            // zero.
            var dark = VolumeEvolution.Evaluate(plan, 0.5, false, false, false, false, layout);
            Assert.Equal(0, dark.Glow + dark.Fade + dark.StemDensity);
        }

        [Fact]
        public void NothingRisesInVacuum()
        {
            // A Destruction in vacuum (Atmosphere 0): the first lobe keeps its height from 1 s to
            // 10 s, and no shock is left at 10 s.
            var plan = Plans.Tank(EventKind.Destruction, 0);
            var layout = BlastLayout.Create(plan, default(Vec3), false, false, 2, null);
            var a = VolumeEvolution.Evaluate(plan, 1, true, true, false, false, layout);
            var b = VolumeEvolution.Evaluate(plan, 10, true, true, false, false, layout);
            Assert.Equal(a.Lobe(0).Center.Y, b.Lobe(0).Center.Y, 9);
            Assert.Equal(0, b.ShockStrength);
        }

        [Fact]
        public void TheNuclearFieldsFollowTheBurstHeight()
        {
            var nuke = Plans.Nuke(EventKind.GroundImpact);
            // With the first flag true the burst is Ground, or Surface when the second flag is
            // true too. With both flags false, a lambda returning 100 also gives Surface, and one
            // returning 500 gives LowAir, recording 500 as NukeGround and the position's X of 30
            // as SimLeanX. With no lambda the burst is HighAir, and the non-nuclear tank gives
            // None.
            Assert.Equal(NukeKind.Ground, BlastLayout.Create(nuke, default(Vec3), true, false, 1, null).Nuke);
            Assert.Equal(NukeKind.Surface, BlastLayout.Create(nuke, default(Vec3), true, true, 1, null).Nuke);
            Assert.Equal(NukeKind.Surface, BlastLayout.Create(nuke, default(Vec3), false, false, 1, p => 100).Nuke);
            var low = BlastLayout.Create(nuke, new Vec3(30, 0, 40), false, false, 1, p => 500);
            Assert.Equal(NukeKind.LowAir, low.Nuke);
            Assert.Equal(500, low.NukeGround);
            Assert.Equal(30, low.SimLeanX);
            Assert.Equal(NukeKind.HighAir, BlastLayout.Create(nuke, default(Vec3), false, false, 1, null).Nuke);
            Assert.Equal(NukeKind.None, BlastLayout.Create(Plans.Tank(), default(Vec3), true, false, 1, null).Nuke);
            var s = VolumeEvolution.Evaluate(nuke, 0.2, true, true, true, false, low);
            // The low air burst at 0.2 s is expected to carry nuclear fields: a positive Nuke.Z
            // and a positive NukeWilson.Y.
            Assert.True(s.Nuke.Z > 0 && s.NukeWilson.Y > 0);
        }
    }

    public class NukeCloudTests
    {
        /// <summary>
        /// NukeCloud.Evaluate takes the volume state of the same age and the box radius, so each
        /// frame computes both first, in that order.
        /// </summary>
        private static NukeFrame Frame(FxPlan plan, BlastLayout layout, bool surface, double age)
        {
            var s = VolumeEvolution.Evaluate(plan, age, true, true, surface, false, layout);
            return NukeCloud.Evaluate(plan, layout, s, age, VolumeEvolution.BoxRadius(plan, layout), 4, 600000);
        }

        [Fact]
        public void ASurfaceBurstGrowsAStemAndDropsItsCap()
        {
            var plan = Plans.Nuke(EventKind.GroundImpact);
            var layout = BlastLayout.Create(plan, new Vec3(0, -100, 0), true, false, 4, null);
            var early = Frame(plan, layout, true, 0.05);
            var late = Frame(plan, layout, true, 30);
            // At 0.015 s, the flash for this fireball duration is expected to be over 1.
            Assert.True(NukeCloud.Flash(0.015, VolumeEvolution.FireballDuration(plan)) > 1);
            // Early on the cap shows fully (W of 1), and by 30 s it is gone, while the stem, the
            // ball and the jets have grown.
            Assert.Equal(1, early.Cap.W, 2);
            Assert.Equal(0, late.Cap.W);
            Assert.True(late.Stem.W > early.Stem.W && late.Stem.W > 0);
            Assert.True(late.Ball.X > early.Ball.X);
            Assert.True(late.Jets.X > 0);
            double tf = VolumeEvolution.FireballDuration(plan);
            // At three fireball durations, both piles must have a positive Z.
            var piled = Frame(plan, layout, true, 3 * tf);
            Assert.True(piled.Pile0.Z > 0 && piled.Pile1.Z > 0);
        }

        [Fact]
        public void AHighAirBurstHasNoStemAndLeansWithItsTravel()
        {
            // A Destruction nuke built with both flags false and placed 100 m along X. At 90% of
            // its volume duration it is expected to have no stem and no jets, a positive Late.Y
            // and a zero Late.Z.
            var plan = Plans.Nuke(EventKind.Destruction);
            var layout = BlastLayout.Create(plan, new Vec3(100, 0, 0), false, false, 4, null);
            double recoil = VolumeEvolution.VolumeDuration(plan);
            var f = Frame(plan, layout, false, 0.9 * recoil);
            Assert.Equal(0, f.Stem.W);
            Assert.Equal(0, f.Jets.X);
            Assert.True(f.Late.Y > 0);
            Assert.Equal(0, f.Late.Z, 9);
            // A null layout is expected to give an empty frame rather than an error.
            Assert.Equal(default(NukeFrame), NukeCloud.Evaluate(plan, null, default(VolumeState), 1, 1, 0, 1));
        }
    }

    public class SplashTests
    {
        [Fact]
        public void AWaterHitShowsAndEnds()
        {
            var plan = Plans.Water();
            // The water plan, at Depth 0, throws a 20 m column and no dome. Under 9.81 m/s²
            // gravity the splash is visible at 0.5 s and gone at its own Duration.
            Assert.Equal(20, Splash.ColumnHeight(plan), 9);
            Assert.True(WaterSplash.Applies(plan));
            Assert.True(WaterSplash.Evaluate(plan, 0.5, 9.81, default(Vec3), default(Vec3), 3).Visible);
            double end = WaterSplash.Duration(plan, 9.81);
            Assert.False(WaterSplash.Evaluate(plan, end, 9.81, default(Vec3), default(Vec3), 3).Visible);
            Assert.Equal(0, WaterSplash.Evaluate(plan, 0.5, 9.81, default(Vec3), default(Vec3), 3).Dome.X);
        }

        [Fact]
        public void ADeepBurstGetsADomeThatBurstsLater()
        {
            var plan = Plans.Water();
            plan.Depth = 10;
            // At 10 m deep the dome radius is 10.4, and its delay is 10 / √(9.81 × 6) ≈ 10 / 7.67
            // ≈ 1.30 s, yet the dome already shows at 0.2 s. At 2 m deep there is no dome.
            Assert.Equal(10.4, Splash.DomeRadius(plan), 9);
            Assert.Equal(10 / Math.Sqrt(9.81 * 6), Splash.DomeDelay(plan), 9);
            var f = WaterSplash.Evaluate(plan, 0.2, 9.81, default(Vec3), default(Vec3), 3);
            Assert.True(f.Dome.X > 0 && f.Dome.Z > 0);
            plan.Depth = 2;
            Assert.Equal(0, Splash.DomeRadius(plan));
        }

        [Fact]
        public void ALandHitShowsNothing()
        {
            var plan = Plans.Tank();
            // A land hit has no column and shows no splash.
            Assert.Equal(0, Splash.ColumnHeight(plan));
            Assert.False(WaterSplash.Applies(plan));
            Assert.False(WaterSplash.Evaluate(plan, 0.5, 9.81, default(Vec3), default(Vec3), 3).Visible);
        }
    }

    public class AftermathTests
    {
        [Fact]
        public void StartWindLightningAfterheatPopsCreepAndPuffs()
        {
            var plan = Plans.Tank();
            // Start is finite and positive in air, but positive infinity in vacuum, where the
            // aftermath never starts.
            Assert.True(Aftermath.Start(plan) > 0 && !double.IsInfinity(Aftermath.Start(plan)));
            Assert.True(double.IsPositiveInfinity(Aftermath.Start(Plans.Tank(EventKind.GroundImpact, 0))));
            // SceneWind is static and shared. The test zeroes it for the windless check, where the
            // third argument must change nothing, then allows the 2 m/s case up to 15% above the
            // scene wind, and finally clears it again.
            Aftermath.SceneWind = default(Vec3);
            Assert.Equal(Aftermath.Wind(7, 1).X, Aftermath.Wind(7, 1, true).X);
            Aftermath.SceneWind = new Vec3(2, 0, 0);
            Assert.True(Aftermath.Wind(7, 1, true).Length <= 2 * 1.15 + 1e-9);
            Aftermath.SceneWind = default(Vec3);

            var big = Plans.Tank();
            big.VisualEnergyScore = 8.5;
            // With energy 8.5, the lightning rate is 1.25 at 5 but 0 at 1 and at 13. Afterheat(10,
            // 10) is 0.3, and Afterheat(10, 71) is zero.
            Assert.Equal(1.25, Aftermath.LightningRate(big, 5), 9);
            Assert.Equal(0, Aftermath.LightningRate(big, 1));
            Assert.Equal(0, Aftermath.LightningRate(big, 13));
            Assert.Equal(0.3, Aftermath.Afterheat(10, 10), 9);
            Assert.Equal(0, Aftermath.Afterheat(10, 71));

            var pops = new Aftermath.Pop[5];
            int n = 0;
            // Seeds 0 to 7 are tried until one gives any pops, so the test does not rest on a
            // single seed. The first seed that does must fill 2 to 4 of the 5 slots.
            for (uint seed = 0; seed < 8 && n == 0; seed++) n = Aftermath.Pops(plan, seed, 20, pops);
            Assert.InRange(n, 2, 4);
            plan.Surface = GroundKind.Grass;
            // On grass, the creep speed is expected to be 0.25.
            Assert.Equal(0.25, Aftermath.CreepSpeed(plan));

            var layout = BlastLayout.Create(plan, default(Vec3), true, false, 1, null);
            var s = VolumeEvolution.Evaluate(plan, 3, true, true, true, false, layout);
            var puffs = new AftermathPuff[32];
            // From the state at 3 s, between 8 and 32 puffs fill the 32 slots. Each must have a
            // positive life and a height of at least 0.3 of its size, within 1e-9.
            int count = Aftermath.Build(s, plan, 1, new Vec3(1, 0, 0), true, puffs);
            Assert.InRange(count, 8, 32);
            Assert.All(puffs[..count], p => Assert.True(p.Position.Y >= p.Size * 0.3 - 1e-9 && p.Life > 0));
        }
    }

    public class ResidueTests
    {
        [Fact]
        public void ABurningLandHitPlansAFireThatRisesAndFalls()
        {
            // A burning land hit with a 45 s argument: the fire lasts 45 s and the smoke longer,
            // and the fire radius lies between 3.4 and 3.5 m. Puffs come at 1.5 / √(2r) per
            // second, about 1.5 / √6.9 ≈ 0.57 Hz for r ≈ 3.45.
            var plan = Residue.Plan(Plans.Tank(), true, false, 45);
            Assert.True(plan.HasFire);
            Assert.Equal(45, plan.FireSeconds);
            Assert.True(plan.SmokeSeconds > plan.FireSeconds);
            Assert.InRange(plan.FireRadius, 3.4, 3.5);
            Assert.Equal(1.5 / Math.Sqrt(2 * plan.FireRadius), plan.PuffHz, 9);
            // The fire level is 0 just before the delay, halfway one second after it, full at 20 s
            // and 0 again at the 45 s end.
            Assert.Equal(0, Residue.FireLevel(plan, plan.Delay - 0.01));
            Assert.Equal(0.5, Residue.FireLevel(plan, plan.Delay + 1), 9);
            Assert.Equal(1, Residue.FireLevel(plan, 20));
            Assert.Equal(0, Residue.FireLevel(plan, 45));
        }

        [Fact]
        public void NoFireOnWaterInVacuumOrFromAWarheadThatLeavesNone()
        {
            // No fire is expected with both flags true, in vacuum, or with the first flag false. A
            // bomb warhead leaves no fire, while an incendiary one does.
            Assert.False(Residue.Plan(Plans.Tank(), true, true, 45).HasFire);
            Assert.False(Residue.Plan(Plans.Tank(EventKind.GroundImpact, 0), true, false, 45).HasFire);
            Assert.False(Residue.Plan(Plans.Tank(), false, false, 45).HasFire);
            var bomb = Plans.Tank();
            Warhead.Apply(bomb, new WarheadInfo { Kind = WarheadKind.Bomb, TntKg = 100, RangeM = 20 });
            Assert.False(Residue.Plan(bomb, true, false, 45).HasFire);
            var napalm = Plans.Tank();
            Warhead.Apply(napalm, new WarheadInfo { Kind = WarheadKind.Incendiary, TntKg = 100, RangeM = 20 });
            Assert.True(Residue.Plan(napalm, true, false, 45).HasFire);
        }
    }

    public class ShakeTests
    {
        [Fact]
        public void TheWaveTravelsAtTheSpeedOfSoundAndWeakensToNothing()
        {
            // Sound is expected to travel at 343 m/s in full air and at 295 m/s in none.
            Assert.Equal(343, Shake.Speed(1));
            Assert.Equal(295, Shake.Speed(0));
            // With a first argument of 6, the amplitude falls with distance and reaches zero by
            // 2000 m unless the last flag is set. In vacuum it is zero unless the fourth argument
            // is 10, and a first argument of 2 gives none. Setting the flag triples the duration.
            double near = Shake.Amplitude(6, 0, 1, 0, false), at100 = Shake.Amplitude(6, 100, 1, 0, false);
            Assert.True(near > at100 && at100 > 0);
            Assert.Equal(0, Shake.Amplitude(6, 2000, 1, 0, false));
            Assert.True(Shake.Amplitude(6, 2000, 1, 0, true) > 0);
            Assert.Equal(0, Shake.Amplitude(6, 0, 0, 0, false));
            Assert.True(Shake.Amplitude(6, 0, 0, 10, false) > 0);
            Assert.Equal(0, Shake.Amplitude(2, 0, 1, 0, false));
            Assert.Equal(3 * Shake.Duration(4, false, 0), Shake.Duration(4, true, 0), 9);
        }

        [Fact]
        public void TheEnvelopeRisesFastAndFadesToTheEnd()
        {
            // The envelope is 0 before the start and after the end, 0.25 halfway, and still rising
            // at 0.05 of the span.
            Assert.Equal(0, Shake.Envelope(-0.1, 1));
            Assert.Equal(0.25, Shake.Envelope(0.5, 1), 9);
            Assert.Equal(0, Shake.Envelope(1.1, 1));
            Assert.True(Shake.Envelope(0.05, 1) > Shake.Envelope(0.01, 1));
        }
    }

    public class FireSimTests
    {
        [Fact]
        public void RunChoiceFallsBackToLoadedRuns()
        {
            // A nuke on the ground over a Mixed tank is expected to pick run 4, a Jet tank with no
            // warhead run 3, and a nuke in the air run 6.
            Assert.Equal(4, FireSim.ChooseGround(WarheadKind.Nuke, TankCharacter.Mixed, 0.1));
            Assert.Equal(3, FireSim.ChooseGround(WarheadKind.None, TankCharacter.Jet, 0.1));
            Assert.Equal(6, FireSim.ChooseAir(WarheadKind.Nuke, 0.5));
            // With nothing loaded, Usable gives 0.
            Assert.Equal(0, FireSim.Usable(true, 4));
            Assert.Equal(0, FireSim.Usable(true, 2));
            // NukeHave is static, so the flag set here is cleared two lines on. While it is set,
            // Usable(false, 5) gives 6.
            FireSim.NukeHave[2] = true;
            Assert.Equal(6, FireSim.Usable(false, 5));
            FireSim.NukeHave[2] = false;
            // Run(true, 3) is expected to come back with the ground run's reference radius.
            Assert.Equal(FireSim.Ground.RefRadius, FireSim.Run(true, 3).RefRadius);
        }

        [Fact]
        public void BoxesInterpolateAndTimeMapsToFrames()
        {
            // Bounds hold six numbers per frame. For frame 23, index 3 must be at most MaxY and
            // index 1 at most MaxXZ, and the frame's radius must match RefRadius.
            var v = FireSim.Ground;
            Assert.InRange(v.LastWhole, 1, 22);
            Assert.True(v.Bounds[23 * 6 + 3] <= v.MaxY && v.Bounds[23 * 6 + 1] <= v.MaxXZ);
            Assert.Equal(v.RefRadius, v.Radius[23], 4);
            var box = new double[6];
            // Box at frame 5.5 is expected to lie between frames 5 and 6, with box[0] below
            // box[1].
            FireSim.Box(v, 5.5, box);
            Assert.InRange(box[3], v.Bounds[5 * 6 + 3], v.Bounds[6 * 6 + 3] + 1);
            Assert.True(box[0] < box[1]);
            // Frame 11.5 is expected at 8 × 0.5^1.5 ≈ 2.83 s. Frame turns that time back into
            // 11.5, and a time of 100 clamps to the last frame, 23.
            Assert.Equal(8 * Math.Pow(0.5, 1.5), FireSim.TimeOf(v, 11.5), 9);
            Assert.Equal(11.5, FireSim.Frame(v, FireSim.TimeOf(v, 11.5)), 9);
            Assert.Equal(23, FireSim.Frame(v, 100));
        }
    }

    public class SmallCoreTests
    {
        [Fact]
        public void ExplosionLightColourRangeAndSelection()
        {
            var hot = new VolumeState { Glow = 1, Atmosphere = 1 };
            // A fully glowing state in full air is expected to give a colour Z of 0.82 and a range
            // of 41.4.
            var c = ExplosionLight.Colour(hot);
            Assert.Equal(0.82, c.Z, 9);
            Assert.Equal(41.4, ExplosionLight.Range(hot, 1, 0), 9);
            var chosen = new bool[3];
            var order = new int[2];
            // Select over the values {1, 0, 3} with room for 2 returns 2, ordered index 2 then
            // index 0.
            Assert.Equal(2, ExplosionLight.Select(new[] { 1.0, 0, 3 }, 3, 2, chosen, order));
            Assert.Equal(new[] { 2, 0 }, order);
            Assert.Equal(0, ExplosionLight.Priority(0.01, 10, 0));
        }

        [Fact]
        public void ReentryRunsOnlyForFastBreakUpsInThinAir()
        {
            var plan = Plans.Tank(EventKind.Destruction, 0.1);
            // A Destruction at 0.1 air and 2500 m/s re-enters with 55 pieces, or 40 when the last
            // argument is 40, and is inactive when that argument is 4. The flag set to true, a
            // speed of 800 m/s or a ground hit each rule it out.
            Assert.True(Reentry.Applies(plan, false, 2500));
            Assert.Equal(55, Reentry.Plan(plan, false, 2500, 200).Count);
            Assert.Equal(40, Reentry.Plan(plan, false, 2500, 40).Count);
            Assert.False(Reentry.Applies(plan, true, 2500));
            Assert.False(Reentry.Applies(plan, false, 800));
            Assert.False(Reentry.Applies(Plans.Tank(EventKind.GroundImpact, 0.1), false, 2500));
            Assert.False(Reentry.Plan(plan, false, 2500, 4).Active);
        }

        [Fact]
        public void SmokeStylesByDrawAndSoot()
        {
            var plan = Plans.Tank();
            plan.Soot = 0;
            // With no soot, a weak draw gives a column and a strong draw gives puffing. Full soot
            // keeps a column at 0.3, and a plan with no look has no smoke style.
            Assert.Equal(SmokeStyle.Column, SmokeStyles.Choose(plan, 0.1));
            Assert.Equal(SmokeStyle.Puffing, SmokeStyles.Choose(plan, 0.8));
            plan.Soot = 1;
            Assert.Equal(SmokeStyle.Column, SmokeStyles.Choose(plan, 0.3));
            plan.Look = null;
            Assert.Equal(SmokeStyle.None, SmokeStyles.Choose(plan, 0.1));
            Assert.Equal(1, SmokeStyles.Pulse(SmokeStyle.Column, 1, 0));
        }

        [Fact]
        public void FireTrailStepsMoveOnAndWeaken()
        {
            var steps = new FireTrailStep[5];
            // Plan(100, 10, 1000) fills 3 steps, matching the cap of 3, though the array holds 5.
            // The steps move further out and slow down. A first argument of 20, or a third
            // argument of 10, gives none.
            int n = FireTrail.Plan(100, 10, 1000, steps, 3);
            Assert.Equal(3, n);
            Assert.True(steps[0].Distance < steps[1].Distance && steps[1].Distance < steps[2].Distance);
            Assert.True(steps[2].Speed < steps[0].Speed);
            Assert.Equal(0, FireTrail.Plan(20, 10, 1000, steps, 3));
            Assert.Equal(0, FireTrail.Plan(100, 10, 10, steps, 3));
        }

        [Fact]
        public void ReconfigSpeedGlowSmokeAndNuclearOverrides()
        {
            Reconfig.Current = null;
            // A 2 s glow, a 4 s half-life and an age of 10 s leave 0.25.
            Assert.Equal(0.25, Reconfig.SmokeLeft(null, 10), 9);
            // With default settings, the glow is full at 0.5 s and gone at 2 s.
            Assert.Equal(1, Reconfig.GlowLeft(null, 0.5));
            Assert.Equal(0, Reconfig.GlowLeft(null, 2));
            // ExplosionSpeed 2 doubles a tank's speed, but a nuke keeps a speed of 1, a 10 s glow,
            // a 60 s half-life and no smoke cap.
            Reconfig.Current = new FxSettings { ExplosionSpeed = 2 };
            var nuke = Plans.Nuke(EventKind.GroundImpact);
            Assert.Equal(2, Reconfig.Speed(Plans.Tank()));
            Assert.Equal(1, Reconfig.Speed(nuke));
            Assert.Equal(10, Reconfig.GlowSeconds(nuke), 9);
            Assert.Equal(60, Reconfig.SmokeHalfLife(nuke));
            Assert.Equal(double.MaxValue, Reconfig.MaxSeconds(nuke));
            Reconfig.Current = null;
        }

        [Fact]
        public void RecentEventsAcceptsAnIdOnceInTwoSeconds()
        {
            // After id 5 at 0 s, the same id is refused at 1.9 s and taken at 2.1 s, and other ids
            // are taken. Id 5 is expected to pass again at 2.4 s, only 0.3 s after 2.1, with ids 6
            // and 7 taken in between.
            var recent = new RecentEvents(2);
            Assert.True(recent.Accept(5, 0));
            Assert.False(recent.Accept(5, 1.9));
            Assert.True(recent.Accept(5, 2.1));
            Assert.True(recent.Accept(6, 2.2));
            Assert.True(recent.Accept(7, 2.3));
            Assert.True(recent.Accept(5, 2.4));
        }

        [Fact]
        public void ConflictsNameTheFirstKnownMod()
        {
            // The mod's own name next to a null entry gives no conflict. A lower-case entry in the
            // second list comes back under its display name.
            Assert.Null(Conflicts.Find(new[] { "VolumetricFXReconfigured", null }, null));
            Assert.Equal("Volumetric Explosions", Conflicts.Find(null, new[] { "volumetricexplosions", "GroundBlastFx" }));
        }

        [Fact]
        public void WarmupRunsWithoutTouchingTheSettings()
        {
            // Both shared values are set before the run and checked after it, so the warm-up must
            // leave Reconfig.Current null and the scene wind as it was.
            Reconfig.Current = null;
            Aftermath.SceneWind = new Vec3(1, 0, 2);
            Warmup.Run();
            Assert.Null(Reconfig.Current);
            Assert.Equal(2, Aftermath.SceneWind.Z);
            Aftermath.SceneWind = default(Vec3);
        }

        [Fact]
        public void ValidateAppliesANamedPresetAndClampsEveryValue()
        {
            // Under Low quality, Validate turns 30 events, divisor 7, distance 10 and an infinite
            // glow into 4, 3, 500 and 6 s. Under Custom, MaxEvents of 40 is clamped to 32, and
            // default settings pass through with MaxLights unchanged.
            var s = new FxSettings { Quality = Quality.Low, MaxEvents = 30, VolumeDivisor = 7, Distance = 10, GlowSeconds = double.PositiveInfinity };
            s.Validate();
            Assert.Equal(4, s.MaxEvents);
            Assert.Equal(3, s.VolumeDivisor);
            Assert.Equal(500, s.Distance);
            Assert.Equal(6, s.GlowSeconds);
            s.Quality = Quality.Custom;
            s.MaxEvents = 40;
            s.Validate();
            Assert.Equal(32, s.MaxEvents);
            var defaults = new FxSettings();
            defaults.Validate();
            Assert.Equal(new FxSettings().MaxLights, defaults.MaxLights);
        }
    }
}
