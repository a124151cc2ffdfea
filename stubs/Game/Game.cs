// Stand-in for the game's API: bodies with a plain exponential atmosphere, vessels, parts and
// their modules and resources, the flight camera, the loaded assemblies, the events the mod
// listens to, the toolbar and the addon attribute. The host sets them up; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
	/// <summary>
	/// Only Flight is defined here, while the game's Startup enum also has other scenes such as
	/// MainMenu and EveryScene.
	/// </summary>
	public enum Startup { Flight }
	public readonly Startup startup;
	public readonly bool once;
	public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public struct Vector3d
{
	public double x, y, z;
	public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
	public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
	public static explicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
	public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
	public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
	public Vector3d normalized { get { double m = magnitude; return m > 0 ? new Vector3d(x / m, y / m, z / m) : this; } }
	public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
	public static Vector3d Lerp(Vector3d a, Vector3d b, double t) { return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
}

public class CelestialBody : MonoBehaviour
{
	public string bodyName;
	public double Radius;
	public bool atmosphere;
	public double atmosphereDepth;
	/// <summary>kPa at sea level.</summary>
	public double atmospherePressureSeaLevel = 101.325;
	/// <summary>Kelvin at sea level.</summary>
	public double atmosphereTemperatureSeaLevel = 288;
	public bool ocean;

	public Vector3d position { get { return transform.position; } }

	// The pressure falls e-fold every twelfth of the atmosphere's depth and is 0 above it.
	public double GetPressure(double altitude)
	{
		// Altitudes below zero count as sea level, so the result never exceeds
		// atmospherePressureSeaLevel; with a 70 km depth, 35 km gives 101.325 × e^-6 ≈ 0.25 kPa,
		// whereas the game reads each body's pressure curve.
		if (!atmosphere || altitude >= atmosphereDepth) return 0;
		return atmospherePressureSeaLevel * Math.Exp(-Math.Max(altitude, 0) * 12 / atmosphereDepth);
	}

	/// <summary>
	/// A straight fall of 6.5 K per km, floored at 180 K, so 10 km gives 223 K; the game's
	/// temperature follows per-body curves instead.
	/// </summary>
	public double GetTemperature(double altitude) { return Math.Max(atmosphereTemperatureSeaLevel - 0.0065 * altitude, 180); }

	/// <summary>kg/m³ of dry air from kPa and kelvin.</summary>
	public double GetDensity(double pressure, double temperature) { return pressure * 1000 / (287.05 * temperature); }
}

public class Planetarium
{
	public static Planetarium fetch;
	public CelestialBody Sun;
}

public class AvailablePart
{
	public string name;
	public string title;
}

public class PartModule : MonoBehaviour { }

public class PartModuleList : List<PartModule> { }

public class PartResourceDefinition
{
	/// <summary>Tonnes per unit.</summary>
	public float density;
}

public class PartResource
{
	public string resourceName;
	public double amount;
	public double maxAmount;
	public PartResourceDefinition info;
}

public class Part : MonoBehaviour
{
	public AvailablePart partInfo;
	public Vessel vessel;
	public PartModuleList Modules { get; } = new PartModuleList();
	public readonly List<PartResource> Resources = new List<PartResource>();
}

public class Vessel
{
	public enum Situations { LANDED, SPLASHED, FLYING }
	public Guid id = Guid.NewGuid();
	public readonly List<Part> parts = new List<Part>();
	public Situations situation = Situations.FLYING;
	/// <summary>Velocity against the surface, m/s.</summary>
	public Vector3d srf_velocity;
	/// <summary>kg/m³ of the air around it.</summary>
	public double atmDensity;
}

public class FlightCamera
{
	public static FlightCamera fetch;
	public Camera mainCamera;
}

public static class FlightGlobals
{
	public static CelestialBody currentMainBody { get; set; }
	public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
}

public static class FlightDriver
{
	public static bool Pause { get; set; }
}

public static class HighLogic
{
	public static bool LoadedSceneIsFlight { get; set; }
}

public static class GameSettings
{
	public static float SHIP_VOLUME = 1f;
}

public static class KSPUtil
{
	public static string ApplicationRootPath { get; set; } = "";
}

public static class AssemblyLoader
{
	public class LoadedAssembly
	{
		public readonly Assembly assembly;
		public readonly string name;
		public LoadedAssembly(Assembly assembly, string name) { this.assembly = assembly; this.name = name; }
	}

	public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class EventData<T>
{
	public delegate void OnEvent(T data);
	readonly List<OnEvent> handlers = new List<OnEvent>();
	public void Add(OnEvent evt) { handlers.Add(evt); }
	public void Remove(OnEvent evt) { handlers.Remove(evt); }
	public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
	public int Count { get { return handlers.Count; } }
}

public static class GameEvents
{
	public static readonly EventData<Part> onPartDie = new EventData<Part>();
	/// <summary>The floating origin moved the world by this offset.</summary>
	public static readonly EventData<Vector3d> onFloatingOriginShift = new EventData<Vector3d>();
}

public class ApplicationLauncherButton
{
	internal Callback onTrue, onFalse;
	public void SetTrue() { onTrue(); }
	public void SetFalse() { onFalse(); }
}

public class ApplicationLauncher
{
	public static readonly ApplicationLauncher Instance = new ApplicationLauncher();
	public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

	/// <summary>
	/// The texture is ignored and the button only joins Buttons, whereas the game's launcher shows
	/// it on the toolbar with that texture.
	/// </summary>
	public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Texture texture)
	{
		ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse };
		Buttons.Add(b);
		return b;
	}

	public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
}
