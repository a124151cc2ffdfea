/*
 * Computes glow, flash and light values for the exotic explosion kinds and for battery arc
 * flashes. Begin reads a plan, resets all state and picks the effect's end time; for pulse units
 * it also schedules the pulses and places one glow quad per pulse. Tick is then called with the
 * explosion age. It zeroes the intensities and LightBoost, then sets one glow, or one per pulse,
 * either by registering it with LensPass or by writing a property block on its own quad. ShowFor
 * enables quads per camera from the intensities that Tick left, so Tick has to run first in a
 * frame. Clear switches everything off until the next Begin.
 */
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    // Glow, flash and light for the exotic explosion kinds. Most kinds draw through
    // the lens pass; lithium draws with its own glow quads.
    internal sealed class ExoticFx
    {
        /// <summary>
        /// Length of every per-slot array, including the pulse time and offset buffers that
        /// Exotic.PulseSchedule fills.
        /// </summary>
        private const int MaxGlows = 8;
        private static readonly int GlowId = Shader.PropertyToID("_ExGlow");
        private static readonly int EdgeId = Shader.PropertyToID("_ExEdge");
        private static readonly int CoreId = Shader.PropertyToID("_ExCore");

        private readonly MeshRenderer[] glows = new MeshRenderer[MaxGlows];
        private readonly MaterialPropertyBlock[] props = new MaterialPropertyBlock[MaxGlows];
        /// <summary>
        /// Power that Set last wrote per slot; ShowFor enables a quad only when this is above
        /// 0.003.
        /// </summary>
        private readonly float[] intensity = new float[MaxGlows];
        private readonly double[] pulseTimes = new double[MaxGlows];
        /// <summary>
        /// Pulse offsets in ball-radius units; Begin multiplies them by PulseUnitBallRadius to get
        /// local positions.
        /// </summary>
        private readonly Vec3[] pulseOffsets = new Vec3[MaxGlows];
        /// <summary>
        /// Static, so every instance shares the one mesh that the first instance with a glow
        /// material builds.
        /// </summary>
        private static Mesh quad;

        private readonly Transform root;
        private ExoticKind kind;
        private double units, kg;
        private float fireball, air, end;
        /// <summary>
        /// When overlay is true, Set hands glows to LensPass and the quads here stay unused.
        /// </summary>
        private bool pink, battery, overlay;
        private uint arcSeed;
        private int pulses;

        /// <summary>
        /// A battery arc flash has kind None, so the battery flag must be checked separately.
        /// </summary>
        internal bool Active => kind != ExoticKind.None || battery;
        internal ExoticKind Kind => kind;
        internal float End => end;
        internal float LightBoost { get; private set; }
        internal Color LightColour { get; private set; }
        internal float LightRange { get; private set; }

        internal ExoticFx(Transform root, VolumeAssets assets)
        {
            this.root = root;
            // Without the material every glows slot stays null, so Set returns before drawing
            // anything; light values and the Graviolium lens registration in Tick still work.
            if (assets.ExoticGlowMaterial == null) return;     // no-op without the material
            if (quad == null)
            {
                quad = new Mesh { name = "VFXR exotic glow quad" };
                quad.vertices = new[]
                {
                    new Vector3(-1, -1, 0), new Vector3(1, -1, 0),
                    new Vector3(1, 1, 0), new Vector3(-1, 1, 0),
                };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // Bounds of 200000 units, far beyond the ±1 vertices, so the renderer is never
                // culled by the mesh's own small extent.
                quad.bounds = new Bounds(Vector3.zero, Vector3.one * 200000f);
            }
            for (int i = 0; i < MaxGlows; i++)
            {
                var go = new GameObject("VFXR exotic glow " + i);
                go.layer = EffectLayer.Value;
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = quad;
                glows[i] = go.AddComponent<MeshRenderer>();
                glows[i].sharedMaterial = assets.ExoticGlowMaterial;
                glows[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                glows[i].receiveShadows = false;
                // Quads start hidden; only ShowFor turns them on.
                glows[i].enabled = false;
                props[i] = new MaterialPropertyBlock();
            }
        }

        /// <summary>
        /// Must run before Tick. A null plan gives kind None and no battery, so Active is false and
        /// Tick does nothing.
        /// </summary>
        internal void Begin(FxPlan plan, double fireballRadius, float air, uint seed)
        {
            kind = plan != null ? plan.Exotic : ExoticKind.None;
            units = plan != null ? plan.ExoticUnits : 0;
            kg = plan != null ? plan.ExoticKg : 0;
            pink = plan != null && plan.PinkFlash;
            // Held at least 1 so derived radii never collapse; a radius of 0.2 becomes 1.
            fireball = Mathf.Max((float)fireballRadius, 1f);
            this.air = air;
            LightBoost = 0f;
            pulses = 0;
            // Arc flash for batteries discharging with electric sparks.
            battery = kind == ExoticKind.None && plan != null
                      && plan.PartKind == PartKind.Battery
                      && plan.Sparks != null && plan.ElectricFraction > 0.01;
            // Every kind but lithium draws through the lens pass.
            overlay = kind != ExoticKind.Lithium;
            // Kept so that ArcFlash in Tick gives the same flicker for the same seed.
            arcSeed = seed;
            for (int i = 0; i < MaxGlows; i++)
            {
                intensity[i] = 0f;
                if (glows[i] != null)
                {
                    glows[i].enabled = false;
                    // Pulse units move quads off the root, so every Begin resets them; the other
                    // kinds draw at the root.
                    glows[i].transform.localPosition = Vector3.zero;
                }
            }
            switch (kind)
            {
                case ExoticKind.Antimatter:
                    end = (float)Exotic.AntimatterGlowEnd;
                    break;
                case ExoticKind.Graviolium:
                    end = (float)Exotic.LensEnd(units);
                    break;
                case ExoticKind.Lithium:
                    end = (float)(Exotic.LithiumBurnSeconds(kg) + 0.5);
                    break;
                case ExoticKind.SaltWater:
                    end = (float)Exotic.SaltWaterEnd;
                    break;
                case ExoticKind.PulseUnits:
                {
                    // Fills pulseTimes and pulseOffsets and sets pulses to the number of entries
                    // used.
                    Exotic.PulseSchedule(units, seed, pulseTimes, pulseOffsets, out pulses);
                    float ball = (float)Exotic.PulseUnitBallRadius;
                    for (int i = 0; i < pulses; i++)
                        if (glows[i] != null)
                            glows[i].transform.localPosition = new Vector3(
                                (float)pulseOffsets[i].X, (float)pulseOffsets[i].Y, (float)pulseOffsets[i].Z) * ball;
                    // Ends 3 s after the last pulse start; with zero pulses the index is held at 0
                    // rather than -1.
                    end = (float)pulseTimes[Mathf.Max(pulses - 1, 0)] + 3f;
                    break;
                }
                default:
                    // Zero end makes Alive false, so a plan with no exotic kind and no battery
                    // shows nothing.
                    end = battery ? (float)Exotic.ArcFlashEnd : 0f;
                    break;
            }
        }

        internal bool Alive(float age) => Active && age < end;

        /// <summary>
        /// Records the power first, so ShowFor sees it even when the overlay branch returns early
        /// or the glow is too faint to register.
        /// </summary>
        private void Set(int i, float radius, float power, float coreShare, Color edge, Color core)
        {
            intensity[i] = power;
            if (glows[i] == null) return;
            if (overlay)
            {
                // Uses the same 0.003 threshold that ShowFor uses for the quads.
                if (power > 0.003f)
                    LensPass.RegisterGlow(new LensPass.Glow {
                        Position = glows[i].transform.position,
                        Shape = new Vector4(radius, power, coreShare, 0f),
                        Edge = edge, Core = core });
                return;
            }
            props[i].SetVector(GlowId, new Vector4(radius, power, coreShare, 0f));
            props[i].SetColor(EdgeId, edge);
            props[i].SetColor(CoreId, core);
            glows[i].SetPropertyBlock(props[i]);
        }

        internal void Tick(float age)
        {
            // Reset every frame so kinds that never set a boost leave it at 0; pulse units take
            // their Max against this 0.
            LightBoost = 0f;
            for (int i = 0; i < MaxGlows; i++) intensity[i] = 0f;
            if (!Active) return;
            // Past the end the quads are hidden at once, without waiting for ShowFor.
            if (age > end)
            {
                for (int i = 0; i < MaxGlows; i++)
                    if (glows[i] != null) glows[i].enabled = false;
                return;
            }
            if (battery)
            {
                float arc = (float)Exotic.ArcFlash(age, arcSeed);
                // A fireball of 2 gives max(5, 6) = 6, so the light range is 30.
                float r = Mathf.Max(fireball * 2.5f, 6f);
                Set(0, r, arc, 0.15f,
                    new Color(0.35f, 0.55f, 1f), new Color(0.85f, 0.92f, 1f));
                LightBoost = arc * 4f;
                LightColour = new Color(0.6f, 0.75f, 1f);
                LightRange = r * 5f;
                return;
            }
            switch (kind)
            {
                case ExoticKind.Antimatter:
                {
                    float glowScale = (float)Exotic.AntimatterGlowScale(air);
                    float radius = fireball * glowScale;
                    // Full flash in vacuum; in air it is muted with the square root of the density.
                    float flash = air < 0.01f
                        ? 1f
                        : Mathf.Clamp(Mathf.Sqrt(air), 0.35f, 1f);
                    // With air at 0.04 the root is 0.2, which is raised to the 0.35 floor; air at
                    // 0.5 gives about 0.71.
                    float power = (float)Exotic.AntimatterGlow(age) * flash;
                    if (pink)
                    {
                        // The core share shrinks as the glow grows. For glowScale 2 it is 0.3; for
                        // glowScale 20 it would be 0.03, so it is held at 0.05.
                        Set(0, radius, power, Mathf.Clamp(0.6f / glowScale, 0.05f, 0.5f),
                            new Color(1f, 0.3f, 0.75f), new Color(1f, 0.85f, 0.95f));
                        LightBoost = power * 8f;
                        LightColour = new Color(1f, 0.55f, 0.85f);
                    }
                    else
                    {
                        // X-ray look: violet edge, near white core.
                        Set(0, radius, power, Mathf.Clamp(0.6f / glowScale, 0.05f, 0.5f),
                            new Color(0.45f, 0.38f, 1f), new Color(0.95f, 0.92f, 1f));
                        LightBoost = power * 8f;
                        LightColour = new Color(0.72f, 0.62f, 1f);
                    }
                    LightRange = radius * 3f;
                    break;
                }
                case ExoticKind.Graviolium:
                {
                    LensState st = Exotic.Lens(units, age);
                    // Scaled by 1.5, and the light boost multiplies that by 5 again.
                    float flash = (float)st.Flash * 1.5f;
                    Set(0, (float)st.FlashRadius, flash, 0.18f,
                        new Color(0.15f, 0.45f, 1f), new Color(0.7f, 0.88f, 1f));
                    LightBoost = flash * 5f;
                    LightColour = new Color(0.35f, 0.6f, 1f);
                    LightRange = (float)st.Radius * 5f;
                    // The lens is registered only while the Einstein term or the ring amplitude is
                    // meaningful.
                    if (st.Einstein > 0.001 || st.RingAmp > 0.001)
                    {
                        float baseR = (float)st.Radius;
                        // The Einstein term as a fraction of 0.4 times the radius: Einstein 2 and
                        // Radius 10 give 0.5.
                        float einstein = (float)(st.Einstein / (0.4 * st.Radius));
                        // The region covers the ring plus margin: baseR 10 and RingRadius 8 give
                        // max(10.5, 14) = 14.
                        float region = Mathf.Max(baseR * 1.05f, (float)st.RingRadius + 0.6f * baseR);
                        LensPass.Register(new LensPass.Lens {
                            Position = root.position,
                            Shape = new Vector4(region, baseR, (float)st.Einstein, (float)st.Core),
                            Ring = new Vector4((float)st.RingRadius, (float)st.RingAmp, einstein, einstein)
                        });
                    }
                    break;
                }
                case ExoticKind.Lithium:
                {
                    float burn = (float)Exotic.LithiumBurnSeconds(kg);
                    // Fraction of the burn left, from 1 down to 0; a 4 s burn at age 1 gives 0.75.
                    float left = Mathf.Clamp01(1f - age / burn);
                    // Flicker: noise varying over lifetime.
                    float flick = 0.8f + 0.2f * Mathf.PerlinNoise(age * 6f, (float)(units % 97.0));
                    // A 1.5 burst that decays with a 0.25 s time constant, plus a steady term that
                    // ramps in over the first 0.25 s. At age 1 of a 4 s burn, with flick 0.9, this
                    // is about 0.027 + 0.236 ≈ 0.26.
                    float power = 1.5f * Mathf.Exp(-age / 0.25f) + 0.35f * left * flick * Mathf.Clamp01(age * 4f);
                    // The glow is at least 0.9 of the fireball, or three times the spark flame
                    // size if that is larger.
                    float radius = Mathf.Max(fireball * 0.9f, (float)(Exotic.LithiumSparks(kg).FlameSize * 3));
                    Set(0, radius, power, 0.25f,
                        new Color(1f, 0.35f, 0.45f), new Color(1f, 0.92f, 0.95f));
                    LightBoost = power * 4f;
                    LightColour = new Color(1f, 0.75f, 0.8f);
                    LightRange = radius * 6f;
                    break;
                }
                case ExoticKind.SaltWater:
                {
                    float power = (float)Exotic.SaltWaterFlash(age);
                    float radius = fireball * 2.2f;
                    Set(0, radius, power, 0.2f,
                        new Color(0.25f, 0.45f, 1f), new Color(0.75f, 0.85f, 1f));
                    LightBoost = power * 4f;
                    LightColour = new Color(0.45f, 0.62f, 1f);
                    LightRange = radius * 4f;
                    break;
                }
                case ExoticKind.PulseUnits:
                {
                    float baseR = (float)Exotic.PulseUnitBallRadius * 2f;
                    for (int i = 0; i < pulses; i++)
                    {
                        // A flash that is not positive skips the slot, so its intensity stays 0
                        // and ShowFor keeps that quad off.
                        float p = (float)Exotic.PulseFlash(age - pulseTimes[i]);
                        if (p <= 0f) continue;
                        Set(i, baseR, p, 0.2f, new Color(1f, 0.72f, 0.42f), new Color(1f, 0.97f, 0.9f));
                        // The brightest live pulse drives the light, not the sum of all pulses.
                        LightBoost = Mathf.Max(LightBoost, p * 6f);
                    }
                    LightColour = new Color(1f, 0.93f, 0.85f);
                    LightRange = baseR * 20f;
                    break;
                }
            }
        }

        // Overlay kinds draw through the lens pass; the others show their own quads
        // on the flight camera only.
        internal void ShowFor(Camera cam)
        {
            // Only non-overlay kinds on the flight camera get quads. When a far camera exists only
            // the near camera draws them, so they are not drawn twice.
            bool on = Active && !overlay
                      && CameraRig.IsFlight(cam) && (CameraRig.Far == null || cam == CameraRig.Near);
            for (int i = 0; i < MaxGlows; i++)
                if (glows[i] != null) glows[i].enabled = on && intensity[i] > 0.003f;
        }

        internal void Clear()
        {
            // end is left as it is, but Active becomes false, so Alive and Tick still stop.
            kind = ExoticKind.None;
            battery = false;
            LightBoost = 0f;
            pulses = 0;
            for (int i = 0; i < MaxGlows; i++)
            {
                intensity[i] = 0f;
                if (glows[i] != null) glows[i].enabled = false;
            }
        }
    }
}
