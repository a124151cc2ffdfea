using System;
using UnityEngine;
using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>The particle systems the bursts emit into, made and tuned by script.</summary>
    internal static class BlastParticles
    {
        /// <summary>
        /// A child system that simulates in its parent's space, holds up to capacity particles,
        /// emits only when told to and wanders with noise.
        /// </summary>
        internal static ParticleSystem System(Transform parent, string name, Material material, int capacity)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            ParticleSystem system = go.AddComponent<ParticleSystem>();
            var main = system.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = capacity;
            main.playOnAwake = false;
            var emission = system.emission;
            emission.enabled = false;
            var noise = system.noise;
            noise.enabled = true;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return system;
        }

        /// <summary>How the particles are drawn; a stretched one is its speed times value long.</summary>
        internal static void Render(ParticleSystem system, ParticleSystemRenderMode mode, float value)
        {
            ParticleSystemRenderer r = system.GetComponent<ParticleSystemRenderer>();
            r.renderMode = mode;
            r.lengthScale = value;
        }

        /// <summary>Air drag: a value of 4 takes off 4% of the speed every hundredth of a second.</summary>
        internal static void Brake(ParticleSystem system, float value)
        {
            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = value;
        }
    }

    internal static class SmokeParticles
    {
        /// <summary>One particle at a position in the system's space, turned by rotationDegrees.</summary>
        internal static void Emit(ParticleSystem system, Vector3 position, Vector3 velocity, float size,
            float lifetime, Color color, float rotationDegrees)
        {
            system.Emit(new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startSize = size,
                startLifetime = lifetime,
                startColor = color,
                rotation = rotationDegrees,
            }, 1);
        }
    }

    /// <summary>A seeded sequence for visual jitter; the same seed draws the same picture.</summary>
    internal struct VisualRandom
    {
        private SplitRandom source;

        internal VisualRandom(uint seed) { source = new SplitRandom(seed); }

        /// <summary>
        /// A draw in [0, 1), cut down to a float's 24 bits so that it never rounds up to 1:
        /// 0.99999999 gives 0.99999994.
        /// </summary>
        internal float Next() => (float)(Math.Floor(source.Next() * 16777216) / 16777216);

        /// <summary>A unit vector spread evenly over the sphere, from two draws.</summary>
        internal Vector3 Direction()
        {
            Vec3 d = source.Direction();
            return new Vector3((float)d.X, (float)d.Y, (float)d.Z);
        }
    }
}
