/*
 * Loads the explosion and ground settings from one XML file and runs the explosion mod in the
 * flight scene. Start loads the settings, builds the shared assets and a fixed array of blast
 * slots sized by MaxEvents, then subscribes to part deaths, floating-origin shifts and camera
 * pre-cull; OnDestroy removes each of those again. Destroyed parts and the combat bridge's
 * detonations each become an FxPlan, and Spawn places it in a free slot or in place of the weakest
 * live one, queuing trail fireballs for ground hits. Update ticks the live slots, chooses which
 * lights stay on and drives hit bursts, lightning and its flash, while VolumePass draws the
 * volumes for each flight camera. Every settings change goes through Save, which applies the
 * values before it writes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using GroundBlastFx.Config;
using GroundBlastFx.Contracts;
using UnityEngine;
using VolumetricExplosionFX.Api;
using VolumetricExplosionFX.Core;
using VolumetricExplosionFX.Ksp;
using VolumetricExplosionFX.Rendering;

namespace VFXReconfigured
{
	/// <summary>What the settings file holds: the explosion settings and the ground settings.</summary>
	public sealed class SavedSettings
	{
		/// <summary>
		/// XmlSerializer writes and reads these public fields; Load falls back to a whole new
		/// SavedSettings when either group is missing.
		/// </summary>
		public FxSettings Explosions = new FxSettings();
		public RendererSettings Ground = new RendererSettings();
		public bool PersistentMarks = true;
	}

	// The class the game loads into the flight scene. It makes the mod's parts, turns destroyed
	// parts and the combat mod's detonations into blasts, runs them every frame, and shows the
	// settings window from one toolbar button.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class FlightAddon : MonoBehaviour
	{
		/// <summary>kg/m³ of sea-level air: a vessel in air of this density has Atmosphere 1.</summary>
		private const double SeaLevelDensity = 1.225;
		/// <summary>Nuclear bursts are drawn out to at least 60 km.</summary>
		private const double NuclearDistance = 60000;
		/// <summary>Photo mode's speed on its three settings: Off, Slow and Frozen.</summary>
		private static readonly float[] PhotoSpeeds = { 1f, 0.25f, 0f };

		/// <summary>
		/// The live explosion settings. Reset replaces this object, and Apply hands the current one
		/// on as Reconfig.Current.
		/// </summary>
		internal FxSettings Settings;
		internal CombatBridge Bridge;
		internal CameraShake Shake;
		internal HitBursts Hits;
		internal Lightning Lightning;
		internal LowResVolumes Volumes;
		/// <summary>
		/// Sized from MaxEvents once, in Start. Spawn uses only the first min(Length, MaxEvents)
		/// slots, so lowering MaxEvents later narrows the slots in use, while raising it changes
		/// nothing until the addon is created again.
		/// </summary>
		internal Slot[] Slots;
		internal UiModel Model;
		internal bool WindowOpen;
		/// <summary>
		/// Rebuilt on every Update from the light selection, and returned by the model's Status
		/// hook.
		/// </summary>
		internal string LightStatus = "";
		/// <summary>
		/// Null when Conflicts.Find reports no other mod.
		/// </summary>
		internal string Conflict;
		private PlumeOverlays plumes;
		private Light flash;
		private ProceduralAssets assets;
		private VolumeAssets volumeAssets;
		private ApplicationLauncherButton button;
		/// <summary>
		/// Every accepted part death passes through this filter by instance id and time before a
		/// blast is planned.
		/// </summary>
		private readonly RecentEvents recent = new RecentEvents();
		/// <summary>
		/// Trail fireballs that are not yet due, in world positions; Update spawns them once their
		/// time comes, and OnShift moves them.
		/// </summary>
		private readonly List<Pending> trail = new List<Pending>();
		/// <summary>
		/// Scratch buffer filled by FireTrail.Plan, whose return value says how many entries are
		/// valid.
		/// </summary>
		private readonly FireTrailStep[] steps = new FireTrailStep[FireTrail.MaxSteps];
		/// <summary>
		/// priority, chosen and order are per-slot scratch arrays, sized like Slots and refilled on
		/// every Update.
		/// </summary>
		private double[] priority;
		private bool[] chosen;
		private int[] order;
		/// <summary>
		/// Each blast takes ++seeds, so the first seed handed out is 1.
		/// </summary>
		private uint seeds;
		/// <summary>
		/// Index of the settings page, clamped against the page count each time the window is
		/// drawn.
		/// </summary>
		private int page;
		private Rect window = new Rect(80f, 80f, 440f, 640f);

		/// <summary>A trail fireball waiting for its delay.</summary>
		private struct Pending
		{
			/// <summary>
			/// A Time.time value; the entry is spawned on the first Update at or after it.
			/// </summary>
			public float At;
			public Vector3 Position;
			public FxPlan Plan;
		}

		private static string SettingsFile { get { return Path.Combine(ModPaths.PluginData, "Settings.xml"); } }

		/// <summary>
		/// The order matters: Load runs first because Shake, the slots and the particle budgets all
		/// read Settings, and the lens materials are set before LensPass.PreCull is subscribed
		/// further down.
		/// </summary>
		private void Start()
		{
			Load();
			assets = new ProceduralAssets();
			volumeAssets = new VolumeAssets();
			LensPass.Material = volumeAssets.LensMaterial;
			LensPass.GlowMaterial = volumeAssets.LensGlowMaterial;
			LensPass.TintMaterial = volumeAssets.TintMaterial;
			Bridge = new CombatBridge();
			Shake = new CameraShake { Enabled = Settings.CameraShake };
			Hits = new HitBursts(assets);
			Lightning = new Lightning(assets.Glow);
			// The strike's light, on while a stroke is live.
			flash = new GameObject("VFXR lightning light") { layer = EffectLayer.Value }.AddComponent<Light>();
			flash.enabled = false;
			plumes = new PlumeOverlays();
			Volumes = new LowResVolumes(volumeAssets.CompositeMaterial) { FrontDepthMaterial = volumeAssets.FrontDepthMaterial };
			Slots = new Slot[Settings.MaxEvents];
			for (int i = 0; i < Slots.Length; i++) Slots[i] = new Slot(i, Settings, assets, volumeAssets);
			priority = new double[Slots.Length];
			chosen = new bool[Slots.Length];
			order = new int[Slots.Length];
			Warmup.Run();
			// Seeded from the tick count, so the scene wind differs from one scene to the next.
			Aftermath.SceneWind = Aftermath.NewSceneWind((uint)Environment.TickCount);

			List<string> names = new List<string>();
			foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies) names.Add(a.name);
			List<string> folders = new List<string>();
			// If the folders cannot be listed, the list stays empty and Conflicts.Find still
			// checks the loaded assembly names.
			try
			{
				foreach (string d in Directory.GetDirectories(Path.GetDirectoryName(ModPaths.ModRoot))) folders.Add(Path.GetFileName(d));
			}
			catch (Exception) { }
			Conflict = Conflicts.Find(names, folders);
			if (Conflict != null) Debug.LogWarning("[VFXR] " + Conflict + " also replaces explosions, so each one is drawn twice.");
			Debug.Log("[VFXR] Started: " + Slots.Length + " blast slots; " + Bridge.Status);
			// Built after Conflict is known, because the hooks copy the Conflict value once.
			BuildModel();

			Camera.onPreCull += LensPass.PreCull;
			Camera.onPreCull += VolumePass;
			GameEvents.onPartDie.Add(OnPartDie);
			GameEvents.onFloatingOriginShift.Add(OnShift);
			// The toolbar button is only added when ModPaths.SingleToolbarButton holds; its two
			// callbacks do nothing but open and close the window.
			if (ModPaths.SingleToolbarButton)
				button = ApplicationLauncher.Instance.AddModApplication(() => WindowOpen = true, () => WindowOpen = false, assets.Glow != null ? assets.Glow.mainTexture : null);
		}

		// ---- settings ----

		private void Load()
		{
			// A missing file leaves saved null, and an unreadable one logs a warning and leaves it
			// null too; either way the defaults are used.
			SavedSettings saved = null;
			try
			{
				if (File.Exists(SettingsFile))
					using (FileStream f = File.OpenRead(SettingsFile))
						saved = (SavedSettings)new XmlSerializer(typeof(SavedSettings)).Deserialize(f);
			}
			catch (Exception e) { Debug.LogWarning("[VFXR] Settings unreadable, defaults used: " + e.Message); }
			if (saved == null || saved.Explosions == null || saved.Ground == null) saved = new SavedSettings();
			Settings = saved.Explosions;
			// Validate runs on every path, so the defaults pass through it as well as a file's
			// values.
			Settings.Validate();
			GeSettings.Renderer = saved.Ground;
			GeSettings.PersistentMarks = saved.PersistentMarks;
			Apply();
		}

		/// <summary>Hands the settings to the parts that read them, then writes the file.</summary>
		internal void Save()
		{
			// Apply runs before the write, so the new values take effect even when the file cannot
			// be saved.
			Apply();
			try
			{
				// The folder is created first, because File.Create fails when the folder is
				// missing.
				Directory.CreateDirectory(ModPaths.PluginData);
				using (FileStream f = File.Create(SettingsFile))
					new XmlSerializer(typeof(SavedSettings)).Serialize(f, new SavedSettings
					{ Explosions = Settings, Ground = GeSettings.Renderer, PersistentMarks = GeSettings.PersistentMarks });
			}
			catch (Exception e) { Debug.LogWarning("[VFXR] Settings not saved: " + e.Message); }
		}

		private void Apply()
		{
			Reconfig.Current = Settings;
			AerialPerspective.Strength = (float)Settings.AtmosphericHaze;
			// Shake is still null when Load calls Apply from Start, and Start then reads
			// CameraShake itself.
			if (Shake != null) Shake.Enabled = Settings.CameraShake;
		}

		private void BuildModel()
		{
			// Reset swaps in a new FxSettings object and then rebuilds the model, since the model
			// was built around the object it was handed.
			Model = SettingsModel.Build(Settings, new SettingsModel.Hooks
			{
				Changed = Save,
				Close = () => WindowOpen = false,
				Reset = () =>
				{
					Settings = new FxSettings();
					SettingsModel.ResetGround();
					Save();
					BuildModel();
				},
				CanTest = () => Settings.Enabled && CameraRig.Near != null,
				Test = Test,
				Status = () => LightStatus,
				Conflict = Conflict,
			});
		}

		// ---- where a blast happens ----

		/// <summary>Height over the main body, and what it means for a blast there: within 5 m
		/// of the surface counts as on it, in the sea when the body has one.</summary>
		private static void Where(Vector3 at, out bool ground, out bool water, out double air)
		{
			// Altitude is the distance from the body's centre minus its radius. At 3 m on a body
			// with a sea, water is true and ground false; without a sea, ground is true. Above 5 m
			// both stay false. With no main body, both are false and air is 0.
			CelestialBody body = FlightGlobals.currentMainBody;
			ground = water = false;
			air = 0;
			if (body == null) return;
			double altitude = (new Vector3d(at.x, at.y, at.z) - body.position).magnitude - body.Radius;
			// Pressure is read at no less than zero altitude, while the temperature uses the raw
			// altitude. air is the density as a share of 1.225 kg/m³, clamped to the range 0 to 1.
			double pressure = body.GetPressure(Math.Max(altitude, 0));
			air = pressure > 0 ? Numbers.Clamp(body.GetDensity(pressure, body.GetTemperature(altitude)) / SeaLevelDensity, 0, 1) : 0;
			water = altitude < 5 && body.ocean;
			ground = altitude < 5 && !water;
		}

		private static Vector3 Up(Vector3 at)
		{
			CelestialBody body = FlightGlobals.currentMainBody;
			// Radial up from the body's centre, or world up when there is no main body.
			return body != null ? (at - body.transform.position).normalized : Vector3.up;
		}

		// ---- destroyed parts ----

		private void OnPartDie(Part part)
		{
			if (part == null) return;
			Vector3 where = part.transform.position;
			// The API hears of every death, even when effects are off or the death is filtered out
			// just after.
			EffectsApi.PartDied(part, where);
			// The seed is only taken once the death is accepted, so rejected deaths use up no
			// seed.
			if (!Settings.Enabled || !recent.Accept(part.GetInstanceID(), Time.time)) return;
			uint seed = ++seeds;
			PartSnapshot snapshot;
			Vector3 velocity;
			FxPlan plan = PlanOf(part, out snapshot, out velocity);
			if (Settings.ExoticFuels) ApplyExotic(plan, Exotic.Of(snapshot));
			WarheadInfo w;
			string weapon;
			// A dud or an unarmed warhead keeps the generic picture.
			if (Bridge.WarheadOf(part, out w, out weapon) && Bridge.WillDetonate(part) != false) Warhead.Apply(plan, w);
			// The look is applied after any warhead, because ApplyLook sizes it by WarheadTnt when
			// that is above zero.
			ApplyLook(plan, EffectsApi.LookOf(part) ?? EffectsApi.LookNear(where, 50f));
			Chemistry.Apply(plan);
			Chemistry.Vary(plan, seed);
			// Chemistry.Apply runs before Chemistry.Vary, and both run before Spawn, which may
			// still reject the plan by distance or score.
			Spawn(plan, where, velocity, seed);
		}

		/// <summary>
		/// The generic picture of a part: its burnable mass and fuel shares, its kind, where it
		/// is, the air and its speed.
		/// </summary>
		internal static FxPlan PlanOf(Part part, out PartSnapshot snapshot, out Vector3 velocity)
		{
			// burn is burnable kg, charge is raw ElectricCharge units, and amount and room count
			// the units of burnable resources only.
			double burn = 0, solid = 0, hydrogen = 0, mono = 0, charge = 0, amount = 0, room = 0;
			List<ResourceSnapshot> held = new List<ResourceSnapshot>();
			foreach (PartResource r in part.Resources)
			{
				// amount × density × 1000: a resource density of 0.005 per unit makes 5 kg a unit,
				// so 360 units weigh 1800 kg.
				double kg = r.info != null ? r.amount * r.info.density * 1000 : 0;
				held.Add(new ResourceSnapshot { Name = r.resourceName, Amount = r.amount, MassKg = kg });
				switch (r.resourceName)
				{
					// continue skips the sums below, so charge adds no burnable mass, and neither
					// does any resource that reaches the default case.
					case "ElectricCharge": charge += r.amount; continue;
					case "SolidFuel": solid += kg; break;
					case "LqdHydrogen": hydrogen += kg; break;
					case "MonoPropellant": mono += kg; break;
					case "LiquidFuel": case "Oxidizer": break;
					default: continue;
				}
				burn += kg;
				amount += r.amount;
				room += r.maxAmount;
			}
			snapshot = new PartSnapshot { Resources = held.ToArray() };
			Vessel v = part.vessel;
			velocity = v != null ? (Vector3)v.srf_velocity : Vector3.zero;
			// No vessel, or a flying one, gives Destruction; SPLASHED gives WaterImpact; every
			// other situation, such as LANDED, gives GroundImpact.
			EventKind kind = v == null || v.situation == Vessel.Situations.FLYING ? EventKind.Destruction
				: v.situation == Vessel.Situations.SPLASHED ? EventKind.WaterImpact : EventKind.GroundImpact;
			double air = v != null ? Numbers.Clamp(v.atmDensity / SeaLevelDensity, 0, 1) : 0;
			// Solid must be more than half the burnable mass; the solid > 0 test keeps a part with
			// nothing burnable from counting.
			bool solidBooster = solid > burn / 2 && solid > 0;
			FxPlan plan = new FxPlan
			{
				PartKind = solidBooster ? PartKind.SolidBooster : burn > 0 ? PartKind.LiquidTank
					: charge >= 20 ? PartKind.Battery : PartKind.Structure,
				Kind = kind,
				Atmosphere = air,
				ImpactSpeed = velocity.magnitude,
				Radius = FuelRadius(burn),
				FireFraction = burn / (burn + 200),
				SmokeFraction = air * burn / (burn + 200),
				VisualEnergyScore = FuelScore(burn),
				BurnableKg = burn,
				Soot = solidBooster ? 0.8 : 0.45,
				Fill = room > 0 ? amount / room : 0,
				Lifetime = 6,
				Hydrogen = burn > 0 ? hydrogen / burn : 0,
				Mono = burn > 0 ? mono / burn : 0,
				Look = LookProfile.Default(solidBooster ? LookKind.Solid : air < 0.05 ? LookKind.HighAltitude : LookKind.Tank),
				Sparks = Exotic.BatterySparks(charge),
			};
			// A charged battery discharges as an electric arc.
			if (plan.Sparks != null) plan.ElectricFraction = 0.5;
			return plan;
		}

		/// <summary>Metres of blast from kg of fuel: 50 kg is 1 m, 400 kg 2 m and 1500 kg about 3.1 m.</summary>
		private static double FuelRadius(double kg) => Numbers.Clamp(Math.Pow(Math.Max(kg, 50) / 50, 1.0 / 3.0), 1, 30);

		/// <summary>The energy score of kg of fuel: 1500 kg scores about 4.8, as the warm-up's tank does.</summary>
		private static double FuelScore(double kg) => Numbers.Clamp(Math.Log10(1 + kg * 43), 2, 8);

		/// <summary>An exotic fuel brings its warhead first, then its own chemistry.</summary>
		private static void ApplyExotic(FxPlan plan, ExoticInfo ex)
		{
			// Lithium and salt water are sized by mass, the other fuels by units; any other kind
			// leaves the plan as it was.
			switch (ex.Kind)
			{
				case ExoticKind.Antimatter:
					Warhead.Apply(plan, Exotic.AntimatterWarhead(ex.Units));
					Exotic.ApplyAntimatter(plan, ex.Units);
					break;
				case ExoticKind.Graviolium:
					Warhead.Apply(plan, Exotic.GravioliumWarhead(ex.Units));
					Exotic.ApplyGraviolium(plan, ex.Units);
					break;
				case ExoticKind.Lithium:
					Warhead.Apply(plan, Exotic.LithiumWarhead(ex.MassKg));
					Exotic.ApplyLithium(plan, ex.Units, ex.MassKg);
					break;
				case ExoticKind.SaltWater:
					Warhead.Apply(plan, Exotic.SaltWaterWarhead(ex.MassKg));
					Exotic.ApplySaltWater(plan, ex.Units, ex.MassKg);
					break;
				case ExoticKind.PulseUnits:
					Warhead.Apply(plan, Exotic.PulseWarhead(ex.Units));
					Exotic.ApplyPulseUnits(plan, ex.Units);
					break;
			}
		}

		/// <summary>A look tag is sized by the warhead's charge, or by the fuel without one.</summary>
		private static void ApplyLook(FxPlan plan, string look)
		{
			// A 200 kg TNT warhead sizes the look as 200, while a tank with 4000 kg of fuel and no
			// warhead sizes it as 4000.
			Exotic.ApplyLook(plan, look, plan.WarheadTnt > 0 ? plan.WarheadTnt : plan.BurnableKg);
		}

		// ---- the combat mod's detonations ----

		private void Detonations()
		{
			// The bridge is told every frame whether effects and stock replacement are on, before
			// this frame's detonations are drained.
			Bridge.SetActive(Settings.Enabled, Settings.ReplaceStockVisuals);
			CombatBridge.Detonation d;
			while (Bridge.Next(out d))
			{
				bool ground, water;
				double air;
				Where(d.Position, out ground, out water, out air);
				bool drawn;
				// Hits and small warheads become hit bursts, but only within the distance setting;
				// everything else is planned and goes through Spawn.
				if (d.Hit || Warhead.Small(d.Info))
				{
					drawn = Near(d.Position, Settings.Distance);
					if (drawn)
						Hits.Hit(d.Position, Up(d.Position), (float)Warhead.BurstSize(d.Info.TntKg, d.Caliber), !d.Hit, ground && Settings.Ground, water && Settings.Water);
				}
				else
				{
					FxPlan plan = new FxPlan
					{
						Kind = water ? EventKind.WaterImpact : ground ? EventKind.GroundImpact : EventKind.Destruction,
						Atmosphere = air, ImpactSpeed = d.Velocity.magnitude, Lifetime = 6,
						Look = LookProfile.Default(air < 0.05 ? LookKind.HighAltitude : LookKind.Atmospheric),
					};
					Warhead.Apply(plan, d.Info);
					ApplyLook(plan, EffectsApi.LookNear(d.Position, 50f));
					Chemistry.Apply(plan);
					drawn = Spawn(plan, d.Position, d.Velocity, ++seeds);
				}
				// A detonation that was not drawn is handed back to the bridge by its handle.
				if (!drawn) Bridge.GiveBack(d.Handle);
			}
		}

		private static bool Near(Vector3 at, double limit)
		{
			Camera cam = CameraRig.Near;
			// Without a near camera every point counts as near, so nothing is dropped for
			// distance.
			return cam == null || Vector3.Distance(cam.transform.position, at) <= limit;
		}

		// ---- spawning ----

		/// <summary>
		/// Starts a blast in a free slot, or in the weakest live one when this one scores
		/// higher. Nothing is drawn beyond the distance setting, or beyond 60 km for a nuke.
		/// </summary>
		internal bool Spawn(FxPlan plan, Vector3 at, Vector3 velocity, uint seed)
		{
			bool nuclear = plan.Warhead == WarheadKind.Nuke;
			// For a nuke the limit is the larger of the setting and 60 km; a burst about 40 km
			// away is drawn even when the setting is much shorter.
			if (!Settings.Enabled || !Near(at, nuclear ? Math.Max(Settings.Distance, NuclearDistance) : Settings.Distance)) return false;
			Slot slot = null;
			int usable = Math.Min(Slots.Length, Settings.MaxEvents), splashes = 0;
			for (int i = 0; i < usable; i++)
			{
				Slot s = Slots[i];
				if (s.Live && s.Splashing) splashes++;
				// A free slot wins over any live one, and once one is found it is kept; among live
				// slots, the one with the lowest score is kept.
				if (!s.Live) { if (slot == null || slot.Live) slot = s; }
				else if (slot == null || (slot.Live && s.Score < slot.Score)) slot = s;
			}
			// A tie loses: with live scores 3 and 5 and no free slot, a plan scoring 4 replaces
			// the 3, but a plan scoring 3 is dropped.
			if (slot == null || (slot.Live && slot.Score >= plan.VisualEnergyScore)) return false;
			if (slot.Live) slot.End();
			// The last argument allows a splash volume only while fewer live slots are splashing
			// than MaxVolumes.
			slot.Begin(plan, at, velocity, seed, Settings, Shake, splashes < Settings.MaxVolumes);
			// A ground hit that still slides lays a line of weaker fireballs along its way.
			Vector3 along = new Vector3(velocity.x, 0f, velocity.z);
			// Only ground impacts lay a trail, and trail fireballs are planned as Destruction, so
			// they never lay trails of their own.
			if (plan.Kind == EventKind.GroundImpact)
			{
				int n = FireTrail.Plan(along.magnitude, VolumeEvolution.FireballRadius(plan), plan.BurnableKg, steps, seed);
				// A unit vector at right angles to the slide, used for each step's sideways
				// offset.
				Vector3 side = Vector3.Cross(Vector3.up, along.normalized);
				for (int i = 0; i < n; i++)
					trail.Add(new Pending
					{
						At = Time.time + (float)steps[i].Delay,
						Position = at + along.normalized * (float)steps[i].Distance + side * (float)steps[i].Side,
						Plan = TrailPlan(plan, steps[i]),
					});
			}
			return true;
		}

		/// <summary>A trail fireball: the leader's picture with its share of the fuel and its speed.</summary>
		private static FxPlan TrailPlan(FxPlan leader, FireTrailStep step)
		{
			// Fuel is scaled by the step's share, and the radius by its square root: a share of
			// 0.25 gives half the leader's radius.
			double burn = leader.BurnableKg * step.Fuel;
			return new FxPlan
			{
				PartKind = leader.PartKind, Kind = EventKind.Destruction, Atmosphere = leader.Atmosphere,
				ImpactSpeed = step.Speed, Radius = leader.Radius * Math.Sqrt(step.Fuel), BurnableKg = burn,
				FireFraction = leader.FireFraction, SmokeFraction = leader.SmokeFraction, Soot = leader.Soot,
				VisualEnergyScore = FuelScore(burn), Lifetime = leader.Lifetime,
				Look = leader.Look, SmokeR = leader.SmokeR, SmokeG = leader.SmokeG, SmokeB = leader.SmokeB,
			};
		}

		/// <summary>Sets off a test explosion 60 m in front of the camera, without damage.</summary>
		internal bool Test(int kind)
		{
			Camera cam = CameraRig.Near;
			if (cam == null) return false;
			// Tank, Stage, Booster, In flight and Big crash: kg of fuel, impact speed, in the air or not.
			double[] kg = { 1500, 8000, 3000, 1000, 20000 };
			double[] speed = { 60, 90, 80, 200, 120 };
			// Out-of-range kinds are clamped, so -1 tests the tank and 9 the big crash.
			int k = Mathf.Clamp(kind, 0, kg.Length - 1);
			Vector3 at = cam.transform.position + cam.transform.forward * 60f;
			bool ground, water;
			double air;
			Where(at, out ground, out water, out air);
			bool flying = k == 3;
			FxPlan plan = new FxPlan
			{
				PartKind = k == 2 ? PartKind.SolidBooster : PartKind.LiquidTank,
				Kind = flying ? EventKind.Destruction : water ? EventKind.WaterImpact : EventKind.GroundImpact,
				Atmosphere = air, ImpactSpeed = speed[k], Radius = FuelRadius(kg[k]),
				FireFraction = 0.9, SmokeFraction = 0.9 * air, VisualEnergyScore = FuelScore(kg[k]),
				BurnableKg = kg[k], Soot = k == 2 ? 0.8 : 0.6, Fill = 1, Lifetime = 6,
				Look = LookProfile.Default(k == 2 ? LookKind.Solid : LookKind.Tank),
			};
			Chemistry.Apply(plan);
			// In flight the blast moves along the view; every other kind falls straight down,
			// which has no sideways speed to slide with.
			return Spawn(plan, at, flying ? cam.transform.forward * (float)speed[k] : Vector3.up * -(float)speed[k], ++seeds);
		}

		// ---- every frame ----

		private void Update()
		{
			if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Input.GetKeyDown(KeyCode.F7))
			{
				// Alt+F7 cycles Off, Slow and Frozen, then back to Off, and saves the choice.
				Settings.PhotoMode = (Settings.PhotoMode + 1) % PhotoSpeeds.Length;
				Save();
			}
			// The clamp keeps a file value outside 0 to 2 from indexing past the table.
			float photo = PhotoSpeeds[Mathf.Clamp(Settings.PhotoMode, 0, PhotoSpeeds.Length - 1)];
			EffectsApi.Refresh();
			CloudLayers.Refresh(FlightGlobals.currentMainBody);
			plumes.Update();
			Volumes.Overlays = plumes.Renderers;
			Detonations();
			// The list is walked backwards, so RemoveAt does not skip the entry that moves into
			// the freed index.
			for (int i = trail.Count - 1; i >= 0; i--)
				if (trail[i].At <= Time.time)
				{
					Spawn(trail[i].Plan, trail[i].Position, Vector3.zero, ++seeds);
					trail.RemoveAt(i);
				}

			Camera cam = CameraRig.Near;
			for (int i = 0; i < Slots.Length; i++)
			{
				Slot s = Slots[i];
				priority[i] = 0;
				if (!s.Live) continue;
				// The slot ages by the frame time scaled by photo mode and the API's local time
				// scale, so Frozen gives the slot no time at all.
				s.Tick(Time.deltaTime * photo * EffectsApi.ScaleAt(s.Root.transform.position), Hits, Lightning);
				if (s.Live && cam != null)
					priority[i] = ExplosionLight.Priority(s.Light.intensity, s.Light.range, Vector3.Distance(cam.transform.position, s.Root.transform.position));
			}
			// Only the lights that matter most are on.
			int on = ExplosionLight.Select(priority, Slots.Length, Settings.Lighting ? Settings.MaxLights : 0, chosen, order);
			int wanted = 0;
			for (int i = 0; i < Slots.Length; i++)
			{
				Slots[i].Light.enabled = chosen[i];
				if (priority[i] > 0) wanted++;
			}
			LightStatus = on + " of " + wanted + " explosion lights on (budget " + Settings.MaxLights + ")";
			Hits.SetSpeed(photo);
			Hits.Simulate(Time.deltaTime);
			Lightning.Tick(Time.deltaTime * photo);
			Vector3 at;
			float strength, range;
			// The flash is only on while a stroke is live and lighting is enabled; its position
			// and range are still set on every frame.
			flash.enabled = Lightning.Flash(out at, out strength, out range) && Settings.Lighting;
			flash.transform.position = at;
			flash.range = range;
			// As bright as a fireball's light at full glow: a fresh stroke (strength 1) gives 8,
			// one at 0.4 of its life (strength 0.6) 4.8.
			flash.intensity = 8f * strength;
		}

		/// <summary>Every flight camera's pass: the volumes into the reduced target, then the exotic glows.</summary>
		private void VolumePass(Camera cam)
		{
			// Runs for every camera's pre-cull, so the test against CameraRig.IsFlight keeps other
			// cameras out of the pass.
			if (!CameraRig.IsFlight(cam)) return;
			CelestialBody body = FlightGlobals.currentMainBody;
			Volumes.CloudOcclusion = Volumes.CloudDistance = CloudLayers.Known;
			Volumes.CloudLo = CloudLayers.Lo;
			Volumes.CloudHi = CloudLayers.Hi;
			Volumes.DeckLo = CloudLayers.DeckLo;
			Volumes.DeckHi = CloudLayers.DeckHi;
			if (body != null)
			{
				Vector3 up = cam.transform.position - body.transform.position;
				Volumes.PlanetRadius = (float)body.Radius;
				// xyz is the direction from the body's centre to the eye, and w is the eye's
				// height above the surface.
				Volumes.EyeUp = new Vector4(up.normalized.x, up.normalized.y, up.normalized.z, up.magnitude - (float)body.Radius);
			}
			// Begin and End bracket the splash volumes of the live slots, and each splash can ask
			// for a depth texture on the near or far camera.
			Volumes.Begin(cam, Settings.VolumeDivisor);
			foreach (Slot s in Slots)
				if (s.Live)
				{
					s.Splash.Show(cam, Volumes.Available ? Volumes : null);
					if (s.Splash.NeedsNearDepth) NeedDepth(CameraRig.Near);
					if (s.Splash.NeedsFarDepth) NeedDepth(CameraRig.Far);
				}
			Volumes.End();
			// Runs after End, for every slot whether live or not.
			foreach (Slot s in Slots) s.Exotic.ShowFor(cam);
		}

		/// <summary>Turns a camera's depth texture on, never off: other mods may want it too.</summary>
		private static void NeedDepth(Camera cam)
		{
			if (cam != null) cam.depthTextureMode |= DepthTextureMode.Depth;
		}

		private void OnShift(Vector3d by)
		{
			Vector3 offset = (Vector3)by;
			Hits.Shift(offset);
			Lightning.Shift(offset);
			Bridge.Shift(offset);
			EffectsApi.Shift(offset);
			// Floating-origin shifts move the world by the given offset, so world positions held
			// here are moved back by it, including fireballs still waiting to spawn.
			foreach (Slot s in Slots) s.Root.transform.position -= offset;
			for (int i = 0; i < trail.Count; i++)
			{
				// Pending is a struct, so each entry is copied, moved and written back.
				Pending p = trail[i];
				p.Position -= offset;
				trail[i] = p;
			}
		}

		// ---- the settings window ----

		private void OnGUI()
		{
			if (!WindowOpen || Model == null) return;
			window = GUILayout.Window(0x5EF7, window, Draw, Model.Title);
		}

		private void Draw(int id)
		{
			string[] titles = new string[Model.Pages.Count];
			for (int i = 0; i < titles.Length; i++) titles[i] = Model.Pages[i].Title;
			// Clamped because Reset can rebuild the model with a different number of pages.
			page = GUILayout.Toolbar(Mathf.Clamp(page, 0, titles.Length - 1), titles);
			foreach (UiRow row in Model.Pages[page].Rows) Draw(row);
			if (Model.Status != null) GUILayout.Label(Model.Status());
			if (GUILayout.Button(Model.Reset) && Model.ResetAll != null) Model.ResetAll();
			if (GUILayout.Button("Close") && Model.Close != null) Model.Close();
		}

		/// <summary>One row: a greyed row is drawn but takes no input; a change is set, then saved.</summary>
		private void Draw(UiRow row)
		{
			// Greyed rows still draw; GUI.enabled is set back to true below, so the rows after
			// them are not greyed too.
			GUI.enabled = row.Available == null || row.Available();
			bool changed = false;
			switch (row.Kind)
			{
				case UiRowKind.Section:
					GUILayout.Label("— " + row.Label + " —");
					break;
				case UiRowKind.Toggle:
					bool was = row.GetBool(), now = GUILayout.Toggle(was, row.Label);
					if (now != was) { row.SetBool(now); changed = true; }
					break;
				case UiRowKind.Slider:
					float value = row.GetValue();
					GUILayout.Label(row.Label + ": " + row.Format(value));
					float moved = GUILayout.HorizontalSlider(value, row.Min, row.Max);
					// With a step, a slider snaps to Min plus a whole number of steps: for Min 0.5
					// and step 0.1, a drag to 1.23 stores 0.5 + 7 × 0.1 = 1.2.
					if (row.Step > 0 && moved != value) moved = Mathf.Clamp(row.Min + (float)Math.Round((moved - row.Min) / row.Step) * row.Step, row.Min, row.Max);
					if (moved != value) { row.SetValue(moved); changed = true; }
					break;
				case UiRowKind.Choice:
				case UiRowKind.Action:
					GUILayout.Label(row.Label);
					if (row.Options != null)
					{
						int before = row.GetChoice(), after = GUILayout.Toolbar(before, row.Options);
						if (after != before) { row.SetChoice(after); changed = true; }
					}
					if (row.Kind == UiRowKind.Action && GUILayout.Button(row.Button) && row.Click != null) row.Click();
					break;
				case UiRowKind.Info:
					GUILayout.Label(row.Label + ": " + (row.Text != null ? row.Text() : row.Hint));
					break;
			}
			if (!string.IsNullOrEmpty(row.Hint) && row.Kind != UiRowKind.Info) GUILayout.Label(row.Hint);
			GUI.enabled = true;
			// Called once for each row that changed, after the row has stored its new value.
			if (changed && Model.Changed != null) Model.Changed();
		}

		// ---- leaving the scene ----

		private void OnDestroy()
		{
			// Undoes each subscription Start made; the slots are disposed before the assets they
			// drew from.
			GameEvents.onPartDie.Remove(OnPartDie);
			GameEvents.onFloatingOriginShift.Remove(OnShift);
			Camera.onPreCull -= LensPass.PreCull;
			Camera.onPreCull -= VolumePass;
			if (button != null) ApplicationLauncher.Instance.RemoveModApplication(button);
			if (Bridge != null) Bridge.Dispose();
			if (Shake != null) Shake.Dispose();
			if (Hits != null) Hits.Dispose();
			if (Lightning != null) Lightning.Dispose();
			if (flash != null) Destroy(flash.gameObject);
			if (Volumes != null) Volumes.Dispose();
			if (plumes != null) plumes.Clear();
			if (Slots != null) foreach (Slot s in Slots) s.Dispose();
			trail.Clear();
			LensPass.Dispose();
			EffectsApi.Clear();
			if (assets != null) assets.Dispose();
			if (volumeAssets != null) volumeAssets.Dispose();
		}

		/// <summary>
		/// One blast: its root in the world with a light, the exotic glow, the splash volume,
		/// the ground fire with its fire, smoke column and tongue systems, and the spark sound.
		/// </summary>
		internal sealed class Slot : IDisposable
		{
			internal readonly GameObject Root;
			internal readonly Light Light;
			internal readonly ExoticFx Exotic;
			internal readonly SplashVolume Splash;
			internal readonly ResidueEmitter Residue = new ResidueEmitter();
			internal readonly ParticleSystem Fire, Column, Tongues;
			internal readonly SparkSound Sparks;
			private readonly ParticleSystem[] systems;
			internal BlastContext Blast;
			internal bool Live;
			internal float Age;
			internal VolumeState State;
			/// <summary>
			/// An empty slot scores 0, because End clears Blast.
			/// </summary>
			internal double Score { get { return Blast.Plan != null ? Blast.Plan.VisualEnergyScore : 0; } }
			internal bool Splashing { get { return Blast.SplashVolume && Age < Splash.Duration; } }
			/// <summary>
			/// Fixed buffers: Aftermath.Pops and Aftermath.Build return how many entries they
			/// filled.
			/// </summary>
			private readonly Aftermath.Pop[] pops = new Aftermath.Pop[5];
			private readonly AftermathPuff[] puffs = new AftermathPuff[32];
			private int popCount, popsDone;
			private double fireball, duration, volumeEnd, aftermathAt, fireEnd;
			private bool aftermathDone, sparking;
			private float phase, strikes;
			private Vec3 wind;
			private SplitRandom rnd;

			internal Slot(int index, FxSettings settings, ProceduralAssets assets, VolumeAssets volumes)
			{
				// The "VFXR" name prefix is what the example's light and particle reports filter
				// on.
				Root = new GameObject("VFXR blast " + index) { layer = EffectLayer.Value };
				Light = Root.AddComponent<Light>();
				Light.enabled = false;
				Exotic = new ExoticFx(Root.transform, volumes);
				Splash = new SplashVolume(Root.transform, volumes.Cube, volumes.SplashMaterial);
				// Each system holds its share of the particle budget: flames and tongues a
				// particle budget each, the long-lived smoke column four.
				Fire = BlastParticles.System(Root.transform, "VFXR residue fire", assets.Cloud, settings.ParticlesPerEvent);
				Column = BlastParticles.System(Root.transform, "VFXR smoke column", assets.Cloud, settings.ParticlesPerEvent * 4);
				Tongues = BlastParticles.System(Root.transform, "VFXR flame tongues", assets.Glow, settings.ParticlesPerEvent);
				systems = new[] { Fire, Column, Tongues };
				Sparks = new SparkSound(Root.transform);
			}

			internal void Begin(FxPlan plan, Vector3 at, Vector3 velocity, uint seed, FxSettings settings, CameraShake shake, bool volume)
			{
				bool surface = plan.Kind != EventKind.Destruction, water = plan.Kind == EventKind.WaterImpact;
				bool nuclear = plan.Warhead == WarheadKind.Nuke;
				Root.transform.position = at;
				Age = 0f;
				Live = true;
				// A dome radius above zero turns the dome on.
				float dome = (float)VolumetricExplosionFX.Core.Splash.DomeRadius(plan);
				Blast = new BlastContext
				{
					Plan = plan, Settings = settings, Kind = plan.Kind, Seed = seed,
					Layout = BlastLayout.Create(plan, new Vec3(velocity.x, velocity.y, velocity.z), surface, water, seed, null),
					Ground = plan.Kind == EventKind.GroundImpact, Water = water, Surface = surface,
					Dome = dome > 0, DomeRadius = dome, Air = (float)plan.Atmosphere, Gravity = 9.81f,
					ImpactSpeed = (float)plan.ImpactSpeed, Velocity = velocity,
				};
				fireball = VolumeEvolution.FireballRadius(plan);
				duration = VolumeEvolution.FireballDuration(plan);
				volumeEnd = Math.Max(VolumeEvolution.RealDuration(plan), plan.Lifetime);
				// The slot's random stream is derived from the blast seed, so the same seed gives
				// the same flicker phase, puffs and strikes.
				rnd = new SplitRandom(seed ^ 0xB1A57u);
				// A phase between 0 and 6.283 radians, passed to ExplosionLight.Flicker so that
				// blasts flicker out of step.
				phase = (float)(rnd.Next() * 6.283);
				strikes = 0f;
				bool modern = plan.Look != null && plan.Look.Modern;
				wind = Aftermath.Wind(seed, plan.Atmosphere, modern);
				Vector3 breeze = new Vector3((float)wind.X, 0f, (float)wind.Z);

				shake.Add(at, plan.VisualEnergyScore, plan.Atmosphere, dome, nuclear);
				Exotic.Begin(plan, fireball, (float)plan.Atmosphere, seed);
				// A splash volume is only requested for a water impact when the Water setting is
				// on and Spawn allowed one more volume.
				Blast.SplashVolume = Splash.Begin(plan, settings.Water && water && volume, Blast.Gravity, velocity, breeze, seed, 0f, FlightGlobals.currentMainBody);
				ResiduePlan residue = VolumetricExplosionFX.Core.Residue.Plan(plan, surface, water, settings.ResidueSeconds);
				if (settings.Residue)
				{
					Residue.Begin(residue, plan, seed, 0f, breeze);
					Residue.Creep((float)Aftermath.CreepSpeed(plan));
				}
				else Residue.Stop();
				// With residue off, fireEnd is 0, and that is what Aftermath.Afterheat reads.
				fireEnd = Residue.Active ? residue.FireSeconds : 0;
				sparking = plan.Sparks != null && settings.Burst;
				if (sparking) Sparks.Begin(plan, seed); else Sparks.Stop();
				popCount = Aftermath.Pops(plan, seed, fireball, pops);
				popsDone = 0;
				aftermathAt = Aftermath.Start(plan);
				aftermathDone = false;
			}

			/// <summary>
			/// Ages the blast by dt real seconds and runs every part of it; the blast ends once
			/// the volume, the glow, the splash, the fire, the sparks, the pops and the afterheat
			/// have all ended.
			/// </summary>
			internal void Tick(float dt, HitBursts hits, Lightning lightning)
			{
				FxPlan plan = Blast.Plan;
				Age += dt;
				// Age counts real seconds; sim is the same time run at the plan's speed from
				// Reconfig.Speed, and it drives the volume and the nuke light.
				double sim = Age * Reconfig.Speed(plan);
				State = VolumeEvolution.Evaluate(plan, sim, true, true, Blast.Surface, Blast.Water, Blast.Layout);
				Vector3 at = Root.transform.position;

				// The light: the fireball's colour and range, a nuke's own curves, or the exotic
				// glow where that is brighter, kept glowing by the afterheat.
				Vec3 c;
				double intensity, range;
				if (plan.Warhead == WarheadKind.Nuke)
				{
					c = NukeCloud.LightColour(sim, duration);
					intensity = NukeCloud.LightLevel(sim, duration);
					range = NukeCloud.LightRange(sim, duration, fireball);
				}
				else
				{
					c = ExplosionLight.Colour(State);
					// A glow of 0.5 and a fire heat of 0.7 with a flicker of 1 gives 8 × 0.7 =
					// 5.6.
					intensity = 8 * Numbers.Clamp(Math.Max(State.Glow, State.FireHeat), 0, 1) * ExplosionLight.Flicker(Age, phase);
					range = ExplosionLight.Range(State, fireball, Blast.DomeRadius);
				}
				Exotic.Tick(Age);
				// Where the exotic glow is brighter, it takes over the colour and can only widen
				// the range.
				if (Exotic.LightBoost > intensity)
				{
					Light.color = Exotic.LightColour;
					range = Math.Max(range, Exotic.LightRange);
				}
				else Light.color = new Color((float)c.X, (float)c.Y, (float)c.Z);
				double afterheat = Aftermath.Afterheat(fireEnd, Age);
				// Afterheat is added on top, 8 for each whole unit, so the light keeps glowing
				// after the fireball has faded.
				Light.intensity = (float)(Math.Max(intensity, Exotic.LightBoost) + 8 * afterheat);
				Light.range = (float)range;

				Color glow = Light.color * Light.intensity;
				Splash.Tick(Age, new Vector4(glow.r, glow.g, glow.b, Light.range), Vector3.up * (float)fireball,
					Blast.Settings.VolumeSteps / 56f);
				Residue.Tick(Age, dt, Fire, Column, Tongues);
				if (sparking) Sparks.Tick(Age);
				foreach (ParticleSystem p in systems) p.Simulate(dt, true, false, false);

				// The aftermath: the lingering smoke once, the cook-off pops at their times, and
				// lightning in a big cloud.
				if (!aftermathDone && Age >= aftermathAt)
				{
					aftermathDone = true;
					int n = Aftermath.Build(State, plan, Blast.Seed, wind, Blast.Surface, puffs);
					for (int i = 0; i < n; i++)
					{
						AftermathPuff p = puffs[i];
						float grey = (float)(plan.SmokeR + plan.SmokeG + plan.SmokeB) / 3f;
						SmokeParticles.Emit(Column, V(p.Position), V(p.Velocity), (float)p.Size, (float)p.Life,
							new Color(grey, grey, grey, (float)p.Alpha), (float)(rnd.Next() * 360.0));
					}
				}
				// Several pops can fall due in one tick, and all of them fire in it.
				for (; popsDone < popCount && pops[popsDone].At <= Age; popsDone++)
					hits.Hit(at + new Vector3((float)pops[popsDone].X, 0f, (float)pops[popsDone].Z), Vector3.up,
						(float)pops[popsDone].Size, true, Blast.Ground && Blast.Settings.Ground, Blast.Water && Blast.Settings.Water);
				// Fractional strikes carry over between ticks: a rate of 0.5 per second with 0.05
				// s ticks gives one strike every 40 ticks.
				strikes += dt * (float)Aftermath.LightningRate(plan, Age);
				for (; strikes >= 1f; strikes -= 1f)
				{
					float top = (float)(State.BoxRadius * 0.8), spread = (float)fireball;
					// Each stroke runs from 0.8 of the box radius down to a fifth of that height,
					// within one fireball radius on either side.
					Vector3 from = at + new Vector3((float)(rnd.Range(-1, 1) * spread), top, (float)(rnd.Range(-1, 1) * spread));
					Vector3 to = at + new Vector3((float)(rnd.Range(-1, 1) * spread), top * 0.2f, (float)(rnd.Range(-1, 1) * spread));
					lightning.Strike(from, to, 0.4f + 0.02f * spread);
				}

				bool sparksLeft = sparking && Age < plan.Sparks.End + 0.6;
				// The slot ends only once every part has finished, including the sparks' extra 0.6
				// s and any afterheat.
				if (Age > volumeEnd && !Exotic.Alive(Age) && Age >= Splash.Duration && !Residue.Active && !sparksLeft
					&& popsDone >= popCount && afterheat <= 0)
					End();
			}

			private static Vector3 V(Vec3 v) { return new Vector3((float)v.X, (float)v.Y, (float)v.Z); }

			internal void End()
			{
				Live = false;
				Light.enabled = false;
				Exotic.Clear();
				Splash.Clear();
				Residue.Stop();
				Sparks.Stop();
				// Clearing Blast drops the plan, so Score and Splashing read as empty for the
				// freed slot.
				Blast = default(BlastContext);
			}

			public void Dispose()
			{
				End();
				UnityEngine.Object.Destroy(Root);
			}
		}
	}
}
