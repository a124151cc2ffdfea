using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VFXReconfigured
{
	// Aerial perspective.
	//
	// Our effect cameras receive the visible scene as an opaque fullscreen backdrop, so
	// the fog the game already applies to the terrain is not in the input colour.
	// At a distance that leaves the explosion luminous against a dark terrain instead of
	// being attenuated by the atmosphere between it and the camera.
	//
	// This point-samples the atmosphere along the view and derives a transmittance and
	// an in-scattered colour from the stock density, which effect materials read from
	// their property block.
	public static class AerialPerspective
	{
		/// <summary>Master output control. 0 disables the atmosphere term
		/// entirely; 1 uses the measured transmittance unchanged.</summary>
		public static float Strength = 1f;

		// Rayleigh scattering coefficients at sea level, per metre.
		private static readonly Vector3 BetaR = new Vector3(5.8e-06f, 1.35e-05f, 3.31e-05f);
		/// <summary>Grey Mie scattering coefficient at sea level, per metre.</summary>
		private const float BetaM = 2.2e-05f;
		// The Mie density falls off as the relative density to this power.
		private const float MieScaleRatio = 6.7f;
		/// <summary>
		/// Midpoint rule: sample i sits at (i + 0.5) / 10 of the way, so 0.05 to 0.95; neither
		/// endpoint is sampled.
		/// </summary>
		private const int Samples = 10;

		private static readonly int TId = Shader.PropertyToID("_AerialT");
		private static readonly int InId = Shader.PropertyToID("_AerialIn");
		/// <summary>Second pair, for the top end of the segment.</summary>
		private static readonly int T2Id = Shader.PropertyToID("_AerialT2");
		private static readonly int In2Id = Shader.PropertyToID("_AerialIn2");
		private static readonly int BottomId = Shader.PropertyToID("_AerialBottom");
		private static readonly int TopId = Shader.PropertyToID("_AerialTop");

		private static CelestialBody cachedBody;
		private static double seaLevelDensity;

		/// <summary>
		/// The transmittance and in-scattered light of the atmosphere along the view
		/// to one point. Callers asking about a segment should ask about its
		/// endpoints and choose between the terms per pixel.
		/// </summary>
		public static bool Compute(Vector3 target, out Vector4 transmittance,
			out Vector4 inscatter)
		{
			// These defaults, identity with w = 0, are what every early return hands back.
			transmittance = new Vector4(1f, 1f, 1f, 0f);
			inscatter = Vector4.zero;
			try
			{
				if (!HighLogic.LoadedSceneIsFlight || Strength <= 0f) return false;
				CelestialBody body = FlightGlobals.currentMainBody;
				Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
				if (body == null || !body.atmosphere || cam == null) return false;

				Vector3d origin = cam.transform.position;
				Vector3d to = target;
				double length = (to - origin).magnitude;
				// Below this length the segment holds too little air to matter.
				if (length < 30.0) return false;

				// The sea-level density is recomputed only when the body changes.
				if (body != cachedBody)
				{
					cachedBody = body;
					seaLevelDensity = Density(body, 0.0);
				}
				// A body with no pressure at sea level would divide by zero below, so it gets no
				// term.
				if (seaLevelDensity <= 0.0) return false;
				double opticalDepth = 0.0;
				double miePath = 0.0;
				for (int i = 0; i < Samples; i++)
				{
					double t = (i + 0.5) / Samples;
					Vector3d p = Vector3d.Lerp(origin, to, t);
					double altitude = (p - body.position).magnitude - body.Radius;
					// Samples above the atmosphere add nothing; samples below the surface count as
					// sea level.
					if (altitude >= body.atmosphereDepth) continue;
					double d = Density(body, Math.Max(altitude, 0.0)) / seaLevelDensity;
					opticalDepth += d;
					// Raising relative density to 6.7 keeps haze near the ground: at half
					// sea-level density a sample adds about 1% of its Mie weight.
					miePath += Math.Pow(d, MieScaleRatio);
				}
				// The sums become metres of sea-level-equivalent air. Ten sea-level samples over
				// 1000 m give 1000, so blue extinction is 3.31e-5 × 1000 = 0.033 and blue
				// transmittance about 0.967.
				opticalDepth *= length / Samples;
				miePath *= length / Samples;
				float mult = Strength * ScattererStrength(body);
				Vector3 beta = BetaR * (float)(opticalDepth * mult)
					+ Vector3.one * (BetaM * (float)(miePath * mult));
				// Per channel exp(-extinction). The 0.995 test below means an extinction under
				// about 0.005, roughly 150 m of sea-level air for blue.
				transmittance = new Vector4(Mathf.Exp(-beta.x), Mathf.Exp(-beta.y),
					Mathf.Exp(-beta.z), 1f);
				// At (near-)zero density the transmittance is the identity and the
				// operator must vanish; w = 0 marks that case.
				if (transmittance.x > 0.995f && transmittance.z > 0.995f)
				{
					transmittance = new Vector4(1f, 1f, 1f, 0f);
					return false;
				}

				// Mie share of green extinction, from 0 (pure Rayleigh, blue light) to 1 (grey
				// haze); the tiny addend keeps the division finite.
				float gMie = Mathf.Clamp01((float)(BetaM * miePath
					/ (BetaR.y * opticalDepth + BetaM * miePath + 1e-12)));
				Color lightTint = Color.Lerp(new Color(0.56f, 0.69f, 0.92f),
					new Color(0.84f, 0.85f, 0.88f), gMie);

				Vector3d up = (to - body.position).normalized;
				CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
				// Cosine of the sun's elevation above the target's horizon; without a sun the
				// light is taken as overhead.
				float cos = sun != null ? (float)Vector3d.Dot(up, (sun.position - to).normalized) : 1f;
				// Full light once cos passes 0.22, down to the 0.04 floor from cos -0.12 below.
				float sunLight = Mathf.Clamp01(cos * 3f + 0.35f);
				// Warm horizon band: 0.55 at cos 0, gone once |cos| reaches 0.2.
				float band = Mathf.Clamp01(1f - Mathf.Abs(cos) * 5f) * 0.55f;
				Color colour = Color.Lerp(lightTint, new Color(0.95f, 0.62f, 0.42f), band)
					* Mathf.Lerp(0.04f, 1.0f, sunLight);
				inscatter = new Vector4(colour.r, colour.g, colour.b, 1f);
				return true;
			}
			catch (Exception)
			{
				// Any failure yields the same no-op operator as the early returns.
				transmittance = new Vector4(1f, 1f, 1f, 0f);
				inscatter = Vector4.zero;
				return false;
			}
		}
		/// <summary>
		/// Writes the terms for both ends of a segment into the block; the shader
		/// chooses between them per pixel.
		/// </summary>
		public static void Apply(MaterialPropertyBlock block, Vector3 bottom, Vector3 top)
		{
			if (block == null) return;
			Compute(bottom, out Vector4 t, out Vector4 li);
			// The top is always computed, being the left operand of the OR.
			bool okTop = Compute(top, out Vector4 t2, out Vector4 li2) || t.w > 0.5f;
			if (t.w < 0.5f && okTop)
			{
				// The bottom sees no air: use the identity and the top's light.
				t = new Vector4(1f, 1f, 1f, 1f);
				li = li2;
			}
			// The top sees no air: identity, with the bottom's light.
			if (t2.w < 0.5f)
			{
				t2 = new Vector4(1f, 1f, 1f, 1f);
				li2 = li;
			}
			// The second pair's w flags whether the first pair holds a real operator.
			t2.w = t.w > 0.5f ? 1 : 0;
			// t2.w ends up 0 only when neither end had an operator, since it is written after both
			// substitutions.
			block.SetVector(TId, t);
			block.SetVector(InId, li);
			block.SetVector(T2Id, t2);
			block.SetVector(In2Id, li2);
			block.SetVector(BottomId, bottom);
			block.SetVector(TopId, top);
		}

		// The stock density at an altitude, zero where there is no pressure.
		private static double Density(CelestialBody body, double altitude)
		{
			double pressure = body.GetPressure(altitude);
			return pressure > 0.0 ? body.GetDensity(pressure, body.GetTemperature(altitude)) : 0.0;
		}

		/// <summary>
		/// Scatterer's own master scale for the current body when installed,
		/// 1 otherwise. Re-read at most every two seconds per body.
		/// </summary>
		private static float scattererStrength = 1f;
		private static float scattererCheckedAt = -100f;
		private static Type scattererType;
		private static CelestialBody scattererBody;

		private static float ScattererStrength(CelestialBody body)
		{
			// The assembly list is scanned once; when Scatterer is absent the type stays null and
			// 1 is returned from then on.
			if (!scattererLooked)
			{
				scattererLooked = true;
				foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
				{
					if (a.name != null && a.name.Equals("scatterer",
						StringComparison.OrdinalIgnoreCase))
					{
						scattererType = a.assembly.GetType("Scatterer.Scatterer");
						break;
					}
				}
			}
			if (scattererType == null) return 1f;

			// Unscaled time, so the two-second cache also expires while paused or in warp.
			if (body == scattererBody && Time.unscaledTime - scattererCheckedAt < 2f)
				return scattererStrength;
			scattererBody = body;
			scattererCheckedAt = Time.unscaledTime;
			// Reset first, so a member missing anywhere on the way leaves 1.
			scattererStrength = 1f;
			try
			{
				object instance = Get(scattererType, null, "Instance");
				object reader = Get(instance != null ? instance.GetType() : null, instance,
					"planetsConfigsReader");
				IEnumerable configs = Get(reader != null ? reader.GetType() : null, reader,
					"scattererCelestialBodies") as IEnumerable;
				if (configs == null) return scattererStrength;
				foreach (object config in configs)
				{
					if (config == null) continue;
					CelestialBody b = Get(config.GetType(), config, "celestialBody") as CelestialBody;
					if (b == null || b != body) continue;
					// A body Scatterer leaves inactive keeps the unscaled atmosphere.
					object activeObj = Get(config.GetType(), config, "active");
					if (activeObj is bool && !(bool)activeObj) return scattererStrength;
					object manager = Get(config.GetType(), config, "prolandManager");
					object node = Get(manager != null ? manager.GetType() : null, manager,
						"skyNode");
					object settings = Get(node != null ? node.GetType() : null, node,
						"interpolatedSettings");
					object alpha = Get(settings != null ? settings.GetType() : null, settings,
						"postProcessAlpha");
					if (!(alpha is float)) break;
					float value = (float)alpha;
					// This also rejects NaN.
					if (!(value > 0f)) break;
					scattererStrength = Mathf.Clamp(value, 0.25f, 2f);
					break;
				}
			}
			catch (Exception) { scattererStrength = 1f; }
			return scattererStrength;
		}

		private static bool scattererLooked;

		/// <summary>Reads a field or a parameterless property by name through
		/// reflection; null when the type is missing or no such member exists.</summary>
		private static object Get(Type type, object instance, string name)
		{
			if (type == null) return null;
			const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Static
				| System.Reflection.BindingFlags.Instance;
			System.Reflection.FieldInfo field = type.GetField(name, Flags);
			// Fields are tried before properties; the flags let private and static members be read
			// too.
			if (field != null) return field.GetValue(instance);
			System.Reflection.PropertyInfo prop = type.GetProperty(name, Flags);
			// Indexed properties are not read.
			return prop != null && prop.GetIndexParameters().Length == 0
				? prop.GetValue(instance, null) : null;
		}
	}
}
