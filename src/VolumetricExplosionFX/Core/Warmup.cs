using VolumetricExplosionFX.Api;

namespace VolumetricExplosionFX.Core
{
    // Touches the paths a burst takes — the explosion stack, the two layouts,
    // the water splash, the nuclear cloud — once, at a neutral state, so the
    // first real burst does not pay for it. Hidden: none of it reaches the
    // screen. It evaluates values; it creates nothing that outlives the call.
    public static class Warmup
    {
        public static void Run()
        {
            // A burning land hit: both layouts, the volume at four ages, the
            // residue.
            var land = new FxPlan
            {
                PartKind = PartKind.LiquidTank, Kind = EventKind.GroundImpact, Atmosphere = 1.0,
                ImpactSpeed = 60, Radius = 6, FireFraction = 0.9, SmokeFraction = 0.9,
                VisualEnergyScore = 4.7, BurnableKg = 1500, Soot = 0.6, Fill = 1.0,
                ExpansionSpeed = 6, Lifetime = 6, Look = LookProfile.Default(LookKind.Tank)
            };
            Chemistry.Apply(land);

            // Fixed seeds: a warm-up round must not consume the seed counter
            // the run hands out.
            var still = new Vec3(0, 0, 0);
            var lowBox = BlastLayout.Create(land, new Vec3(0, -60, 0), true, false, 1, null);
            var lowSphere = BlastLayout.Create(land, new Vec3(0, 0, 0), false, false, 2, null);
            // The last age, 8, lies past the plan's Lifetime of 6, so the finished state is also
            // evaluated.
            foreach (var age in new[] { 0.0, 0.5, 2.0, 8.0 })
            {
                VolumeEvolution.Evaluate(land, age, true, true, true, false, lowBox);
                VolumeEvolution.Evaluate(land, age, true, true, false, false, lowSphere);
            }
            Residue.Plan(land, true, false, 45);

            // A water hit: the splash at three ages.
            var water = new FxPlan
            {
                PartKind = PartKind.LiquidTank, Kind = EventKind.WaterImpact, Atmosphere = 1.0,
                ImpactSpeed = 120, Radius = 6, FireFraction = 0.5, SmokeFraction = 0.5,
                VisualEnergyScore = 5.0, BurnableKg = 1500, Look = LookProfile.Default(LookKind.Tank)
            };
            foreach (var age in new[] { 0.0, 0.5, 2.0 })
                WaterSplash.Evaluate(water, age, 9.81, still, still, 3);

            // A nuclear burst over the ground: the volume and the cloud at
            // three ages.
            var nuke = new FxPlan
            {
                PartKind = PartKind.LiquidTank, Kind = EventKind.GroundImpact, Atmosphere = 1.0,
                ImpactSpeed = 100, Radius = 2, VisualEnergyScore = 6.0, Look = LookProfile.Default(LookKind.Tank)
            };
            // 2e7 kg gives a score of about 9.12, radius 30, lifetime 60 and BurnableKg capped at
            // 1e7. As a ground hit it also gets OreKg 1e6 and ImpactSpeed raised to 250.
            Warhead.Apply(nuke, new WarheadInfo { Kind = WarheadKind.Nuke, TntKg = 2.0e7, RangeM = 900 });
            // The warhead is written before the chemistry step runs on the plan, the same order as
            // for the land plan's fields.
            Chemistry.Apply(nuke);
            var nukeLayout = BlastLayout.Create(nuke, new Vec3(0, -100, 0), true, false, 4, null);
            var nukeBox = VolumeEvolution.BoxRadius(nuke, nukeLayout);
            // All three ages fall inside the 60 s lifetime that Apply set.
            foreach (var age in new[] { 0.0, 3.0, 30.0 })
            {
                var state = VolumeEvolution.Evaluate(nuke, age, true, true, true, false, nukeLayout);
                NukeCloud.Evaluate(nuke, nukeLayout, state, age, nukeBox, 4, 600000);
            }
        }
    }
}
