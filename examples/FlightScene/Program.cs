// Plays the game's part around the plug-in on the stand-ins: a flight scene, the mod's addons,
// frames, and what the game and the other mods fire in between; it prints what the mod did.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using VFXReconfigured;

/// <summary>
/// Drives the flight scene frame by frame from Main; cam and shake are the only state its helpers
/// share.
/// </summary>
static class Program
{
	/// <summary>
	/// The flight camera, read by the pre-cull handler and by Buffers.
	/// </summary>
	static Camera cam;
	/// <summary>
	/// The largest view angle seen since the last report; Frames prints it and sets it back to
	/// zero.
	/// </summary>
	static float shake;

	static void Main()
	{
		// A planet with air and a sea, its sun, the flight camera 20 m over the shore.
		CelestialBody planet = Body("Kerbin", new Vector3(0f, -600000f, 0f), 600000);
		planet.atmosphere = true;
		planet.atmosphereDepth = 70000;
		// With a sea, FlightAddon.Where counts a blast within 5 m of this body's surface as in
		// water.
		planet.ocean = true;
		Planetarium.fetch = new Planetarium { Sun = Body("Sun", new Vector3(0f, 1.3e10f, 0f), 2.6e8) };
		FlightGlobals.currentMainBody = planet;
		HighLogic.LoadedSceneIsFlight = true;
		cam = new GameObject("Camera 00").AddComponent<Camera>();
		cam.transform.position = new Vector3(0f, 20f, -150f);
		FlightCamera.fetch = new FlightCamera { mainCamera = cam };

		// The mod and the three mods it reads, as the game reports them.
		Assembly mod = typeof(EffectsApi).Assembly, mods = typeof(BDArmory.FX.ExplosionFx).Assembly;
		// The mod is listed under its own name, and one assembly holding the combat types is
		// listed under three mod names. FlightAddon.Start passes these names to Conflicts.Find.
		foreach (var (a, name) in new[] { (mod, "VolumetricFXReconfigured"), (mods, "BDArmory"), (mods, "Atmosphere"), (mods, "scatterer") })
			AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a, name));
		Scatterer.Scatterer.Instance = new Scatterer.Scatterer();
		Scatterer.Scatterer.Instance.planetsConfigsReader.scattererCelestialBodies.Add(new Scatterer.ScattererCelestialBody { celestialBody = planet });

		// Starts from the default settings each run.
		string file = Path.Combine(ModPaths.PluginData, "Settings.xml");
		// With no file, FlightAddon.Load falls back to a fresh SavedSettings.
		if (File.Exists(file)) File.Delete(file);
		Step("Loading the flight scene: the game creates the mod's addons");
		// A type without the KSPAddon attribute gives null through ?., which never equals Flight,
		// so only flight addons are created.
		foreach (Type t in mod.GetTypes().Where(t => t.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.Flight))
			new GameObject(t.Name).AddComponent(t);
		// The addons get frames of their own before any event is fired.
		Frames(2);
		// Reads the view after the mod has shaken it, before it is reset.
		Camera.onPreCull += c => { if (c == cam) shake = Math.Max(shake, Angle(c)); };

		Step("A fuel tank explodes in the air");
		// 360 × 5 kg plus 440 × 5 kg makes 4000 kg of fuel, so FuelRadius gives (4000 / 50)^(1/3),
		// about 4.3 m; a flying vessel makes it a Destruction.
		Die(MakePart(Vessel.Situations.FLYING, new Vector3(0f, 300f, 200f), ("LiquidFuel", 360, 0.005f), ("Oxidizer", 440, 0.005f)));
		Frames(10);
		Step("A tank, tagged by another mod with the antimatter look, hits the ground");
		// LANDED gives a GroundImpact of 8000 kg, and the vessel's 30 m/s sideways speed makes
		// Spawn lay a fire trail.
		Part tagged = MakePart(Vessel.Situations.LANDED, new Vector3(40f, 0f, 100f), ("LiquidFuel", 720, 0.005f), ("Oxidizer", 880, 0.005f));
		// The look is set before the death, because OnPartDie reads EffectsApi.LookOf when the
		// part dies.
		EffectsApi.SetPartLook(tagged, "antimatter");
		Die(tagged);
		Frames(10);
		Step("A battery and an antimatter tank break up over the sea");
		// A density of 0 adds no mass, and 2000 units of charge, at least 20, makes the part a
		// Battery; SPLASHED gives a WaterImpact.
		Die(MakePart(Vessel.Situations.SPLASHED, new Vector3(-60f, 0f, 150f), ("ElectricCharge", 2000, 0f)));
		// Antimatter falls into the default case of PlanOf, so it adds no burnable mass and
		// reaches the exotic path only through the snapshot.
		Die(MakePart(Vessel.Situations.FLYING, new Vector3(-30f, 50f, 120f), ("Antimatter", 0.05, 0f)));
		Frames(10);
		Buffers();

		Step("The combat mod: a missile, a nuke far away, three bullet hits");
		BDArmory.FX.ExplosionFx.CreateExplosion(new Vector3(0f, 80f, 300f), 40f, 25f, "standard", "AGM-65 missile", "Missile", Vector3.zero, "BDArmory/Models/explosion/explosion");
		// This point is about 40.2 km from the camera, inside the 60 km Spawn allows a nuclear
		// burst.
		BDArmory.FX.NukeFX.CreateExplosion(new Vector3(0f, 2000f, 40000f), 20f, 900f, "W87");
		for (int i = 0; i < 3; i++) BDArmory.FX.BulletHitFX.CreateBulletHit(new Vector3(5f * i, 0f, 80f), 30f, i == 2);
		Frames(1);
		// One frame after the combat calls, the renderers whose object names end in " mesh" are
		// counted, hidden and shown.
		Console.WriteLine("  combat visuals hidden: " + PooledRenderers(false) + ", shown: " + PooledRenderers(true));
		// 150 frames at 0.05 s are 7.5 s of game time.
		Frames(150);
		Console.WriteLine("  after their life, combat visuals hidden: " + PooledRenderers(false));

		Step("A cloud layer over the planet, and another mod's lens, glow and time zone");
		Atmosphere.CloudsObject.Create(planet, 2000f, 6000f);
		// OtherMod calls the API on every Update until the scene is left.
		new GameObject("another mod").AddComponent<OtherMod>();
		Frames(1);
		Buffers();

		Step("The toolbar button, two settings changes and a test explosion");
		// Presses the first launcher button; FlightAddon.Start adds one whose on-callback opens
		// the window when ModPaths.SingleToolbarButton holds.
		ApplicationLauncher.Instance.Buttons[0].SetTrue();
		Frames(1);
		Console.WriteLine("  window: " + string.Join(" | ", GUI.Drawn.Take(6)));
		GUI.Click("Explosion Effects");
		Frames(1);
		GUI.Click("Camera shake");
		Frames(1);
		// Draw(UiRow) snaps the dragged value when the row has a step, so the stored value can
		// differ from 1.23.
		GUI.Drag("Smoke opacity", 1.23f);
		Frames(1);
		GUI.Click("Test");
		Frames(5);
		// The file is read after the changes, each of which reached FlightAddon's Save through the
		// model's change hook.
		Console.WriteLine("  settings file " + file + ": " + string.Join(" ", File.ReadLines(file)
			.Where(l => l.Contains("CameraShake") || l.Contains("SmokeOpacity")).Select(l => l.Trim())));

		Step("The floating origin moves by 500 m");
		Vector3 before = GameObject.FindObjectsOfType<ParticleSystem>().First(p => p.particleCount > 0).transform.position;
		// FlightAddon.OnShift moves each slot root back by the offset, so a particle system under
		// a slot root shifts 500 m in z.
		GameEvents.onFloatingOriginShift.Fire(new Vector3d(0, 0, 500));
		Console.WriteLine("  a live particle system moved from " + before + " to "
			+ GameObject.FindObjectsOfType<ParticleSystem>().First(p => p.particleCount > 0).transform.position);
		// 200 frames give about 10 s for the live blasts to run out.
		Frames(200);

		Step("Leaving the scene");
		// Destroying the objects runs each addon's OnDestroy, which removes its handlers.
		foreach (MonoBehaviour b in GameObject.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Assembly == mod))
			UnityEngine.Object.Destroy(b.gameObject);
		// Counts the handlers still subscribed after the addons are gone.
		Console.WriteLine("  camera pre-cull handlers left: " + (Camera.onPreCull?.GetInvocationList().Length ?? 0)
			+ " (the example's own), part-death handlers left: " + GameEvents.onPartDie.Count);
	}

	static CelestialBody Body(string name, Vector3 at, double radius)
	{
		CelestialBody b = new GameObject(name).AddComponent<CelestialBody>();
		b.bodyName = name;
		b.Radius = radius;
		b.transform.position = at;
		return b;
	}

	/// <summary>
	/// Builds a one-part vessel whose resources are full, so Fill is 1; its surface speed of (30,
	/// -40, 0) is 50 m/s, and 1.2 air density gives an Atmosphere of about 0.98.
	/// </summary>
	static Part MakePart(Vessel.Situations situation, Vector3 at, params (string name, double amount, float density)[] resources)
	{
		Vessel v = new Vessel { situation = situation, atmDensity = 1.2, srf_velocity = new Vector3d(30, -40, 0) };
		Part p = new GameObject("part").AddComponent<Part>();
		p.transform.position = at;
		p.vessel = v;
		foreach (var r in resources)
			p.Resources.Add(new PartResource { resourceName = r.name, amount = r.amount, maxAmount = r.amount, info = new PartResourceDefinition { density = r.density } });
		v.parts.Add(p);
		FlightGlobals.VesselsLoaded.Add(v);
		return p;
	}

	static void Die(Part p)
	{
		// The event fires while the part still exists, because OnPartDie reads its transform,
		// vessel and resources.
		GameEvents.onPartDie.Fire(p);
		FlightGlobals.VesselsLoaded.Remove(p.vessel);
		UnityEngine.Object.Destroy(p.gameObject);
	}

	/// <summary>
	/// Measures how far the shaken view is turned from the view the transform alone gives, then
	/// puts the shaken matrix back so the render still uses it.
	/// </summary>
	static float Angle(Camera c)
	{
		Matrix4x4 m = c.worldToCameraMatrix;
		c.ResetWorldToCameraMatrix();
		Matrix4x4 still = c.worldToCameraMatrix;
		c.worldToCameraMatrix = m;
		// The dot product of the two matrices' first rows: 0.99985 gives acos of about 0.0173 rad,
		// roughly 1 degree.
		float dot = m.m00 * still.m00 + m.m01 * still.m01 + m.m02 * still.m02;
		// Rounding can push the dot product just past 1, and the clamp keeps Acos from returning
		// NaN.
		return (float)(Math.Acos(Math.Clamp(dot, -1f, 1f)) * 180 / Math.PI);
	}

	static void Frames(int n)
	{
		// Each frame advances time by a fixed 0.05 s.
		for (int i = 0; i < n; i++) PlayerLoop.RunFrame(0.05f);
		Console.WriteLine("  after " + n + " frame(s), t = " + Time.time.ToString("0.00") + " s:");
		// Lists only enabled lights whose names start with "VFXR", which includes each slot's
		// light and the lightning light.
		foreach (Light l in GameObject.FindObjectsOfType<Light>().Where(l => l.enabled && l.gameObject.name.StartsWith("VFXR")))
			Console.WriteLine("    light " + l.gameObject.name + " " + l.color + " x" + l.intensity.ToString("0.0") + " range " + l.range.ToString("0"));
		// Groups live systems by object name, so the three systems of every slot sum under their
		// shared names.
		var alive = GameObject.FindObjectsOfType<ParticleSystem>().Where(p => p.particleCount > 0).GroupBy(p => p.gameObject.name);
		Console.WriteLine("    particles: " + string.Join(", ", alive.Select(g => g.Key + " " + g.Sum(p => p.particleCount))));
		Console.WriteLine("    lightning strokes: " + GameObject.FindObjectsOfType<LineRenderer>().Count(l => l.enabled)
			+ ", sounds playing: " + GameObject.FindObjectsOfType<AudioSource>().Count(a => a.isPlaying)
			+ ", most camera shake: " + shake.ToString("0.000") + " degrees");
		shake = 0f;
	}

	static void Buffers()
	{
		// Lists each command buffer at these two camera events, with a count for each command
		// name.
		foreach (CameraEvent e in new[] { CameraEvent.BeforeForwardAlpha, CameraEvent.AfterForwardAlpha })
			foreach (CommandBuffer b in cam.GetCommandBuffers(e))
				Console.WriteLine("  " + e + " \"" + b.name + "\": " + string.Join(", ", b.Commands.GroupBy(c => c.Name).Select(g => g.Key + " x" + g.Count())));
	}

	static int PooledRenderers(bool enabled)
	{
		return GameObject.FindObjectsOfType<MeshRenderer>().Count(r => r.gameObject.name.EndsWith(" mesh") && r.enabled == enabled);
	}

	// Another mod, calling the API from its own Update as mods do.
	sealed class OtherMod : MonoBehaviour
	{
		void Update()
		{
			EffectsApi.Lens(new Vector3(0f, 50f, 100f), 20f, 0.8f, 30f, 0.5f);
			EffectsApi.Glow(new Vector3(0f, 50f, 100f), 10f, 1f, 0.3f, Color.white, Color.white);
			EffectsApi.TimeScale(new Vector3(0f, 0f, 100f), 500f, 0.5f);
		}
	}

	static void Step(string what) { Console.WriteLine(); Console.WriteLine("== " + what); }
}
