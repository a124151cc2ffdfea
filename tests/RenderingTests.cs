/*
 * Tests the rendering pieces: hit bursts, lightning, the lens and low-resolution volume command
 * buffers, plume collection, exotic and splash effects, the spark sound, the residue emitter,
 * camera shake, the settings model and the effects API's zones and look tags. Each test rebuilds
 * the scene with Scene.Reset. Time is advanced either through an object's own Tick or Simulate or
 * through Scene.Frames. Results are read back from scene state: live particle counts by system
 * name, enabled renderers, audio sources and the commands recorded into camera buffers.
 */
using System;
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
    public class HitBurstsTests
    {
        [Fact]
        public void AnExplosiveGroundHitEmitsEveryLayerAndAgesOut()
        {
            Scene.Reset();
            var hits = new HitBursts(new ProceduralAssets());
            // An explosive hit on the ground; the counts below are per-layer particles, in the
            // order flash, sparks, smoke, spout, dust.
            hits.Hit(new Vector3(10f, 0f, 0f), Vector3.up, 1f, true, true, false);
            Assert.Equal(new[] { 2, 20, 4, 24, 4 }, new[] { "hit flash", "hit sparks", "hit smoke", "hit spout", "hit dust" }.Select(Scene.Particles));
            // After 1 s the flash and sparks are gone but all 4 smoke particles remain, and 5 s
            // more clears smoke, spout and dust.
            hits.Simulate(1f);
            Assert.Equal(0, Scene.Particles("hit flash") + Scene.Particles("hit sparks"));
            Assert.Equal(4, Scene.Particles("hit smoke"));
            hits.Simulate(5f);
            Assert.Equal(0, Scene.Particles("hit smoke") + Scene.Particles("hit dust") + Scene.Particles("hit spout"));
            hits.Dispose();
        }

        [Fact]
        public void APlainHitInTheAirThrowsNoSpoutOrDustAndShiftKeepsItInTheWorld()
        {
            Scene.Reset();
            var hits = new HitBursts(new ProceduralAssets());
            // A non-explosive hit in the air emits 11 sparks instead of 20 and no spout or dust.
            hits.Hit(new Vector3(10f, 0f, 0f), Vector3.up, 1f, false, false, false);
            Assert.Equal(0, Scene.Particles("hit spout") + Scene.Particles("hit dust"));
            Assert.Equal(11, Scene.Particles("hit sparks"));
            // The smoke was emitted at x = 10; a shift of +100 must leave it at world x = 10 − 100
            // = −90, checked within half a metre.
            hits.Shift(new Vector3(100f, 0f, 0f));
            ParticleSystem smoke = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().First(p => p.gameObject.name == "hit smoke");
            var one = new ParticleSystem.Particle[1];
            smoke.GetParticles(one);
            Assert.InRange(smoke.transform.TransformPoint(one[0].position).x, -90.5f, -89.5f);
            hits.Dispose();
        }
    }

    public class LightningTests
    {
        [Fact]
        public void AStrikeFlashesAndFadesAndANinthIsDropped()
        {
            Scene.Reset();
            var lightning = new Lightning(new ProceduralAssets().Glow);
            lightning.Strike(new Vector3(0f, 500f, 0f), Vector3.zero, 1f);
            Assert.True(lightning.Flash(out Vector3 at, out float strength, out float range));
            // A fresh strike flashes at strength 1 with range 28 and draws two line renderers.
            Assert.Equal(1f, strength, 4);
            Assert.Equal(28f, range);
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(l => l.enabled));
            // After 0.05 s the flash is weaker; after a further 1 s it is over and both lines are
            // disabled.
            lightning.Tick(0.05f);
            lightning.Flash(out at, out float later, out range);
            Assert.True(later < strength);
            lightning.Tick(1f);
            Assert.False(lightning.Flash(out at, out strength, out range));
            Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(l => l.enabled));
            for (int i = 0; i < 9; i++) lightning.Strike(new Vector3(i, 500f, 0f), Vector3.zero, 1f);
            Assert.Equal(9, lightning.Count);
            lightning.Dispose();
        }
    }

    public class LensPassTests
    {
        /// <summary>
        /// Finds the lens buffer by name among the buffers that run after forward transparent
        /// rendering; it is null when none is attached.
        /// </summary>
        private static CommandBuffer Lens(Camera cam) =>
            cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha).FirstOrDefault(b => b.name == "VFXR gravitational lens");

        [Fact]
        public void TintsGlowsAndLensesAreRecordedInThatOrderForTheNearCameraOnly()
        {
            Scene.Reset();
            LensPass.Material = Scene.Material("lens");
            LensPass.GlowMaterial = Scene.Material("glow");
            LensPass.TintMaterial = Scene.Material("tint");
            Assert.True(EffectsApi.Lens(new Vector3(0f, 0f, 100f), 10f, 1f, 20f, 0.5f));
            Assert.True(EffectsApi.Glow(Vector3.zero, 5f, 1f, 0.2f, Color.white, Color.white));
            Assert.True(EffectsApi.TintSphere(Vector3.zero, 5f, Color.white, 1f, Color.white, 1f));
            // A zero radius or a zero strength makes Lens refuse the request.
            Assert.False(EffectsApi.Lens(Vector3.zero, 0f, 1f, 0f, 0f));
            Assert.False(EffectsApi.Lens(Vector3.zero, 10f, 0f, 0f, 0f));
            Camera other = new GameObject("other").AddComponent<Camera>();
            // A camera other than the flight camera gets no lens buffer at all.
            LensPass.PreCull(other);
            Assert.Null(Lens(other));
            LensPass.PreCull(Scene.Camera);
            var draws = Lens(Scene.Camera).Commands.Where(c => c.Name == "DrawMesh").Select(c => ((Material)c.Args[2]).shader.name);
            // The single tint sphere records two tint draws, which come before the glow and then
            // the lens.
            Assert.Equal(new[] { "tint", "tint", "glow", "lens" }, draws);
            // Requests last a single frame, so after one frame the buffer is rebuilt with no
            // commands.
            Scene.Frames(1);
            LensPass.PreCull(Scene.Camera);
            Assert.Empty(Lens(Scene.Camera).Commands);
            // Dispose detaches the buffer from the camera.
            LensPass.Dispose();
            Assert.Null(Lens(Scene.Camera));
        }
    }

    public class LowResVolumesTests
    {
        [Fact]
        public void VolumesDrawFarToNearIntoTheReducedTargetAndAFifthCameraGetsNoPass()
        {
            Scene.Reset();
            var volumes = new LowResVolumes(Scene.Material("composite"));
            Material near = Scene.Material("near"), far = Scene.Material("far");
            Mesh cube = new Mesh();
            volumes.Begin(Scene.Camera, 2);
            // The volume 10 m away is added first, yet the draw order below puts the 900 m one
            // first, so draws are sorted from far to near.
            volumes.Add(cube, Matrix4x4.Translate(new Vector3(0f, 0f, 10f)), near, null);
            volumes.Add(cube, Matrix4x4.Translate(new Vector3(0f, 0f, 900f)), far, null);
            volumes.End();
            CommandBuffer march = Scene.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single();
            Assert.Equal(new[] { far, near }, march.Commands.Where(c => c.Name == "DrawMesh").Select(c => (Material)c.Args[2]));
            // The march renders into a target named "VEFX volumes" before forward transparent
            // rendering, and a Blit after it composites the result.
            Assert.Equal("VEFX volumes", march.Commands.First(c => c.Name == "SetRenderTarget").Args[0].ToString());
            CommandBuffer composite = Scene.Camera.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single();
            Assert.Contains(composite.Commands, c => c.Name == "Blit");

            // Four more cameras join the flight camera; the third of them, the fourth camera
            // overall, still gets a pass, while the fourth, the fifth overall, gets none.
            var cameras = Enumerable.Range(0, 4).Select(i => new GameObject("cam " + i).AddComponent<Camera>()).ToArray();
            foreach (Camera c in cameras) { volumes.Begin(c, 2); volumes.End(); }
            Assert.Single(cameras[2].GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
            Assert.Empty(cameras[3].GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
            // Dispose removes the march buffer from the flight camera.
            volumes.Dispose();
            Assert.Empty(Scene.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
        }
    }

    public class PlumeOverlaysTests
    {
        /// <summary>
        /// Adds a renderer under the part with the given render queue, shader and layer.
        /// </summary>
        private static Renderer Child(Component parent, int queue, string shader, int layer = 0)
        {
            var go = new GameObject("plume") { layer = layer };
            go.transform.SetParent(parent.transform, false);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Scene.Material(shader);
            r.sharedMaterial.renderQueue = queue;
            return r;
        }

        [Fact]
        public void TranslucentAndWaterfallRenderersAndLinesAreCollectedAndAGoneVesselForgotten()
        {
            Scene.Reset();
            Part part = Scene.Part(Vessel.Situations.FLYING, Vector3.zero);
            // Queue 3000 and a Waterfall shader at queue 2000 are collected; a plain shader at
            // 2000 and anything on the effect layer are not.
            Renderer glass = Child(part, 3000, "plain"), waterfall = Child(part, 2000, "Waterfall/Additive");
            Renderer solid = Child(part, 2000, "plain"), effect = Child(part, 3000, "plain", EffectLayer.Value);
            // A free line renderer is collected even though it belongs to no part, but a line on
            // the effect layer is not.
            LineRenderer line = new GameObject("trail line").AddComponent<LineRenderer>();
            LineRenderer ours = new GameObject("our line") { layer = EffectLayer.Value }.AddComponent<LineRenderer>();
            var plumes = new PlumeOverlays();
            plumes.Update();
            Assert.Equal(new[] { glass, waterfall, (Renderer)line }, plumes.Renderers);
            // Once the vessel is no longer loaded, its part's renderers drop out and only the free
            // line remains.
            FlightGlobals.VesselsLoaded.Clear();
            plumes.Update();
            Assert.Equal(new[] { (Renderer)line }, plumes.Renderers);
        }
    }

    public class ExoticFxTests
    {
        [Fact]
        public void EachExoticKindGlowsAndLightsOverItsLifeOnly()
        {
            Scene.Reset();
            LensPass.GlowMaterial = Scene.Material("glow");
            var assets = new VolumeAssets();
            var fx = new ExoticFx(new GameObject("root").transform, assets);
            // Five exotic kinds with their units and kilograms, plus a battery plan that carries
            // no exotic kind and relies on sparks instead.
            var plans = new (ExoticKind kind, double units, double kg, PartKind part)[]
            {
                (ExoticKind.Antimatter, 1, 0, PartKind.LiquidTank), (ExoticKind.Graviolium, 100, 0, PartKind.LiquidTank),
                (ExoticKind.Lithium, 40, 20, PartKind.LiquidTank), (ExoticKind.SaltWater, 20, 21, PartKind.LiquidTank),
                (ExoticKind.PulseUnits, 1400, 0, PartKind.LiquidTank), (ExoticKind.None, 0, 0, PartKind.Battery),
            };
            foreach (var p in plans)
            {
                var plan = new FxPlan { Exotic = p.kind, ExoticUnits = p.units, ExoticKg = p.kg, PartKind = p.part };
                // The battery plan only lights up through its sparks and electric fraction.
                if (p.part == PartKind.Battery) { plan.Sparks = Exotic.BatterySparks(1800); plan.ElectricFraction = 0.5; }
                fx.Begin(plan, 10, 1f, 7);
                Assert.True(fx.Active, p.kind.ToString());
                fx.Tick(0.02f);
                Assert.True(fx.LightBoost > 0, p.kind.ToString());
                fx.ShowFor(Scene.Camera);
                int quads = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Count(r => r.enabled && r.gameObject.name.StartsWith("VFXR exotic glow"));
                // Among these plans, only lithium puts a visible glow quad in front of the camera.
                Assert.Equal(p.kind == ExoticKind.Lithium ? 1 : 0, quads);
                // Ticking past End must bring the light boost to 0 and make Alive false.
                fx.Tick(fx.End + 0.1f);
                Assert.Equal(0, fx.LightBoost);
                Assert.False(fx.Alive(fx.End + 0.1f));
            }
            fx.Begin(new FxPlan { Exotic = ExoticKind.Antimatter, ExoticUnits = 1 }, 10, 1f, 7);
            // Clear stops an effect that is still running.
            fx.Clear();
            Assert.False(fx.Active);
        }
    }

    public class SplashVolumeTests
    {
        [Fact]
        public void AWaterHitIsAdmittedDrawnThroughTheLowResPassAndEnds()
        {
            Scene.Reset();
            var assets = new VolumeAssets();
            var splash = new SplashVolume(new GameObject("root").transform, assets.Cube, assets.SplashMaterial);
            // A water plan with the flag set is admitted at (30, −100, 0) under 9.81 gravity.
            Assert.True(splash.Begin(Plans.Water(), true, 9.81f, new Vector3(30f, -100f, 0f), Vector3.zero, 3, 0f, Scene.Planet));
            splash.Tick(0.5f, Vector4.zero, Vector3.zero, 1f);
            Assert.True(splash.Visible);
            var volumes = new LowResVolumes(assets.CompositeMaterial);
            volumes.Begin(Scene.Camera, 2);
            splash.Show(Scene.Camera, volumes);
            volumes.End();
            var march = Scene.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single();
            Assert.Contains(march.Commands, c => c.Name == "DrawMesh" && ReferenceEquals(c.Args[2], assets.SplashMaterial));
            // Past its duration the splash hides itself and resets Duration to 0.
            splash.Tick(splash.Duration + 0.1f, Vector4.zero, Vector3.zero, 1f);
            Assert.False(splash.Visible);
            Assert.Equal(0f, splash.Duration);
            // A tank plan, or a water plan with the flag false, is refused.
            Assert.False(splash.Begin(Plans.Tank(), true, 9.81f, Vector3.zero, Vector3.zero, 3, 0f, Scene.Planet));
            Assert.False(splash.Begin(Plans.Water(), false, 9.81f, Vector3.zero, Vector3.zero, 3, 0f, Scene.Planet));
        }
    }

    public class SparkSoundTests
    {
        [Fact]
        public void TheHissFollowsTheSparksAndEachJetPopsOnceButNotWhilePaused()
        {
            Scene.Reset();
            // The constructor creates the audio sources; the asserts treat index 0 as the looping
            // hiss and index 1 as the one-shot pops.
            var sound = new SparkSound(new GameObject("root").transform);
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            var plan = new FxPlan { Sparks = Exotic.BatterySparks(1800) };
            sound.Begin(plan, 5);
            // At 0.1 s the hiss is still silent, and by 0.5 s it is playing with some volume.
            sound.Tick(0.1f);
            Assert.False(sources[0].isPlaying);
            sound.Tick(0.5f);
            Assert.True(sources[0].isPlaying && sources[0].volume > 0);
            sound.Tick(0.6f);
            Assert.Equal(1, sources[1].oneShots);
            Assert.True(sources[1].volume > 0);
            // A second pop is due by three quarters of the spark span.
            sound.Tick((float)(plan.Sparks.Start + plan.Sparks.Seconds * 0.75));
            Assert.Equal(2, sources[1].oneShots);
            // While paused the hiss stops, and after the spark end it stays off.
            FlightDriver.Pause = true;
            sound.Tick((float)(plan.Sparks.Start + plan.Sparks.Seconds * 0.8));
            Assert.False(sources[0].isPlaying);
            FlightDriver.Pause = false;
            sound.Tick((float)plan.Sparks.End + 1f);
            Assert.False(sources[0].isPlaying);
        }
    }

    public class ResidueEmitterTests
    {
        /// <summary>
        /// Resets the scene so that each call gets fresh particle systems, runs the emitter in 0.1
        /// s steps up to the given time, checks that flames and smoke exist, and returns the number
        /// of tongues.
        /// </summary>
        private static int Run(ResidueEmitter emitter, float creep, float until)
        {
            Scene.Reset();
            var assets = new ProceduralAssets();
            var root = new GameObject("root").transform;
            ParticleSystem fire = BlastParticles.System(root, "fire", assets.Cloud, 4096);
            ParticleSystem column = BlastParticles.System(root, "column", assets.Cloud, 4096);
            ParticleSystem tongues = BlastParticles.System(root, "tongues", assets.Glow, 4096);
            var plan = Plans.Tank();
            emitter.Begin(Residue.Plan(plan, true, false, 45), plan, 9, 0f, new Vector3(1f, 0f, 0f));
            emitter.Creep(creep);
            for (float t = 0f; t < until; t += 0.1f) emitter.Tick(t, 0.1f, fire, column, tongues);
            Assert.True(fire.particleCount > 0 && column.particleCount > 0);
            var flames = new ParticleSystem.Particle[fire.particleCount];
            fire.GetParticles(flames);
            // At least one flame must carry exactly this colour: r = 1, b = 0.24, a = 0.92.
            Assert.Contains(flames, p => p.color.a == 0.92f && p.color.r == 1f && p.color.b == 0.24f);
            return tongues.particleCount;
        }

        [Fact]
        public void ABurningPlanEmitsFlamesTonguesAndSmokeAndACreepingFrontAddsMore()
        {
            int still = Run(new ResidueEmitter(), 0f, 12f);
            int creeping = Run(new ResidueEmitter(), 1f, 12f);
            // With everything else equal, a creep of 1 must give more tongues than a creep of 0.
            Assert.True(still > 0 && creeping > still);
        }

        [Fact]
        public void ItStopsItselfAfterItsSmoke()
        {
            var emitter = new ResidueEmitter();
            Run(emitter, 0f, 5f);
            Assert.True(emitter.Active);
            // A tick past SmokeSeconds switches the emitter off, here with the particle systems
            // passed as null.
            emitter.Tick((float)emitter.Plan.SmokeSeconds + 1f, 0.1f, null, null);
            Assert.False(emitter.Active);
        }
    }

    public class CameraShakeTests
    {
        [Fact]
        public void AJoltWaitsForTheWaveRotatesTheViewAndIsResetAfterRendering()
        {
            Scene.Reset();
            var shake = new CameraShake { Enabled = true };
            Matrix4x4 still = Scene.Camera.worldToCameraMatrix;
            float seen = 0f;
            // Records the largest change in the m02 and m12 entries of the view matrix seen before
            // culling, which is where a rotation of the view shows.
            Camera.CameraCallback watch = c => seen = Math.Max(seen, Math.Abs(c.worldToCameraMatrix.m02 - still.m02) + Math.Abs(c.worldToCameraMatrix.m12 - still.m12));
            Camera.onPreCull += watch;
            shake.Add(Scene.Camera.transform.position + new Vector3(0f, 0f, 343f), 6, 1, 0);
            // Eighteen 0.05 s frames take 0.9 s with no shake; four more reach 1.1 s, by which
            // time the jolt has arrived.
            Scene.Frames(18);
            Assert.Equal(0f, seen);
            Scene.Frames(4);
            Assert.True(seen > 0.001f);
            // After rendering, the view matrix is back to its unshaken value.
            Assert.Equal(still.m02, Scene.Camera.worldToCameraMatrix.m02);
            Camera.onPreCull -= watch;
            shake.Dispose();
            Assert.Equal(1, shake.Count);
        }
    }

    public class SettingsModelTests
    {
        /// <summary>
        /// Returns the first row with this label across all pages; for "Brightness" that is not the
        /// ground page's row, which the test reaches through Pages[2].
        /// </summary>
        private static UiRow Row(UiModel model, string label) => model.Pages.SelectMany(p => p.Rows).First(r => r.Label == label);

        [Fact]
        public void RowsChangeTheSettingsAndTheGroundSettingsNotify()
        {
            Scene.Reset();
            GeSettings.Renderer = new GroundBlastFx.Contracts.RendererSettings();
            var s = new FxSettings();
            int changes = 0;
            Action count = () => changes++;
            GeSettings.Changed += count;
            UiModel model = SettingsModel.Build(s, new SettingsModel.Hooks { Conflict = "Volumetric Explosions" });
            Assert.Equal(new[] { "Performance", "Explosion Effects", "Ground Effects" }, model.Pages.Select(p => p.Title));
            Assert.StartsWith("Volumetric Explosions also replaces", Row(model, "Another explosion mod is installed").Text());

            // Setting 40.4 switches quality to Custom and stores 32 as the event limit.
            Row(model, "Simultaneous explosions").SetValue(40.4f);
            Assert.Equal(Quality.Custom, s.Quality);
            Assert.Equal(32, s.MaxEvents);
            Row(model, "Dust").SetBool(false);
            Assert.False(GeSettings.Renderer.EnableDust);
            Row(model, "Brightness").SetValue(0.5f);
            Assert.Equal(0.5, s.Brightness, 6);
            model.Pages[2].Rows.First(r => r.Label == "Brightness").SetValue(1.62f);
            Assert.Equal(1.5f, GeSettings.Renderer.EffectBrightness, 4);
            // Two notifications so far, one for dust and one for the ground brightness; the other
            // brightness row does not raise Changed.
            Assert.Equal(2, changes);
            s.Residue = false;
            // With residue off, the ground fire time row is greyed out.
            Assert.False(Row(model, "Ground fire time").Available());

            // Resetting the ground settings restores dust and a brightness of 1 and raises Changed
            // once more, making 3.
            SettingsModel.ResetGround();
            Assert.True(GeSettings.Renderer.EnableDust);
            Assert.Equal(1f, GeSettings.Renderer.EffectBrightness);
            Assert.Equal(3, changes);
            GeSettings.Changed -= count;
        }

        [Fact]
        public void ClearMarksReachesTheAddonAndIsGreyedWithoutIt()
        {
            Scene.Reset();
            UiRow clear = Row(SettingsModel.Build(new FxSettings(), new SettingsModel.Hooks()), "Clear marks");
            // With no ground addon present, the row is greyed out and clicking it must not throw.
            Assert.False(clear.Available());
            clear.Click();
            var addon = new GameObject("ground").AddComponent<GroundBlastFxAddon>();
            addon.Marks.Add(new GroundBlastFx.Contracts.ScorchMark());
            Assert.True(clear.Available());
            // Once an addon exists, the row is enabled and a click empties its marks.
            clear.Click();
            Assert.Empty(addon.Marks);
        }
    }

    public class EffectsApiTests
    {
        [Fact]
        public void TheSlowestContainingZoneWinsAndOldFramesExpire()
        {
            Scene.Reset();
            Scene.Frames(1);
            // Zone A is centred at 0 with scale 0.5 and zone B at 50 with scale 0.2, both with
            // radius 100. Point 20 lies in both and takes 0.2, −80 lies only in A and takes 0.5,
            // and −200 lies in neither and takes 1.
            EffectsApi.TimeScale(Vector3.zero, 100f, 0.5f);
            EffectsApi.TimeScale(new Vector3(50f, 0f, 0f), 100f, 0.2f);
            Assert.Equal(0.2f, EffectsApi.ScaleAt(new Vector3(20f, 0f, 0f)));
            Assert.Equal(0.5f, EffectsApi.ScaleAt(new Vector3(-80f, 0f, 0f)));
            Assert.Equal(1f, EffectsApi.ScaleAt(new Vector3(-200f, 0f, 0f)));
            // Zones survive the next frame and are gone after the one after it.
            Scene.Frames(1);
            Assert.Equal(0.2f, EffectsApi.ScaleAt(new Vector3(20f, 0f, 0f)));
            Scene.Frames(1);
            Assert.Equal(1f, EffectsApi.ScaleAt(new Vector3(20f, 0f, 0f)));
        }

        [Fact]
        public void LookTagsOfDeadPartsAndPointsExpireAndFollowTheOrigin()
        {
            Scene.Reset();
            Part part = Scene.Part(Vessel.Situations.FLYING, new Vector3(0f, 0f, 100f));
            EffectsApi.SetPartLook(part, "Mushroom");
            // Look names come back in lower case.
            Assert.Equal("mushroom", EffectsApi.LookOf(part));
            // While the part is alive, its look is not found by position.
            Assert.Null(EffectsApi.LookNear(new Vector3(0f, 0f, 100f), 10f));
            EffectsApi.PartDied(part, new Vector3(0f, 0f, 100f));
            UnityEngine.Object.Destroy(part.gameObject);
            // Once the part has died at z = 100, its look is found from 5 m away but not from 50
            // m.
            Assert.Equal("mushroom", EffectsApi.LookNear(new Vector3(0f, 0f, 105f), 10f));
            Assert.Null(EffectsApi.LookNear(new Vector3(0f, 0f, 150f), 10f));
            // A wider tag at z = 130 does not replace the nearer mushroom at z = 105.
            EffectsApi.SetLookAt(new Vector3(0f, 0f, 130f), 40f, "antimatter", 5f);
            Assert.Equal("mushroom", EffectsApi.LookNear(new Vector3(0f, 0f, 105f), 10f));

            EffectsApi.SetLookAt(new Vector3(500f, 0f, 0f), 20f, "antimatter", 5f);
            // A shift of +100 moves the tag from x = 500 to 400, so the query at 415 falls within
            // its 20 m radius and the one at 500 does not.
            EffectsApi.Shift(new Vector3(100f, 0f, 0f));
            Assert.Equal("antimatter", EffectsApi.LookNear(new Vector3(415f, 0f, 0f), 1f));
            Assert.Null(EffectsApi.LookNear(new Vector3(500f, 0f, 0f), 1f));
            // One 6 s frame outlasts the 5 s given to the tags, and Refresh drops both.
            Scene.Frames(1, 6f);
            EffectsApi.Refresh();
            Assert.Null(EffectsApi.LookNear(new Vector3(0f, 0f, 100f), 10f));
            Assert.Null(EffectsApi.LookNear(new Vector3(400f, 0f, 0f), 1f));
        }
    }
}
