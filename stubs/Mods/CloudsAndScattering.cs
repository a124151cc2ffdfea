// Replacements of the cloud mod and the scattering mod, written from what the plug-in reads:
// cloud objects that hold their body and their layer's radii, and a scattering instance that
// holds its per-body configs with their post-processing scale.
using System.Collections.Generic;
using UnityEngine;

namespace Atmosphere
{
	public sealed class CloudsObject : MonoBehaviour
	{
		public string body;
		public CloudsRaymarchedVolume layerRaymarchedVolumeV5;

		/// <summary>A layer from bottom to top in metres above the surface of a body.</summary>
		public static CloudsObject Create(CelestialBody planet, float bottom, float top)
		{
			CloudsObject c = new GameObject("clouds " + planet.bodyName).AddComponent<CloudsObject>();
			c.body = planet.bodyName;
			float r = (float)planet.Radius;
			c.layerRaymarchedVolumeV5 = new CloudsRaymarchedVolume { PlanetRadius = r, InnerSphereRadius = r + bottom, OuterSphereRadius = r + top };
			return c;
		}
	}

	public sealed class CloudsRaymarchedVolume
	{
		/// <summary>Metres from the planet's centre.</summary>
		public float InnerSphereRadius { get; set; }
		public float OuterSphereRadius { get; set; }
		public float PlanetRadius { get; set; }
	}
}

namespace Scatterer
{
	public sealed class Scatterer
	{
		public static Scatterer Instance { get; set; }
		public ConfigReader planetsConfigsReader = new ConfigReader();
	}

	public sealed class ConfigReader
	{
		public readonly List<ScattererCelestialBody> scattererCelestialBodies = new List<ScattererCelestialBody>();
	}

	public sealed class ScattererCelestialBody
	{
		public CelestialBody celestialBody;
		public bool active = true;
		public ProlandManager prolandManager = new ProlandManager();
	}

	public sealed class ProlandManager
	{
		public SkyNode skyNode = new SkyNode();
	}

	public sealed class SkyNode
	{
		public ConfigPoint interpolatedSettings = new ConfigPoint();
	}

	public sealed class ConfigPoint
	{
		public float postProcessAlpha = 1f;
	}
}
