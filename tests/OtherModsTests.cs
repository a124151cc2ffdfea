/*
 * Exercises the bridge to the combat mod, the cloud-band reader and the aerial-perspective
 * calculation, each against a scene rebuilt by Scene.Reset. Explosions, nukes and bullet hits are
 * raised through the combat mod's own calls and then drained from the bridge with Next, in the
 * order they were raised. Its explosion meshes count as hidden while the bridge holds a
 * detonation, and they come back when it is given back, ages out or the addon is destroyed. Every
 * test relies on that global state, so each starts from a reset.
 */
using System.Linq;
using BDArmory.FX;
using BDArmory.Weapons;
using UnityEngine;
using VFXReconfigured;
using VolumetricExplosionFX.Core;
using VolumetricExplosionFX.Ksp;
using Xunit;

namespace VolumetricFXReconfigured.Tests
{
    public class CombatBridgeTests
    {
        /// <summary>
        /// Resets the scene, lists the combat mod as loaded and only then builds and activates the
        /// bridge; WithoutTheModTheBridgeIsOff shows that a bridge built with the mod unlisted
        /// reports itself unavailable.
        /// </summary>
        private static CombatBridge Bridge()
        {
            Scene.Reset();
            Scene.Load("BDArmory");
            var bridge = new CombatBridge();
            bridge.SetActive(true, true);
            return bridge;
        }

        /// <summary>
        /// Counts disabled renderers on objects whose names end in " mesh", which is how the tests
        /// see explosion meshes the bridge is keeping out of view.
        /// </summary>
        private static int Hidden() =>
            Object.FindObjectsOfType<MeshRenderer>().Count(r => r.gameObject.name.EndsWith(" mesh") && !r.enabled);

        [Fact]
        public void ADetonationIsQueuedOnceHiddenAndGivenBack()
        {
            CombatBridge bridge = Bridge();
            Assert.True(bridge.Available);
            // The second argument is the charge: 40 here comes back as TntKg 40, and z = 100 comes
            // back unchanged in Position.
            ExplosionFx.CreateExplosion(new Vector3(0f, 50f, 100f), 40f, 25f, "standard", "AGM-65 missile", "Missile", Vector3.zero, "BDArmory/Models/explosion/explosion");
            Scene.Frames(2);
            Assert.True(bridge.Next(out CombatBridge.Detonation d));
            Assert.False(bridge.Next(out _));
            Assert.Equal(WarheadKind.HighExplosive, d.Info.Kind);
            Assert.Equal(40, d.Info.TntKg);
            Assert.Equal(100f, d.Position.z);
            // One detonation hides two meshes, and giving back its handle restores one of them.
            Assert.Equal(2, Hidden());
            bridge.GiveBack(d.Handle);
            Assert.Equal(1, Hidden());
            // Fifty frames of 0.05 s are 2.5 s, after which the remaining mesh is no longer
            // hidden.
            Scene.Frames(50);
            Assert.Equal(0, Hidden());
            bridge.Dispose();
        }

        [Fact]
        public void ANukeYieldBecomesKgAndABulletHitIsQueuedOnceWithItsCalibre()
        {
            CombatBridge bridge = Bridge();
            // A yield of 0.5 kt is read as 0.5 × 1,000,000 kg = 5e5 kg of TNT, asserted to whole
            // kilograms.
            NukeFX.CreateExplosion(new Vector3(0f, 500f, 5000f), 0.5f, 900f, "W87");
            BulletHitFX.CreateBulletHit(new Vector3(0f, 0f, 50f), 30f, false);
            Scene.Frames(3);
            var all = new System.Collections.Generic.List<CombatBridge.Detonation>();
            while (bridge.Next(out CombatBridge.Detonation d)) all.Add(d);
            Assert.Equal(2, all.Count);
            // The nuke was raised first, so Next returns it before the bullet hit, and the hit
            // keeps its 30 mm calibre.
            Assert.Equal(WarheadKind.Nuke, all[0].Info.Kind);
            Assert.Equal(5e5, all[0].Info.TntKg, 0);
            Assert.True(all[1].Hit);
            Assert.Equal(30f, all[1].Caliber);
            bridge.Dispose();
        }

        [Fact]
        public void APartsWarheadModuleAndItsArmingAreRead()
        {
            CombatBridge bridge = Bridge();
            Part part = Scene.Part(Vessel.Situations.FLYING, Vector3.zero);
            part.partInfo = new AvailablePart { name = "bomb", title = "Mk82 bomb" };
            var charge = part.gameObject.AddComponent<BDExplosivePart>();
            charge.tntMass = 8;
            part.Modules.Add(charge);
            Assert.True(bridge.WarheadOf(part, out WarheadInfo info, out string weapon));
            Assert.Equal(WarheadKind.Bomb, info.Kind);
            Assert.Equal(30, info.RangeM, 6);
            // An unarmed charge reports false; once armed it reports true, and having detonated
            // together with a failed fuse makes it false again.
            Assert.False(bridge.WillDetonate(part));
            charge.Armed = true;
            Assert.True(bridge.WillDetonate(part));
            charge.hasDetonated = true;
            charge.fuseFailed = true;
            Assert.False(bridge.WillDetonate(part));

            Part nuke = Scene.Part(Vessel.Situations.FLYING, Vector3.zero);
            var module = nuke.gameObject.AddComponent<BDModuleNuke>();
            module.yield = 0.5f;
            // For the nuke module, contact arming alone is enough for WillDetonate to report true.
            module.contactArmed = true;
            nuke.Modules.Add(module);
            Assert.True(bridge.WarheadOf(nuke, out info, out weapon));
            Assert.Equal(5e5, info.TntKg, 0);
            Assert.True(bridge.WillDetonate(nuke));
            bridge.Dispose();
        }

        [Fact]
        public void WithoutTheModTheBridgeIsOff()
        {
            Scene.Reset();
            var bridge = new CombatBridge();
            Assert.False(bridge.Available);
            Assert.Equal("BDArmory not installed", bridge.Status);
            // WillDetonate is nullable, and without the mod it answers null rather than false.
            Assert.Null(bridge.WillDetonate(Scene.Part(Vessel.Situations.FLYING, Vector3.zero)));
        }

        [Fact]
        public void TheStartDrawsADetonationOrGivesItBack()
        {
            Scene.Reset();
            Scene.Load("BDArmory");
            var addon = new GameObject("addon").AddComponent<FlightAddon>();
            // One frame lets the addon start its own bridge before any detonation is raised.
            Scene.Frames(1);
            ExplosionFx.CreateExplosion(new Vector3(0f, 50f, 100f), 40f, 25f, "standard", "bomb", "Missile", Vector3.zero, "near");
            // This blast sits 50 km away; afterwards exactly one slot is live and one mesh is
            // hidden, so only one of the two detonations is drawn.
            ExplosionFx.CreateExplosion(new Vector3(0f, 50f, 50000f), 40f, 25f, "standard", "bomb", "Missile", Vector3.zero, "far");
            Scene.Frames(3);
            Assert.Single(addon.Slots, s => s.Live);
            Assert.Equal(1, Hidden());
            Object.Destroy(addon.gameObject);
            Assert.Equal(0, Hidden());
        }

        [Fact]
        public void WithGroundImpactsOffABulletHitOnTheGroundThrowsNoDust()
        {
            Scene.Reset();
            Scene.Load("BDArmory");
            // With no ocean, a hit at y = 0 lands on ground rather than water.
            Scene.Planet.ocean = false;
            var addon = new GameObject("addon").AddComponent<FlightAddon>();
            Scene.Frames(1);
            // Ground effects are turned off after the addon's first frame; sparks must still
            // appear, but no dust or spout.
            addon.Settings.Ground = false;
            BulletHitFX.CreateBulletHit(new Vector3(0f, 0f, 50f), 30f, false);
            Scene.Frames(2);
            Assert.True(Scene.Particles("hit sparks") > 0);
            Assert.Equal(0, Scene.Particles("hit dust") + Scene.Particles("hit spout"));
            Object.Destroy(addon.gameObject);
        }
    }

    public class CloudLayersTests
    {
        [Fact]
        public void LayersOfTheBodyMergeIntoFourBandsAndDecksStartAboveFiveHundredMetres()
        {
            Scene.Reset();
            // Layers 0–1000, 1500–2000 and 3000–3500 merge into the band 0–3500, while 5000, 8000
            // and 11000 each form their own band; neither the 0–40000 layer nor the Mun's layer
            // changes any band.
            foreach (var (lo, hi) in new[] { (0f, 1000f), (1500f, 2000f), (3000f, 3500f), (5000f, 5500f), (8000f, 8500f), (11000f, 11500f), (0f, 40000f) })
                Atmosphere.CloudsObject.Create(Scene.Planet, lo, hi);
            Atmosphere.CloudsObject.Create(Scene.Body("Mun", Vector3.zero, 200000), 100f, 200f);
            Scene.Frames(1, 6f);
            CloudLayers.Refresh(Scene.Planet);
            Assert.True(CloudLayers.Known);
            Assert.Equal(new Vector4(0f, 5000f, 8000f, 11000f), CloudLayers.Lo);
            Assert.Equal(new Vector4(3500f, 5500f, 8500f, 11500f), CloudLayers.Hi);
            // DeckLo.x is 1500, the lowest layer bottom above 500 m, because the layer starting at
            // 0 is passed over.
            Assert.Equal(1500f, CloudLayers.DeckLo.x);
        }
    }

    public class AerialPerspectiveTests
    {
        [Fact]
        public void DistantPointsThroughAirAreDimmedAndLitAndTheScatteringScaleChangesIt()
        {
            Scene.Reset();
            // The camera is at z = −150, so this point lies only 10 m away and Compute reports
            // false.
            Assert.False(AerialPerspective.Compute(new Vector3(0f, 20f, -140f), out Vector4 t, out Vector4 light));
            Assert.True(AerialPerspective.Compute(new Vector3(0f, 20f, 20000f), out Vector4 plain, out light));
            // At 20 km, transmittance falls below 1 with z dimmed more than x, and the light term
            // carries w = 1.
            Assert.True(plain.x < 1f && plain.z < plain.x && light.w == 1f && light.x > 0f);

            var config = new Scatterer.ScattererCelestialBody { celestialBody = Scene.Planet };
            // A post-process alpha of 2 on the planet's scattering config, picked up after a
            // frame, dims z further than the plain result.
            config.prolandManager.skyNode.interpolatedSettings.postProcessAlpha = 2f;
            Scatterer.Scatterer.Instance = new Scatterer.Scatterer();
            Scatterer.Scatterer.Instance.planetsConfigsReader.scattererCelestialBodies.Add(config);
            Scene.Frames(1, 3f);
            AerialPerspective.Compute(new Vector3(0f, 20f, 20000f), out Vector4 scaled, out light);
            Assert.True(scaled.z < plain.z);

            // With the atmosphere off, Compute reports false and leaves transmittance at (1, 1, 1,
            // 0).
            Scene.Planet.atmosphere = false;
            Assert.False(AerialPerspective.Compute(new Vector3(0f, 20f, 20000f), out t, out light));
            Assert.Equal(new Vector4(1f, 1f, 1f, 0f), t);
        }
    }
}
