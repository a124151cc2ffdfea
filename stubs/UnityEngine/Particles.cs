// Stand-in for the engine's particle system: it keeps what is emitted, ages and moves it on
// Simulate and drops the dead; modules are structs that write through to their system.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ParticleSystemRenderMode { Billboard, Stretch }
	public enum ParticleSystemSimulationSpace { Local, World }

	public sealed class ParticleSystemRenderer : Renderer
	{
		public ParticleSystemRenderMode renderMode { get; set; }
		public float lengthScale { get; set; } = 2f;
	}

	public sealed class ParticleSystem : Component
	{
		public struct Particle
		{
			public Vector3 position, velocity;
			public float size, lifetime, age, rotation;
			public Color color;
		}

		public struct EmitParams
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public float startSize { get; set; }
			public float startLifetime { get; set; }
			public Color startColor { get; set; }
			public float rotation { get; set; }
		}

		public struct MinMaxCurve
		{
			public float multiplier;
			public AnimationCurve curve;
			public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
		}

		public struct MainModule
		{
			readonly ParticleSystem s;
			internal MainModule(ParticleSystem s) { this.s = s; }
			public bool loop { get { return s.looping; } set { s.looping = value; } }
			public bool playOnAwake { get { return s.awake; } set { s.awake = value; } }
			public float simulationSpeed { get { return s.speed; } set { s.speed = value; } }
			public int maxParticles { get { return s.capacity; } set { s.capacity = value; } }
			public ParticleSystemSimulationSpace simulationSpace { get { return s.space; } set { s.space = value; } }
		}

		public struct EmissionModule
		{
			readonly ParticleSystem s;
			internal EmissionModule(ParticleSystem s) { this.s = s; }
			public bool enabled { get { return s.emitting; } set { s.emitting = value; } }
		}

		public struct NoiseModule
		{
			readonly ParticleSystem s;
			internal NoiseModule(ParticleSystem s) { this.s = s; }
			/// <summary>
			/// Stored only: Simulate applies no noise, unlike Unity's module.
			/// </summary>
			public bool enabled { get { return s.noisy; } set { s.noisy = value; } }
		}

		public struct SizeOverLifetimeModule
		{
			readonly ParticleSystem s;
			internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
			/// <summary>
			/// Stored only: Simulate never scales particle size by this curve, as Unity does.
			/// </summary>
			public MinMaxCurve size { get { return s.sizeCurve; } set { s.sizeCurve = value; } }
		}

		public struct LimitVelocityOverLifetimeModule
		{
			readonly ParticleSystem s;
			internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
			public bool enabled { get { return s.braking; } set { s.braking = value; } }
			public float drag { get { return s.drag; } set { s.drag = value; } }
		}

		readonly List<Particle> particles = new List<Particle>();
		bool looping = true, awake = true, emitting = true, noisy, braking;
		float speed = 1f, drag;
		int capacity = 1000;
		ParticleSystemSimulationSpace space;
		MinMaxCurve sizeCurve;

		internal override void Added() { gameObject.AddComponent<ParticleSystemRenderer>(); }

		public MainModule main { get { return new MainModule(this); } }
		public EmissionModule emission { get { return new EmissionModule(this); } }
		public NoiseModule noise { get { return new NoiseModule(this); } }
		public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
		public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
		public int particleCount { get { return particles.Count; } }

		// Emission is by script alone here, so starting the system changes nothing.
		public void Play() { }
		public void Clear() { particles.Clear(); }

		public void Emit(EmitParams emitParams, int count)
		{
			for (int i = 0; i < count && particles.Count < capacity; i++)
				particles.Add(new Particle
				{
					position = emitParams.position, velocity = emitParams.velocity, size = emitParams.startSize,
					lifetime = emitParams.startLifetime, color = emitParams.startColor, rotation = emitParams.rotation
				});
		}

		// Ages every particle by t at the simulation speed, moves it, slows it by the drag, and drops
		// those past their lifetime.
		public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
		{
			// withChildren and fixedTimeStep are ignored here; Unity also simulates child systems
			// when withChildren is true.
			if (restart) particles.Clear();
			float dt = t * speed;
			for (int i = particles.Count - 1; i >= 0; i--)
			{
				Particle p = particles[i];
				p.age += dt;
				p.position += p.velocity * dt;
				if (braking) p.velocity *= Mathf.Max(0f, 1f - drag * dt);
				if (p.age >= p.lifetime) particles.RemoveAt(i);
				else particles[i] = p;
			}
		}

		public int GetParticles(Particle[] output)
		{
			int n = Mathf.Min(output.Length, particles.Count);
			particles.CopyTo(0, output, 0, n);
			return n;
		}
	}
}
