// Replacement of the combat mod, written from what the plug-in reads of it: pooled explosions,
// nuclear blasts, bullet hits and emitters that stamp their start time and power, switch on,
// and switch off when their life is over; warhead modules that hold their charge and arming.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BDArmory.Utils
{
	/// <summary>Reuses inactive objects before making new ones.</summary>
	public sealed class ObjectPool
	{
		public readonly List<GameObject> pool = new List<GameObject>();
		readonly Func<GameObject> make;

		public ObjectPool(Func<GameObject> make) { this.make = make; }

		public GameObject GetPooledObject()
		{
			foreach (GameObject go in pool) if (go != null && !go.activeSelf) return go;
			GameObject made = make();
			made.SetActive(false);
			pool.Add(made);
			return made;
		}

		/// <summary>A pooled object with a visible mesh, and a light when asked.</summary>
		internal static GameObject Visual<T>(string name, bool light) where T : FX.Pooled, new()
		{
			GameObject go = new GameObject(name);
			GameObject mesh = new GameObject(name + " mesh");
			mesh.transform.SetParent(go.transform, false);
			// Unity draws nothing from a MeshRenderer that has no MeshFilter and mesh, so these
			// pooled objects are invisible despite their mesh child.
			mesh.AddComponent<MeshRenderer>();
			T fx = go.AddComponent<T>();
			if (light) fx.Light = go.AddComponent<Light>();
			return go;
		}
	}
}

namespace BDArmory.FX
{
	using BDArmory.Utils;

	/// <summary>Something pooled that lives for a while from its start time.</summary>
	public abstract class Pooled : MonoBehaviour
	{
		internal Light Light;
		public float StartTime { get; protected set; }
		protected abstract float Life { get; }

		protected void Fire(Vector3 position)
		{
			transform.position = position;
			StartTime = Time.time;
			gameObject.SetActive(true);
		}

		void Update()
		{
			if (Time.time - StartTime > Life) gameObject.SetActive(false);
		}
	}

	public sealed class ExplosionFx : Pooled
	{
		public static readonly Dictionary<string, ObjectPool> explosionFXPools = new Dictionary<string, ObjectPool>();
		public string warheadType;
		public Vector3 Position { get; private set; }
		public Vector3 Velocity { get; private set; }
		/// <summary>kg of TNT.</summary>
		public float Power { get; private set; }
		public float Range { get; private set; }
		public string SourceWeaponName { get; private set; }
		public string ExplosionSource { get; private set; }
		public Light LightFx { get { return Light; } }
		protected override float Life { get { return 2f; } }

		public static void CreateExplosion(Vector3 position, float tntKg, float range, string warheadType,
			string weapon, string source, Vector3 velocity, string model)
		{
			ObjectPool p;
			// The model path only keys the pool here, so every model gets the same plain objects;
			// the combat mod loads the explosion model found at that path instead.
			if (!explosionFXPools.TryGetValue(model, out p))
				explosionFXPools[model] = p = new ObjectPool(() => ObjectPool.Visual<ExplosionFx>("explosion", true));
			ExplosionFx fx = p.GetPooledObject().GetComponent<ExplosionFx>();
			fx.warheadType = warheadType;
			fx.Position = position;
			fx.Velocity = velocity;
			fx.Power = tntKg;
			fx.Range = range;
			fx.SourceWeaponName = weapon;
			fx.ExplosionSource = source;
			fx.Fire(position);
			FXEmitter.CreateFX(position, model);
		}
	}

	public sealed class NukeFX : Pooled
	{
		public static readonly Dictionary<string, ObjectPool> nukePool = new Dictionary<string, ObjectPool>();
		public Vector3 Position { get; private set; }
		/// <summary>Kilotons.</summary>
		public float yield { get; private set; }
		public float thermalRadius { get; private set; }
		public string ReportingName { get; private set; }
		protected override float Life { get { return 10f; } }

		public static void CreateExplosion(Vector3 position, float kilotons, float thermal, string name)
		{
			ObjectPool p;
			if (!nukePool.TryGetValue("nuke", out p))
				nukePool["nuke"] = p = new ObjectPool(() => ObjectPool.Visual<NukeFX>("nuke", true));
			NukeFX fx = p.GetPooledObject().GetComponent<NukeFX>();
			fx.Position = position;
			fx.yield = kilotons;
			fx.thermalRadius = thermal;
			fx.ReportingName = name;
			fx.Fire(position);
		}
	}

	public sealed class BulletHitFX : Pooled
	{
		public static readonly ObjectPool bulletHitFXPool = new ObjectPool(() => ObjectPool.Visual<BulletHitFX>("bullet hit", false));
		public static readonly ObjectPool penetrationFXPool = new ObjectPool(() => ObjectPool.Visual<BulletHitFX>("penetration", false));
		/// <summary>mm.</summary>
		public float caliber;
		protected override float Life { get { return 0.5f; } }

		public static void CreateBulletHit(Vector3 position, float caliber, bool penetrated)
		{
			BulletHitFX fx = (penetrated ? penetrationFXPool : bulletHitFXPool).GetPooledObject().GetComponent<BulletHitFX>();
			fx.caliber = caliber;
			fx.Fire(position);
		}
	}

	public sealed class FXEmitter : Pooled
	{
		public static readonly Dictionary<string, ObjectPool> FXPools = new Dictionary<string, ObjectPool>();
		protected override float Life { get { return 2f; } }

		public static void CreateFX(Vector3 position, string path)
		{
			ObjectPool p;
			// Here the path only chooses a pool, and all emitters are identical, whereas the
			// combat mod loads the effect model at that path.
			if (!FXPools.TryGetValue(path, out p))
				FXPools[path] = p = new ObjectPool(() => ObjectPool.Visual<FXEmitter>("emitter", false));
			p.GetPooledObject().GetComponent<FXEmitter>().Fire(position);
		}
	}
}

namespace BDArmory.Weapons
{
	public sealed class BDExplosivePart : PartModule
	{
		public float tntMass;
		public float blastRadius;
		public string warheadType = "standard";
		public string warheadReportingName;
		public bool Armed;
		public bool hasDetonated;
		public bool fuseFailed;
	}

	public sealed class BDModuleNuke : PartModule
	{
		/// <summary>Kilotons.</summary>
		public float yield;
		public float thermalRadius;
		public bool hasDetonated;
		public bool contactArmed;
	}

	public sealed class MissileLauncher : PartModule
	{
		public bool HasFired;
	}
}
