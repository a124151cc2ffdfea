using UnityEngine;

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
        private uint state;

        internal VisualRandom(uint seed) { state = seed; }

        /// <summary>A draw in [0, 1), from the top 24 bits of a mixed 32-bit state.</summary>
        internal float Next()
        {
            state += 0x9E3779B9u;
            uint z = state;
            z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
            z = (z ^ (z >> 13)) * 0xC2B2AE35u;
            z ^= z >> 16;
            return (z >> 8) * (1f / 16777216f);
        }

        /// <summary>A unit vector spread evenly over the sphere, from two draws.</summary>
        internal Vector3 Direction()
        {
            float y = 2f * Next() - 1f, angle = Next() * Mathf.PI * 2f, r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            return new Vector3(r * Mathf.Cos(angle), y, r * Mathf.Sin(angle));
        }
    }
}
