/*
 * Builds a description of the settings screen as a UiModel holding pages of UiRow entries. It
 * binds most rows through getter and setter delegates either to an FxSettings object or to the
 * shared ground-effect RendererSettings, so a change is written straight into those objects. Build
 * adds three pages in a fixed order: performance, explosion effects, then ground effects. Integer
 * limits go through Limit, which switches the quality level to Custom and calls Validate after
 * each write, while each ground-effect setter calls GeSettings.ApplyChanged after writing.
 * ResetGround copies the ground-effect fields back from a newly constructed RendererSettings.
 */
using System;
using GroundBlastFx.Config;
using GroundBlastFx.Core;
using GroundBlastFx.Contracts;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// The settings page, written down nowhere: it is built from the settings so
    /// the page and the file can never disagree. Everything in it is applied the
    /// instant it changes.
    ///
    /// The sections are the three things the mod actually does: the sky burst, the
    /// ground, and the whole thing's effect on the frame rate.
    /// </summary>
    internal static class SettingsModel
    {
        /// <summary>
        /// The caller's side of the page. Build copies Close, Reset, Changed and Status into the
        /// model unchanged, uses Text for every label, and reads Conflict only once, while the page
        /// is built. CanTest and Test are used by the test-explosion row.
        /// </summary>
        internal sealed class Hooks
        {
            /// <summary>Human text in the player's language.</summary>
            internal UiText Text;

            /// <summary>The settings were changed and should be saved.</summary>
            internal Action Changed;

            /// <summary>Put the page away.</summary>
            internal Action Close;

            /// <summary>Back to the defaults, everything at once.</summary>
            internal Action Reset;

            /// <summary>Whether a test explosion means anything right now.</summary>
            internal Func<bool> CanTest;

            /// <summary>Set one off in front of the camera.</summary>
            internal Func<int, bool> Test;

            /// <summary>What the running lighting budget is doing right now.</summary>
            internal Func<string> Status;

            /// <summary>Set when another mod also replaces explosions, so each one is
            /// drawn twice. Null when there is nothing to report.</summary>
            internal string Conflict;
        }

        internal static UiModel Build(FxSettings s, Hooks h)
        {
            // When the caller gives no text source, an en-us UiText is made here, so every
            // text.Get below can still fall back to the English default passed with it.
            UiText text = h.Text ?? new UiText("en-us", null);
            // Only the Reset caption is translated; the title is a fixed string, and the four
            // hooks are handed on as they are.
            UiModel model = new UiModel
            {
                Title = "Volumetric FX Reconfigured",
                Reset = text.Get("VfxrDefaults", "Defaults"),
                Close = h.Close,
                ResetAll = h.Reset,
                Changed = h.Changed,
                Status = h.Status,
            };

            // The lambdas below capture this local reference, so they read and write the
            // RendererSettings object fetched here when Build runs.
            RendererSettings r = GeSettings.Renderer;
            // Each ground-effect setter calls this after writing its field, so the renderer
            // settings are applied per change rather than once for the page.
            Action ground = GeSettings.ApplyChanged;
            // Shows a fraction as a whole percentage in the player's culture, for example 1.25
            // becomes "125 %".
            Func<float, string> perc = v => (v * 100f).ToString("0", text.Culture) + " %";
            Func<float, string> multiply = v => v.ToString("0.00", text.Culture) + " ×";
            // Values under ten keep one decimal and larger ones none, so 2.5 shows as "2.5 s" and
            // 45 as "45 s".
            Func<float, string> seconds = v => v.ToString(v < 10f ? "0.0" : "0", text.Culture) + " s";
            Func<float, string> km = v => v.ToString("0.0", text.Culture) + " km";
            Func<float, string> count = v => v.ToString("0", text.Culture);

            // ---- Performance: the limits, before everything else ----
            UiPage performance = Page(model, text.Get("VfxrPerformance", "Performance"));
            // Section rows carry only a label and act as headings between the controls that
            // follow.
            Section(performance, text.Get("VfxrLimits", "Limits"));
            // Every Limit row edits an integer in FxSettings through a float slider. Moving one
            // marks the quality level as Custom and revalidates the settings.
            Limit(performance, s, text.Get("VfxrMaxEvents", "Simultaneous explosions"),
                text.Get("VfxrMaxEventsHint", "Beyond this, weaker explosions give way to stronger ones."),
                1, 32, 1, () => s.MaxEvents, v => s.MaxEvents = v, count);
            Limit(performance, s, text.Get("VfxrMaxVolumes", "Volumetric explosions"),
                text.Get("VfxrMaxVolumesHint", "How many explosions are drawn as 3D volumes at once."),
                0, 16, 1, () => s.MaxVolumes, v => s.MaxVolumes = v, count);
            Limit(performance, s, text.Get("VfxrParticles", "Particles per explosion"),
                text.Get("VfxrParticlesHint", "Flames, smoke and embers (spark jets get several times this)."),
                16, 256, 16, () => s.ParticlesPerEvent, v => s.ParticlesPerEvent = v, count);
            Limit(performance, s, text.Get("VfxrMaxLights", "Dynamic lights"),
                text.Get("VfxrMaxLightsHint", "Explosion lights active at once."),
                0, 6, 1, () => s.MaxLights, v => s.MaxLights = v, count);
            // Step 64 over 0 to 4096 gives 65 positions; 0 is the lowest position on the slider.
            Limit(performance, s, text.Get("VfxrMaxDebris", "Micro debris"),
                text.Get("VfxrMaxDebrisHint", "Small flying shards, all explosions together."),
                0, 4096, 64, () => s.MaxDebris, v => s.MaxDebris = v, count);
            Limit(performance, s, text.Get("VfxrRetained", "Part fragments kept"),
                text.Get("VfxrRetainedHint", "Broken part pieces kept in the world; the oldest go first."),
                0, 48, 1, () => s.MaxDebrisParts, v => s.MaxDebrisParts = v, count);
            // Triangle counts are shown in thousands, so 1500 reads "1.5 k" and 16000 reads "16.0
            // k".
            Limit(performance, s, text.Get("VfxrFragmentDetail", "Fragment detail"),
                text.Get("VfxrFragmentDetailHint", "Triangles per broken part."),
                300, 16000, 100, () => s.DebrisTriangles, v => s.DebrisTriangles = v,
                v => (v / 1000f).ToString("0.0", text.Culture) + " k");
            // This integer is on the renderer settings, not FxSettings, so it uses Slider rather
            // than Limit. It rounds the float itself and neither touches the quality level nor
            // calls Validate.
            Slider(performance, text.Get("VfxrGroundSources", "Ground effect sources"),
                text.Get("VfxrGroundSourcesHint", "Engine plumes drawn at once."),
                1f, 16f, 1f, () => r.MaxRenderedClusters,
                v => { r.MaxRenderedClusters = (int)Math.Round(v); ground(); }, count);

            Section(performance, text.Get("VfxrRendering", "Rendering"));
            Toggle(performance, text.Get("VfxrVolumetric", "Volumetric explosions"),
                text.Get("VfxrVolumetricHint", "3D fireballs and smoke. Off: flat sprites, much cheaper."),
                () => s.Volumetric, v => s.Volumetric = v);
            // The option index is one less than the divisor: index 0 "Full" is divisor 1 and index
            // 2 "1/3" is divisor 3. The getter subtracts 1 to match, and Validate runs after each
            // write.
            performance.Rows.Add(new UiRow
            {
                Kind = UiRowKind.Choice,
                Label = text.Get("VfxrResolution", "Volume resolution"),
                Hint = text.Get("VfxrResolutionHint", "Lower is much faster and slightly softer."),
                Options = new[] { text.Get("VfxrFull", "Full"), "1/2", "1/3" },
                GetChoice = () => s.VolumeDivisor - 1,
                SetChoice = i => { s.VolumeDivisor = i + 1; s.Validate(); },
            });
            Limit(performance, s, text.Get("VfxrSteps", "Volume detail"),
                text.Get("VfxrStepsHint", "More steps: finer volumes, more GPU time."),
                16, 56, 4, () => s.VolumeSteps, v => s.VolumeSteps = v, count);
            Toggle(performance, text.Get("VfxrDistortion", "Heat and shock distortion"),
                text.Get("VfxrDistortionHint", "The image ripples around shockwaves and hot gas."),
                () => s.Shockwave, v => s.Shockwave = v);
            Toggle(performance, text.Get("VfxrLighting", "Dynamic lighting"),
                text.Get("VfxrLightingHint", "Explosions and fires light up their surroundings."),
                () => s.Lighting, v => s.Lighting = v);
            Toggle(performance, text.Get("VfxrFlameLight", "Engine flame light"),
                text.Get("VfxrFlameLightHint", "Engine plumes light the ground."),
                () => r.EnableFlameGroundLight, v => { r.EnableFlameGroundLight = v; ground(); });
            Toggle(performance, text.Get("VfxrAdaptive", "Adaptive performance"),
                text.Get("VfxrAdaptiveHint", "Lowers detail while the frame rate drops."),
                () => s.Adaptive, v => s.Adaptive = v);
            // Unlike the resolution row, the option index is stored as it is: 0 for Auto, 1 for
            // On, 2 for Off.
            performance.Rows.Add(new UiRow
            {
                Kind = UiRowKind.Choice,
                Label = text.Get("VfxrMemory", "Video memory saver"),
                Hint = text.Get("VfxrMemoryHint", "For graphics cards under 6 GB."),
                Options = new[] { text.Get("VfxrAuto", "Auto"), text.Get("VfxrOn", "On"), text.Get("VfxrOff", "Off") },
                GetChoice = () => s.LowMemory,
                SetChoice = i => { s.LowMemory = i; s.Validate(); },
            });

            Section(performance, text.Get("VfxrDistance", "Distance"));
            // The distance is stored in metres but edited in kilometres. A slider value of 12.5 is
            // stored as 12500, and the getter divides by 1000 to show it again.
            Slider(performance, text.Get("VfxrExplosionDistance", "Explosion distance"),
                text.Get("VfxrExplosionDistanceHint", "Explosions farther away are not drawn (nuclear: at least 60 km)."),
                0.5f, 30f, 0.5f, () => (float)(s.Distance / 1000.0), v => s.Distance = v * 1000f, km);
            // Same kilometre-to-metre conversion as above, on the renderer settings, with finer
            // 250 m steps and ApplyChanged after the write.
            Slider(performance, text.Get("VfxrGroundDistance", "Ground effect distance"),
                text.Get("VfxrGroundDistanceHint", "Engine plumes farther away are not drawn."),
                0.5f, 20f, 0.25f, () => r.MaxRenderDistanceM / 1000f, v => { r.MaxRenderDistanceM = v * 1000f; ground(); }, km);

            // ---- Explosion effects ----
            UiPage effects = Page(model, text.Get("VfxrExplosions", "Explosion Effects"));
            Section(effects, text.Get("VfxrGeneral", "General"));
            // The warning row is added only when a conflict name was given at build time. Its text
            // is a delegate, so the sentence is formatted with that name each time it is read.
            if (!string.IsNullOrEmpty(h.Conflict))
            {
                effects.Rows.Add(new UiRow
                {
                    Kind = UiRowKind.Info,
                    Label = text.Get("VfxrConflict", "Another explosion mod is installed"),
                    Text = () => text.Format("VfxrConflictText", "{0} also replaces explosions, so each one is drawn twice. Keep only one.", h.Conflict),
                });
            }
            // These toggles write straight to FxSettings with no Validate call and no change to
            // the quality level.
            Toggle(effects, text.Get("VfxrEnabled", "Explosion effects"),
                text.Get("VfxrEnabledHint", "Off: KSP's own explosions."),
                () => s.Enabled, v => s.Enabled = v);
            Toggle(effects, text.Get("VfxrReplace", "Hide KSP's explosions"),
                text.Get("VfxrReplaceHint", "Their sound is kept."),
                () => s.ReplaceStockVisuals, v => s.ReplaceStockVisuals = v);
            Toggle(effects, text.Get("VfxrExotic", "Exotic fuel explosions"),
                text.Get("VfxrExoticHint", "Antimatter, Graviolium, lithium, nuclear salt water and fission pulse units, when installed."),
                () => s.ExoticFuels, v => s.ExoticFuels = v);
            Toggle(effects, text.Get("VfxrShake", "Camera shake"),
                text.Get("VfxrShakeHint", "Nearby blasts shake the camera."),
                () => s.CameraShake, v => s.CameraShake = v);
            // The option index is the stored photo mode: 0 Off, 1 Slow, 2 Frozen. No validation
            // follows the write.
            effects.Rows.Add(new UiRow
            {
                Kind = UiRowKind.Choice,
                Label = text.Get("VfxrPhoto", "Photo mode"),
                Hint = text.Get("VfxrPhotoHint", "Slows or freezes explosions only. Alt+F7."),
                Options = new[] { text.Get("VfxrOff", "Off"), text.Get("VfxrSlow", "Slow"), text.Get("VfxrFrozen", "Frozen") },
                GetChoice = () => s.PhotoMode,
                SetChoice = i => s.PhotoMode = i,
            });
            // The option list picks which explosion the button sets off, index 0 Tank through 4
            // Big crash. The choice lives in the static testKind, so it survives rebuilding the
            // page. Click does nothing when no Test hook was given, and its bool result is not
            // used. Availability comes straight from CanTest.
            effects.Rows.Add(new UiRow
            {
                Kind = UiRowKind.Action,
                Label = text.Get("VfxrTest", "Test explosion"),
                Hint = text.Get("VfxrTestHint", "In front of the camera, without damage."),
                Options = new[]
                {
                    text.Get("VfxrTank", "Tank"), text.Get("VfxrStage", "Stage"),
                    text.Get("VfxrBooster", "Booster"), text.Get("VfxrInFlight", "In flight"),
                    text.Get("VfxrBigCrash", "Big crash"),
                },
                GetChoice = () => testKind, SetChoice = i => testKind = i,
                Button = text.Get("VfxrTestButton", "Test"),
                Click = () => { if (h.Test != null) h.Test(testKind); },
                Available = h.CanTest,
            });

            Section(effects, text.Get("VfxrFireSmoke", "Fire & smoke"));
            // The slider works in floats, so each getter casts the stored value to float before
            // handing it over.
            Slider(effects, text.Get("VfxrSpeed", "Explosion speed"),
                text.Get("VfxrSpeedHint", "How fast fireballs and smoke play out."),
                0.5f, 3f, 0.05f, () => (float)s.ExplosionSpeed, v => s.ExplosionSpeed = v, multiply);
            Slider(effects, text.Get("VfxrBrightness", "Brightness"),
                text.Get("VfxrBrightnessHint", "How bright and white-hot the flash is."),
                0.5f, 2.5f, 0.05f, () => (float)s.Brightness, v => s.Brightness = v, multiply);
            Slider(effects, text.Get("VfxrGlow", "Glow time"),
                text.Get("VfxrGlowHint", "How long a medium explosion glows; small ones less, big ones more."),
                0.3f, 6f, 0.1f, () => (float)s.GlowSeconds, v => s.GlowSeconds = v, seconds);
            Slider(effects, text.Get("VfxrEdgeGlow", "Edge glow"),
                text.Get("VfxrEdgeGlowHint", "Glow gathered at the top and edges of the plume."),
                0.0f, 1f, 0.05f, () => (float)s.EdgeGlow, v => s.EdgeGlow = v, perc);
            // An empty hint means this row has no explanatory text.
            Slider(effects, text.Get("VfxrOpacity", "Smoke opacity"), "",
                0.1f, 2f, 0.05f, () => (float)s.SmokeOpacity, v => s.SmokeOpacity = v, multiply);
            Slider(effects, text.Get("VfxrHalfLife", "Smoke half-life"),
                text.Get("VfxrHalfLifeHint", "After the glow, the smoke fades by half this often."),
                0.5f, 30f, 0.5f, () => (float)s.SmokeHalfLife, v => s.SmokeHalfLife = v, seconds);
            Slider(effects, text.Get("VfxrMaxSmoke", "Longest smoke"), "",
                5f, 180f, 5f, () => (float)s.SmokeMaxSeconds, v => s.SmokeMaxSeconds = v, seconds);
            Toggle(effects, text.Get("VfxrShadows", "Smoke shadows"),
                text.Get("VfxrShadowsHint", "Smoke shades the ground under it."),
                () => s.SmokeShadows, v => s.SmokeShadows = v);
            Slider(effects, text.Get("VfxrHaze", "Atmospheric haze"),
                text.Get("VfxrHazeHint", "Distant explosions fade into the sky like the land. 0: off."),
                0f, 3f, 0.05f, () => (float)s.AtmosphericHaze, v => s.AtmosphericHaze = v, multiply);
            Toggle(effects, text.Get("VfxrGroundFire", "Ground fires"),
                text.Get("VfxrGroundFireHint", "Spilled fuel burns on after a crash."),
                () => s.Residue, v => s.Residue = v);
            // Greyed out while ground fires are off: the availability check reads s.Residue each
            // time it is asked.
            Slider(effects, text.Get("VfxrGroundFireTime", "Ground fire time"), "",
                5f, 180f, 5f, () => (float)s.ResidueSeconds, v => s.ResidueSeconds = v, seconds, () => s.Residue);

            Section(effects, text.Get("VfxrDebrisImpacts", "Debris & impacts"));
            Toggle(effects, text.Get("VfxrFragments", "Part fragments"),
                text.Get("VfxrFragmentsHint", "Destroyed parts break into pieces."),
                () => s.PartDebris, v => s.PartDebris = v);
            Toggle(effects, text.Get("VfxrMicro", "Micro debris"),
                text.Get("VfxrMicroHint", "Small shards thrown by the blast."),
                () => s.Debris, v => s.Debris = v);
            // Like the ground fire time, this amount is usable only while micro debris is switched
            // on.
            Slider(effects, text.Get("VfxrDensity", "Micro debris amount"), "",
                0f, 2f, 0.05f, () => (float)s.DebrisDensity, v => s.DebrisDensity = v, multiply, () => s.Debris);
            Toggle(effects, text.Get("VfxrGroundImpacts", "Ground impacts"),
                text.Get("VfxrGroundImpactsHint", "Thrown soil and dust."),
                () => s.Ground, v => s.Ground = v);
            Toggle(effects, text.Get("VfxrWater", "Water impacts"),
                text.Get("VfxrWaterHint", "Spray, a water column and foam."),
                () => s.Water, v => s.Water = v);
            Toggle(effects, text.Get("VfxrBursts", "Bursts and sparks"),
                text.Get("VfxrBurstsHint", "Gas tanks, vapour and battery sparks."),
                () => s.Burst, v => s.Burst = v);

            // These two sliders are the nuclear counterparts of the glow and smoke settings above.
            // Their ranges are much longer: up to 60 s of glow and 300 s of half-life.
            Section(effects, text.Get("VfxrNuclear", "Nuclear"));
            Slider(effects, text.Get("VfxrNukeGlow", "Glow time"),
                text.Get("VfxrNukeGlowHint", "For 20 kt; bigger bombs glow longer."),
                2f, 60f, 1f, () => (float)s.NukeGlowSeconds, v => s.NukeGlowSeconds = v, seconds);
            Slider(effects, text.Get("VfxrNukeHalfLife", "Smoke half-life"), "",
                5f, 300f, 5f, () => (float)s.NukeSmokeHalfLife, v => s.NukeSmokeHalfLife = v, seconds);

            // ---- Ground effects ----
            UiPage grounds = Page(model, text.Get("VfxrGround", "Ground Effects"));
            Section(grounds, text.Get("VfxrEffects", "Effects"));
            // Ground-effect toggles write the renderer flag, then call ApplyChanged.
            Toggle(grounds, text.Get("VfxrDust", "Dust"), text.Get("VfxrDustHint", "Raised where exhaust hits the ground."),
                () => r.EnableDust, v => { r.EnableDust = v; ground(); });
            Toggle(grounds, text.Get("VfxrSteam", "Launch pad steam"), "",
                () => r.EnablePadSteam, v => { r.EnablePadSteam = v; ground(); });
            Toggle(grounds, text.Get("VfxrSpray", "Water spray"), "",
                () => r.EnableWater, v => { r.EnableWater = v; ground(); });
            Toggle(grounds, text.Get("VfxrVacuum", "Vacuum ejecta"),
                text.Get("VfxrVacuumHint", "Regolith thrown out on airless bodies."),
                () => r.EnableVacuumEjecta, v => { r.EnableVacuumEjecta = v; ground(); });

            Section(grounds, text.Get("VfxrLook", "Look"));
            Slider(grounds, text.Get("VfxrPlumeIntensity", "Intensity"),
                text.Get("VfxrPlumeIntensityHint", "How much dust and steam."),
                0.25f, 2f, 0.05f, () => r.GlobalIntensity, v => { r.GlobalIntensity = v; ground(); }, multiply);
            // The value is passed through VisualTuning.Brightness before it is stored, while the
            // getter shows the stored field as it is.
            Slider(grounds, text.Get("VfxrPlumeBrightness", "Brightness"), "",
                0.5f, 1.5f, 0.05f, () => r.EffectBrightness, v => { r.EffectBrightness = VisualTuning.Brightness(v); ground(); }, perc);
            // As with brightness, VisualTuning.IgnitionStrength shapes the slider value before it
            // is stored in the renderer settings.
            Slider(grounds, text.Get("VfxrIgnition", "Ignition burst"),
                text.Get("VfxrIgnitionHint", "The cloud thrown out as engines start."),
                0.0f, 2f, 0.05f, () => r.IgnitionStrength, v => { r.IgnitionStrength = VisualTuning.IgnitionStrength(v); ground(); }, perc);

            Section(grounds, text.Get("VfxrMarks", "Ground marks"));
            Toggle(grounds, text.Get("VfxrScorch", "Scorch marks"),
                text.Get("VfxrScorchHint", "Engines blacken the ground under them."),
                () => r.EnableScorch, v => { r.EnableScorch = v; ground(); });
            // PersistentMarks lives on GeSettings rather than on the renderer object. The row is
            // usable only while scorch marks are enabled.
            Toggle(grounds, text.Get("VfxrKeepMarks", "Keep marks"),
                text.Get("VfxrKeepMarksHint", "Saved with the game."),
                () => GeSettings.PersistentMarks, v => { GeSettings.PersistentMarks = v; ground(); }, () => r.EnableScorch);
            // The addon instance is looked up when the button is clicked, so the click does
            // nothing if none exists. Availability uses the same check to grey the button out.
            grounds.Rows.Add(new UiRow
            {
                Kind = UiRowKind.Action,
                Label = text.Get("VfxrClearMarks", "Clear marks"),
                Button = text.Get("VfxrClear", "Clear"),
                Click = () => { GroundBlastFxAddon a = GroundBlastFxAddon.Instance; if (a != null) a.ClearScorchMarks(); },
                Available = () => GroundBlastFxAddon.Instance != null,
            });

            // The model holds the three pages in the order their Page calls were made.
            return model;
        }

        /// <summary>Back to the ground effects' own defaults.</summary>
        internal static void ResetGround()
        {
            // Only the nine fields assigned below are restored from defaults; any other field of
            // the renderer settings keeps its current value.
            RendererSettings r = GeSettings.Renderer;
            // This new instance serves only as a source of default values and is not kept.
            RendererSettings fresh = new RendererSettings();
            r.EnableDust = fresh.EnableDust;
            r.EnablePadSteam = fresh.EnablePadSteam;
            r.EnableWater = fresh.EnableWater;
            r.EnableVacuumEjecta = fresh.EnableVacuumEjecta;
            r.EnableScorch = fresh.EnableScorch;
            r.EnableFlameGroundLight = fresh.EnableFlameGroundLight;
            r.GlobalIntensity = fresh.GlobalIntensity;
            r.MaxRenderDistanceM = fresh.MaxRenderDistanceM;
            r.MaxRenderedClusters = fresh.MaxRenderedClusters;
            // The visual tuning values are reset through GeSettings rather than copied here, and
            // marks are switched back to being kept.
            GeSettings.ResetVisualTuning();
            GeSettings.PersistentMarks = true;
            // Notification happens once, after every field has been written, instead of once per
            // field.
            GeSettings.NotifyChanged();
        }

        /// <summary>
        /// Pages are appended in call order, which is the order Build creates them.
        /// </summary>
        private static UiPage Page(UiModel m, string title)
        {
            UiPage p = new UiPage { Title = title };
            m.Pages.Add(p);
            return p;
        }

        /// <summary>
        /// A heading row is added to the page's list, so it appears before the rows added after it.
        /// </summary>
        private static void Section(UiPage p, string title)
        {
            p.Rows.Add(new UiRow { Kind = UiRowKind.Section, Label = title });
        }

        /// <summary>
        /// Availability is optional; when no check is given, the row's Available delegate stays
        /// null.
        /// </summary>
        private static void Toggle(UiPage p, string label, string hint,
            Func<bool> get, Action<bool> set, Func<bool> available = null)
        {
            p.Rows.Add(new UiRow { Kind = UiRowKind.Toggle, Label = label, Hint = hint,
                GetBool = get, SetBool = set, Available = available });
        }

        /// <summary>
        /// Min, max and step are stored as given. This method applies no clamping or rounding to
        /// the value.
        /// </summary>
        private static void Slider(UiPage p, string label, string hint, float min, float max,
            float step, Func<float> get, Action<float> set, Func<float, string> format,
            Func<bool> available = null)
        {
            p.Rows.Add(new UiRow { Kind = UiRowKind.Slider, Label = label, Hint = hint,
                Min = min, Max = max, Step = step, GetValue = get, SetValue = set, Format = format,
                Available = available });
        }

        /// <summary>
        /// Integer limits travel through the float slider. The int bounds and step widen to float,
        /// and the setter converts back by rounding.
        /// </summary>
        private static void Limit(UiPage p, FxSettings s, string label, string hint,
            int min, int max, int step, Func<int> get, Action<int> set, Func<float, string> format)
        {
            Slider(p, label, hint, min, max, step, () => get(), v =>
            {
                // The quality level becomes Custom before the value is written. Math.Round rounds
                // halves to even, so 95.6 becomes 96 but 2.5 becomes 2.
                s.Quality = Quality.Custom;
                set((int)Math.Round(v));
                // Validate runs after the new value is in place, so it checks the updated
                // settings.
                s.Validate();
            }, format);
        }

        /// <summary>Which explosion a test sets off; remembered while the page is open.</summary>
        private static int testKind;
    }
}
