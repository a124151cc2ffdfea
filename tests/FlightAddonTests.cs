/*
 * Drives the flight addon end to end through a simulated scene, checking slots, lights, shake,
 * lightning, GUI and saved settings. Each test builds an addon with Start, fires part deaths or
 * direct spawns, then runs frames before it asserts. Tank, Die and Live are shared helpers. A
 * fresh Start resets the scene and deletes the settings file, so no test sees state left by
 * another.
 */
using System.IO;
using System.Linq;
using GroundBlastFx.Config;
using UnityEngine;
using UnityEngine.Rendering;
using VFXReconfigured;
using VolumetricExplosionFX.Core;
using VolumetricExplosionFX.Rendering;
using Xunit;

namespace VolumetricFXReconfigured.Tests
{
    public class FlightAddonTests
    {
        /// <summary>
        /// Passing false keeps both the scene and the settings file. A second addon can then load
        /// what the first one saved, as the settings round-trip test does.
        /// </summary>
        private static FlightAddon Start(bool fresh = true)
        {
            if (fresh)
            {
                Scene.Reset();
                string file = Path.Combine(ModPaths.PluginData, "Settings.xml");
                // With no settings file the addon starts from defaults. The untouched-page test
                // also relies on the file being absent, to prove that nothing was written.
                if (File.Exists(file)) File.Delete(file);
            }
            var addon = new GameObject("addon").AddComponent<FlightAddon>();
            // One frame is run so the new component has initialised before the caller inspects it.
            Scene.Frames(1);
            return addon;
        }

        /// <summary>
        /// Oxidizer is always 1.2 times the fuel amount. With the default 360 units of fuel, that
        /// gives 432 units of oxidizer.
        /// </summary>
        private static Part Tank(Vessel.Situations where, Vector3 at, double fuel = 360) =>
            Scene.Part(where, at, ("LiquidFuel", fuel, 0.005f), ("Oxidizer", fuel * 1.2, 0.005f));

        /// <summary>
        /// The death event is fired while the part still exists, so handlers can still read its
        /// resources and position. Only after that is its game object destroyed.
        /// </summary>
        private static void Die(Part part) { GameEvents.onPartDie.Fire(part); Object.Destroy(part.gameObject); }

        /// <summary>
        /// Keeps only the slots flagged live, in array order. Tests that index live[0], live[1] and
        /// so on depend on that order.
        /// </summary>
        private static FlightAddon.Slot[] Live(FlightAddon addon) => addon.Slots.Where(s => s.Live).ToArray();

        [Fact]
        public void APartDeathSpawnsALitShakingBurningBlast()
        {
            FlightAddon addon = Start();
            Die(Tank(Vessel.Situations.LANDED, new Vector3(0f, 0f, 100f)));
            Scene.Frames(1);
            FlightAddon.Slot slot = Live(addon).Single();
            Assert.Equal(EventKind.GroundImpact, slot.Blast.Plan.Kind);
            Assert.True(slot.Light.enabled);
            Vec3 c = ExplosionLight.Colour(slot.State);
            // Unity's three-argument Color sets alpha to 1. The double-precision Vec3 is narrowed
            // to floats for the comparison.
            Assert.Equal(new Color((float)c.X, (float)c.Y, (float)c.Z), slot.Light.color);
            Assert.Equal(1, addon.Shake.Count);
            Assert.True(slot.Residue.Active);
            // Eighty frames give the residue time to emit its fire particles before the count is
            // checked.
            Scene.Frames(80);
            Assert.True(Scene.Particles("VFXR residue fire") > 0);
        }

        [Fact]
        public void ABatterySparksAnAntimatterTankGlowsAndALookTagIsHonoured()
        {
            FlightAddon addon = Start();
            Die(Scene.Part(Vessel.Situations.FLYING, new Vector3(0f, 50f, 100f), ("ElectricCharge", 2000, 0f)));
            Die(Scene.Part(Vessel.Situations.FLYING, new Vector3(30f, 50f, 100f), ("Antimatter", 0.05, 0f)));
            Part tagged = Tank(Vessel.Situations.FLYING, new Vector3(-30f, 50f, 100f));
            // The look tag is set before the part dies, so it is in place when the blast plan is
            // built.
            EffectsApi.SetPartLook(tagged, "mushroom");
            Die(tagged);
            Scene.Frames(10);
            // Three deaths in one frame are expected to take slots in the order they were fired.
            FlightAddon.Slot[] live = Live(addon);
            Assert.Equal(PartKind.Battery, live[0].Blast.Plan.PartKind);
            Assert.True(live[0].Exotic.Active && Object.FindObjectsOfType<AudioSource>().Any(a => a.isPlaying));
            Assert.Equal(ExoticKind.Antimatter, live[1].Exotic.Kind);
            Assert.Equal(Exotic.TintGreen, live[2].Blast.Plan.Tint);
        }

        [Fact]
        public void AWaterImpactDrawsASplashThroughTheVolumePass()
        {
            FlightAddon addon = Start();
            Die(Tank(Vessel.Situations.SPLASHED, new Vector3(0f, 0f, 100f)));
            Scene.Frames(6);
            Assert.True(Live(addon).Single().Blast.SplashVolume);
            // Exactly one command buffer must sit at this camera event. The splash has to be
            // issued as a DrawMesh command, and the camera needs a depth texture for it.
            CommandBuffer march = Scene.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single();
            Assert.Contains(march.Commands, c => c.Name == "DrawMesh");
            Assert.Equal(DepthTextureMode.Depth, Scene.Camera.depthTextureMode);
        }

        [Fact]
        public void ABigBlastsLightningLightsTheFlashLightUntilTheStrokeFades()
        {
            FlightAddon addon = Start();
            Assert.True(addon.Spawn(Plans.Nuke(EventKind.Destruction), new Vector3(0f, 3000f, 5000f), Vector3.zero, 1));
            Light flash = Object.FindObjectsOfType<Light>().Single(l => l.gameObject.name == "VFXR lightning light");
            // The wait is capped at 200 frames, so the test fails instead of hanging if the flash
            // never turns on.
            for (int i = 0; i < 200 && !flash.enabled; i++) Scene.Frames(1);
            Assert.True(addon.Lightning.Flash(out Vector3 at, out float strength, out float range));
            Assert.Equal(at, flash.transform.position);
            Assert.Equal(range, flash.range);
            // The expected intensity is eight times the stroke strength. For example, a strength
            // of 0.5 must give an intensity of 4.
            Assert.Equal(8f * strength, flash.intensity);
            for (int i = 0; i < 200 && flash.enabled; i++) Scene.Frames(1);
            Assert.False(addon.Lightning.Flash(out at, out strength, out range));
            Object.Destroy(addon.gameObject);
            // A destroyed Unity object compares equal to null. This checks that the flash light
            // goes away along with the addon.
            Assert.True(flash == null);
        }

        [Fact]
        public void NothingIsDrawnBeyondTheDistanceButANukeReachesSixtyKilometres()
        {
            FlightAddon addon = Start();
            // A tank 20 km away must produce no slot. A nuke at 40 km is accepted and one at 70 km
            // is refused.
            Die(Tank(Vessel.Situations.LANDED, new Vector3(0f, 0f, 20000f)));
            Scene.Frames(1);
            Assert.Empty(Live(addon));
            var nuke = Plans.Nuke(EventKind.GroundImpact);
            Assert.True(addon.Spawn(nuke, new Vector3(0f, 0f, 40000f), Vector3.zero, 1));
            Assert.False(addon.Spawn(Plans.Nuke(EventKind.GroundImpact), new Vector3(0f, 0f, 70000f), Vector3.zero, 2));
        }

        [Fact]
        public void TheWeakestSlotGivesWayToAStrongerBlastOnly()
        {
            FlightAddon addon = Start();
            // Every slot is filled with small 10-unit tanks, and slot 0's score becomes the
            // baseline.
            for (int i = 0; i < addon.Slots.Length; i++) Die(Tank(Vessel.Situations.FLYING, new Vector3(i, 50f, 100f), 10));
            Scene.Frames(1);
            Assert.Equal(addon.Slots.Length, Live(addon).Length);
            double weak = addon.Slots[0].Score;
            // A blast no stronger than the baseline must not replace any slot. The 800-unit tank
            // below must replace exactly one.
            Die(Tank(Vessel.Situations.FLYING, new Vector3(0f, 60f, 100f), 10));
            Assert.DoesNotContain(addon.Slots, s => s.Score > weak);
            Die(Tank(Vessel.Situations.FLYING, new Vector3(0f, 70f, 100f), 800));
            Assert.Single(addon.Slots, s => s.Score > weak);
        }

        [Fact]
        public void TheLightBudgetKeepsOnlyTheStrongestLightsOn()
        {
            FlightAddon addon = Start();
            // MaxLights is set together with Custom quality. Four blasts then compete for two
            // lights, and the status text must begin with "2 of 4".
            addon.Settings.Quality = Quality.Custom;
            addon.Settings.MaxLights = 2;
            for (int i = 0; i < 4; i++) Die(Tank(Vessel.Situations.FLYING, new Vector3(40f * i, 50f, 100f)));
            Scene.Frames(1);
            Assert.Equal(2, addon.Slots.Count(s => s.Light.enabled));
            Assert.StartsWith("2 of 4", addon.LightStatus);
        }

        [Fact]
        public void AltF7CyclesPhotoModeAndFrozenStopsAgeing()
        {
            FlightAddon addon = Start();
            Die(Tank(Vessel.Situations.FLYING, new Vector3(0f, 50f, 100f)));
            Scene.Frames(2);
            // Each Alt+F7 press is followed by a frame so the input is read. Two presses leave
            // photo mode at 2, and in that mode slot age must not change.
            for (int i = 0; i < 2; i++) { Input.Press(KeyCode.LeftAlt, KeyCode.F7); Scene.Frames(1); }
            Assert.Equal(2, addon.Settings.PhotoMode);
            float age = addon.Slots[0].Age;
            Scene.Frames(5);
            Assert.Equal(age, addon.Slots[0].Age);
        }

        [Fact]
        public void AClickOnAToggleAndADragOnASliderChangeAndSaveTheSettingsAndALoadGetsThemBack()
        {
            FlightAddon addon = Start();
            ApplicationLauncher.Instance.Buttons.Last().SetTrue();
            GUI.Click("Explosion Effects");
            Scene.Frames(1);
            Assert.Contains("Toggle [x] Camera shake", GUI.Drawn);
            GUI.Click("Camera shake");
            Scene.Frames(1);
            Assert.False(addon.Settings.CameraShake);
            Assert.False(addon.Shake.Enabled);
            // The stored value is snapped, so dragging to 1.23 must save 1.25.
            GUI.Drag("Explosion speed", 1.23f);
            Scene.Frames(1);
            Assert.Equal(1.25, addon.Settings.ExplosionSpeed);
            Object.Destroy(addon.gameObject);
            // A non-fresh start reads the file saved above, so both changed values must come back.
            FlightAddon again = Start(false);
            Assert.False(again.Settings.CameraShake);
            Assert.Equal(1.25, again.Settings.ExplosionSpeed);
        }

        [Fact]
        public void AnOpenUntouchedGroundPageWritesNothingAndRaisesNoChange()
        {
            Start();
            // Brightness is set before the counter subscribes. That way only changes raised by
            // opening the page are counted, and the label shows 90 %.
            GeSettings.Renderer.EffectBrightness = VisualTuning.Brightness(0.9f);
            int changes = 0;
            System.Action count = () => changes++;
            GeSettings.Changed += count;
            ApplicationLauncher.Instance.Buttons.Last().SetTrue();
            GUI.Click("Ground Effects");
            Scene.Frames(5);
            GeSettings.Changed -= count;
            Assert.Contains("Label Brightness: 90 %", GUI.Drawn);
            Assert.Equal(0, changes);
            // Opening the page without touching anything must not create the settings file.
            Assert.False(File.Exists(Path.Combine(ModPaths.PluginData, "Settings.xml")));
        }

        [Fact]
        public void ATestExplosionSpawnsInFrontOfTheCamera()
        {
            FlightAddon addon = Start();
            ApplicationLauncher.Instance.Buttons.Last().SetTrue();
            GUI.Click("Explosion Effects");
            Scene.Frames(1);
            GUI.Click("In flight");
            Scene.Frames(1);
            GUI.Click("Test");
            Scene.Frames(1);
            FlightAddon.Slot slot = Live(addon).Single();
            Assert.Equal(EventKind.Destruction, slot.Blast.Plan.Kind);
            // The last argument sets the precision, so the root's z position is compared to one
            // decimal place.
            Assert.Equal(-90f, slot.Root.transform.position.z, 1);
        }

        [Fact]
        public void LeavingTheSceneLeavesNoEventSubscribed()
        {
            FlightAddon addon = Start();
            // The pre-cull hook is present while the addon lives. Every hook and game-event
            // subscription must be gone once it is destroyed.
            Assert.NotNull(Camera.onPreCull);
            Object.Destroy(addon.gameObject);
            Assert.Null(Camera.onPreCull);
            Assert.Null(Camera.onPostRender);
            Assert.Equal(0, GameEvents.onPartDie.Count);
            Assert.Equal(0, GameEvents.onFloatingOriginShift.Count);
        }
    }
}
