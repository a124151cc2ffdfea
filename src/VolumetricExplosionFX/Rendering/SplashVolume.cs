/*
 * Drives one cube-mesh renderer for a water splash. Begin stores the plan, seed and the horizontal
 * travel and wind, and decides whether the splash is admitted. Tick evaluates the splash model at
 * the given age, places and scales the cube, picks a target camera and fills the property block.
 * Show then enables the renderer, or hands the draw to a low-res pass, only on the target camera.
 * The depth flags and Coverage read the state that Tick left, so Tick must run before them and
 * before Show each frame.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using VFXReconfigured;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>
    /// One admitted water splash volume: its own transform, target camera and material
    /// properties, evaluated each frame from the splash model.
    /// </summary>
    internal sealed class SplashVolume
    {
        private readonly Transform transform;
        private readonly MeshRenderer renderer;
        private readonly Mesh mesh;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private FxPlan plan;
        private CelestialBody body;
        /// <summary>
        /// Horizontal parts only; Begin zeroes y.
        /// </summary>
        private Vec3 travel, wind;
        private uint seed;
        /// <summary>
        /// sea is the height of the water surface along the root's up axis; duration is 0 when the
        /// splash is not admitted.
        /// </summary>
        private float gravity, sea, duration;
        private bool admitted, visible;
        /// <summary>
        /// The last evaluated frame, kept so Coverage can read its reach and top.
        /// </summary>
        private SplashFrame frame;

        internal SplashVolume(Transform root, Mesh cube, Material material)
        {
            var go = new GameObject("Original volumetric water splash");
            // Placed on the effect layer, which the plume scan in this document skips.
            go.layer = EffectLayer.Value;
            go.transform.SetParent(root, false);
            transform = go.transform;
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            mesh = cube;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Hidden until Tick finds the splash visible.
            renderer.enabled = false;
        }

        internal Camera Target { get; private set; }

        internal bool Visible { get { return visible; } }

        internal float Duration { get { return admitted ? duration : 0f; } }

        /// <summary>
        /// Whether the near depth is needed: visible and not targeted at the far camera. With no
        /// target it is needed, also when there is no far camera (Target and Far both null).
        /// </summary>
        internal bool NeedsNearDepth { get { return visible && (Target == null || Target != CameraRig.Far); } }

        /// <summary>
        /// With no target, both this flag and NeedsNearDepth are true, so both depths are prepared.
        /// </summary>
        internal bool NeedsFarDepth
        {
            get { return visible && (Target == null || Target == CameraRig.Far); }
        }

        internal bool Begin(FxPlan p, bool allow, float g, Vector3 localVelocity, Vector3 breeze, uint randomSeed, float seaOffset, CelestialBody mainBody)
        {
            // Admission needs both the caller's allow flag and the splash model's Applies check.
            admitted = allow && WaterSplash.Applies(p);
            visible = false;
            renderer.enabled = false;
            Target = null;
            plan = p;
            body = mainBody;
            gravity = g;
            seed = randomSeed;
            sea = seaOffset;
            // The vertical components are dropped, so the model sees only horizontal velocity and
            // breeze.
            travel = new Vec3(localVelocity.x, 0.0, localVelocity.z);
            wind = new Vec3(breeze.x, 0.0, breeze.z);
            duration = admitted ? (float)WaterSplash.Duration(p, g) : 0f;
            return admitted;
        }

        internal void Tick(float age, Vector4 glow, Vector3 glowLocal, float stepScale)
        {
            if (!admitted)
            {
                visible = false;
                renderer.enabled = false;
                return;
            }
            frame = WaterSplash.Evaluate(plan, age, gravity, travel, wind, seed);
            // Before duration ends, an invisible frame keeps the volume admitted, so the splash
            // can still appear later.
            visible = frame.Visible;
            if (!visible)
            {
                // Once its lifetime has ended the volume is no longer admitted.
                admitted = age < duration;
                renderer.enabled = false;
                return;
            }
            float scale, centre;
            SplashProperties.Proxy(frame, out scale, out centre);
            // The cube sits at sea level plus the model's centre height along the root's up axis.
            transform.localPosition = Vector3.up * (sea + centre);
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one * scale;
            // scale × √3 is the diagonal of a cube with side scale.
            Target = CameraRig.Pick(transform.position, scale * (float)System.Math.Sqrt(3.0));
            float fraction;
            Vector3 toSun = HeroVolume.SunDirection(transform.position + transform.up * centre, body, out fraction);
            Vector3 sunLocal = transform.InverseTransformDirection(toSun).normalized;
            // Scene ambient grey level clamped to 0.12–0.6, so a black ambient still gives 0.12.
            float ambient = Mathf.Clamp(RenderSettings.ambientLight.grayscale, 0.12f, 0.6f);
            // The glow position is shifted down by sea; the step scale is clamped to 0.4–1 and the
            // atmosphere to 0–1.
            SplashProperties.Apply(block, frame, sunLocal, ambient, fraction, glow,
                glowLocal - Vector3.up * sea, Mathf.Clamp(stepScale, 0.4f, 1f), (float)Numbers.Clamp(plan.Atmosphere, 0.0, 1.0));
            // Aerial perspective is taken between two points, one thickness above the centre and
            // one below it along up.
            float thickness = transform.lossyScale.y;
            AerialPerspective.Apply(block, transform.position - transform.up * thickness, transform.position + transform.up * thickness);
            renderer.SetPropertyBlock(block);
        }

        internal void Show(Camera cam, LowResVolumes lowRes)
        {
            // Drawn only on flight cameras, and only on the target when there is one; with no
            // target, every flight camera shows it.
            bool show = visible && CameraRig.IsFlight(cam) && (Target == null || cam == Target);
            // With a low-res pass the renderer stays off and the mesh is queued there instead, so
            // it is not drawn twice.
            renderer.enabled = show && lowRes == null;
            if (show && lowRes != null)
                lowRes.Add(mesh, transform.localToWorldMatrix, renderer.sharedMaterial, block);
        }

        /// <summary>
        /// Approximate fraction of the camera's view covered by the splash; 1 when the camera
        /// is inside its reach.
        /// </summary>
        internal float Coverage(Camera cam)
        {
            if (!visible || cam == null)
                return 0f;
            // Reach is the larger of the horizontal reach and half the height of the top.
            float reach = (float)System.Math.Max(frame.Reach, frame.Top * 0.5);
            float dist = Vector3.Distance(cam.transform.position, transform.position);
            if (dist <= reach)
                return 1f;
            // a is the splash radius over half the view height at that distance. Example: reach
            // 10, distance 100 and a 60° field give a = 10/(100×0.577) ≈ 0.173, and coverage
            // π×0.030/(4×1.78) ≈ 0.013 at 16:9.
            float a = reach / (dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            // The aspect is floored at 0.1 so the divisor stays positive.
            return Mathf.Clamp01(Mathf.PI * a * a / (4f * Mathf.Max(cam.aspect, 0.1f)));
        }

        internal void Clear()
        {
            // duration is left as it is, but Duration reads 0 while the volume is not admitted.
            admitted = false;
            visible = false;
            renderer.enabled = false;
            Target = null;
            plan = null;
            body = null;
        }
    }
}
