/*
 * Spawns short particle bursts for small impacts: a flash, a spray of stretched sparks and smoke
 * puffs, plus a spout spray and dust clouds on ground or water hits. The constructor builds five
 * looping particle systems under one root object. Hit turns the world point into root-local space
 * and emits single particles whose size, speed and colour scale with the clamped size and the
 * explosive flag. Simulate, SetSpeed and Clear act on all five systems together, Shift moves the
 * root against an offset, and Dispose destroys the root.
 */
using UnityEngine;

namespace VolumetricExplosionFX.Rendering
{
    internal static class EffectLayer
    {
        /// <summary>
        /// Read only in the HitBursts constructor, so it must be set before an instance is built to
        /// affect that instance's layer.
        /// </summary>
        internal static int Value = 1;
    }

    internal sealed class HitBursts : System.IDisposable
    {
        readonly GameObject root;
        readonly ParticleSystem flash, sparks, smoke, dust, spout;
        readonly ParticleSystem[] all;
        /// <summary>
        /// Incremented on every Hit call, whatever that call emits.
        /// </summary>
        internal int Count { get; private set; }
        /// <summary>
        /// Seeded with a fixed constant; every Hit draws from this one instance, so the values a
        /// burst gets depend on how many draws earlier hits made.
        /// </summary>
        VisualRandom random = new VisualRandom(0x5EED41u);

        internal HitBursts(ProceduralAssets assets)
        {
            root = new GameObject("VolumetricExplosionFX small hits");
            root.layer = EffectLayer.Value;
            flash = BlastParticles.System(root.transform, "hit flash", assets.Glow, 256);
            sparks = BlastParticles.System(root.transform, "hit sparks", assets.Glow, 1536);
            smoke = BlastParticles.System(root.transform, "hit smoke", assets.Cloud, 512);
            dust = BlastParticles.System(root.transform, "hit dust", assets.Cloud, 384);
            spout = BlastParticles.System(root.transform, "hit spout", assets.Cloud, 1024);
            BlastParticles.Render(spout, ParticleSystemRenderMode.Stretch, 0.07f);
            BlastParticles.Brake(spout, 4f);
            BlastParticles.Render(sparks, ParticleSystemRenderMode.Stretch, 0.02f);
            BlastParticles.Brake(sparks, 1.5f);
            BlastParticles.Brake(smoke, 1.2f);
            BlastParticles.Brake(dust, 2.2f);
            // Noise is switched off for the flash only.
            var n = flash.noise; n.enabled = false;
            var s = flash.sizeOverLifetime;
            // The flash starts at half size, reaches full size a quarter of the way through its
            // life and ends at 1.15 times.
            s.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .5f), new Keyframe(.25f, 1f), new Keyframe(1, 1.15f)));
            var sp = sparks.sizeOverLifetime;
            // Sparks shrink linearly to 30% of their start size.
            sp.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 1f), new Keyframe(1, .3f)));
            all = new[] { flash, sparks, smoke, dust, spout };
            // Looping and playing keeps every system alive so that Hit can emit into it at any
            // time.
            foreach (var p in all) { var m = p.main; m.loop = true; p.Play(); }
        }

        internal void Hit(Vector3 world, Vector3 up, float size, bool explosive, bool ground, bool water)
        {
            Count++;
            var local = root.transform.InverseTransformPoint(world);
            // A zero or near-zero up vector falls back to world up instead of normalizing to
            // garbage.
            up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            size = Mathf.Clamp(size, .15f, 6f);
            // Only the first flash's alpha uses this: .95 for explosive hits, about .52 otherwise.
            float strength = explosive ? 1f : .55f;
            Emit(flash, local + up * size * .30f, Vector3.zero, size * (explosive ? 3.2f : 1.6f),
                explosive ? .17f : .09f, new Color(1f, .86f, .62f, .95f * strength));
            if (explosive)
                Emit(flash, local + up * size * .45f, up * size * 2.5f, size * 2f, .35f,
                    new Color(1f, .62f, .28f, .65f));
            // For example, an explosive hit of size 2 gives 12 + 16 = 28 sparks; size 6 gives 60,
            // which the loop caps at 40.
            int count = explosive ? 12 + (int)(size * 8f) : 6 + (int)(size * 5f);
            for (int i = 0; i < Mathf.Min(count, 40); i++)
            {
                // Adding .8 of up before normalizing tilts sparks toward the surface normal.
                var v = (random.Direction() + up * .8f).normalized;
                // Speed grows with the square root of size, so a size 4 hit throws sparks twice as
                // fast as size 1.
                Emit(sparks, local + up * .05f, v * (24f + 52f * random.Next()) * Mathf.Sqrt(size),
                    Mathf.Max(.035f, size * (.05f + .06f * random.Next())), .18f + .35f * random.Next(),
                    new Color(1f, .7f + .2f * random.Next(), .35f, .9f));
            }
            // Explosive hits get 2 to 6 puffs (size 1 gives 4); other hits get one.
            int puffs = explosive ? 2 + (int)Mathf.Min(size * 2f, 4f) : 1;
            for (int i = 0; i < puffs; i++)
            {
                var v = (random.Direction() * .5f + up).normalized;
                float s = size * (explosive ? 2.2f : 1.4f) * (.7f + .6f * random.Next());
                float gray = explosive ? .2f + .08f * random.Next() : .5f + .1f * random.Next();
                Emit(smoke, local + up * s * .45f + v * size * .3f, v * size * (1.2f + 1.5f * random.Next()) + up * (.6f + .6f * random.Next()),
                    s, 2.5f + 2f * random.Next(), new Color(gray, gray * .95f, gray * .9f, explosive ? .7f : .45f));
            }
            if (ground || water)
            {
                // When both ground and water are set, the water tint wins.
                var tint = water ? new Color(.86f, .9f, .94f, .6f) : new Color(.42f, .36f, .28f, .6f);
                // A non-explosive size 1 hit gives 6 + 8 = 14 spout particles; the loop caps this
                // at 40 as well.
                int spray = explosive ? 14 + (int)(size * 10f) : 6 + (int)(size * 8f);
                for (int i = 0; i < Mathf.Min(spray, 40); i++)
                {
                    var v = (random.Direction() * .35f + up).normalized;
                    Emit(spout, local + up * .05f, v * (5f + 8f * random.Next()) * Mathf.Sqrt(size + .3f),
                        size * (.14f + .14f * random.Next()), .35f + .45f * random.Next(),
                        new Color(tint.r * .85f, tint.g * .85f, tint.b * .85f, .7f));
                }
                for (int i = 0; i < (explosive ? 4 : 2); i++)
                {
                    var v = (random.Direction() * .6f + up).normalized;
                    float s = size * (1.8f + 1.2f * random.Next());
                    Emit(dust, local + up * s * .4f, v * size * (1.5f + 2f * random.Next()) + up * (.4f + .6f * random.Next()),
                        s, 2.5f + 2f * random.Next(), tint);
                }
            }
        }

        static void Emit(ParticleSystem p, Vector3 position, Vector3 velocity, float size,
            float lifetime, Color color)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startSize = size,
                startLifetime = lifetime,
                startColor = color
            };
            // Each call emits exactly one particle with these start values.
            p.Emit(ep, 1);
        }

        internal void Simulate(float dt)
        {
            // Advances every system by dt, with children, without restarting them.
            foreach (var particle in all)
                particle.Simulate(dt, true, false, false);
        }

        internal void Shift(Vector3 offset)
        {
            // Moving the root by minus the offset shifts the whole effect the opposite way.
            if (root != null) root.transform.position -= offset;
        }

        internal void SetSpeed(float speed)
        {
            foreach (var particle in all)
            {
                var main = particle.main;
                main.simulationSpeed = speed;
            }
        }

        internal void Clear()
        {
            foreach (var particle in all) particle.Clear();
        }

        public void Dispose()
        {
            // Destroying the root also destroys the five child particle systems.
            if (root != null) Object.Destroy(root);
        }
    }
}
