// Stand-in for the engine's object model: objects, game objects, components, transforms, the
// frame loop that runs behaviours and cameras, time and the log. Nothing here is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int nextId;
		internal static readonly List<Object> live = new List<Object>();
		readonly int id = ++nextId;
		internal bool destroyed;

		public Object() { live.Add(this); }

		public string name { get; set; }
		public int GetInstanceID() { return id; }

		public static bool operator ==(Object x, Object y)
		{
			bool xNull = ReferenceEquals(x, null) || x.destroyed, yNull = ReferenceEquals(y, null) || y.destroyed;
			return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y) { return !(x == y); }

		/// <summary>
		/// Destroys at once and calls OnDestroy right away, where Unity delays destruction until
		/// after the current Update loop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj == null) return;
			obj.destroyed = true;
			live.Remove(obj);
			obj.Destroyed();
		}

		public static void DestroyImmediate(Object obj) { Destroy(obj); }

		internal virtual void Destroyed() { }
		internal virtual bool Active { get { return true; } }

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> found = new List<T>();
			foreach (Object o in live.ToArray())
				if (o is T && o.Active) found.Add((T)o);
			return found.ToArray();
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = new List<Object>();
			foreach (Object o in live.ToArray())
				if (type.IsInstanceOfType(o) && o.Active) found.Add(o);
			return found.ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		bool self = true;

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public int layer { get; set; }
		public Transform transform { get { return (Transform)components[0]; } }
		public bool activeSelf { get { return self; } }
		public bool activeInHierarchy
		{
			get { return !destroyed && self && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}
		internal override bool Active { get { return activeInHierarchy; } }

		/// <summary>
		/// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
		/// </summary>
		public void SetActive(bool value) { self = value; }

		public T AddComponent<T>() where T : Component, new() { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type);
			c.owner = this;
			components.Add(c);
			c.Added();
			return c;
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in components) if (type.IsInstanceOfType(c) && c != null) return c;
			return null;
		}

		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : Component
		{
			result.Clear();
			Collect(this, includeInactive, result);
		}

		static void Collect<T>(GameObject go, bool includeInactive, List<T> result) where T : Component
		{
			if (!includeInactive && !go.activeInHierarchy) return;
			foreach (Component c in go.components) if (c is T && c != null) result.Add((T)c);
			foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, result);
		}

		internal override void Destroyed()
		{
			foreach (Component c in components.ToArray()) Destroy(c);
			foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
			if (transform.parent != null) transform.parent.children.Remove(transform);
		}
	}

	public class Component : Object
	{
		internal GameObject owner;
		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		internal override bool Active { get { return owner != null && owner.activeInHierarchy; } }
		internal virtual void Added() { }

		public T GetComponent<T>() where T : Component { return owner.GetComponent<T>(); }

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : Component
		{
			owner.GetComponentsInChildren(includeInactive, result);
		}
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// Changing it calls no OnEnable or OnDisable, unlike Unity.
		/// </summary>
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		internal void Call(string method)
		{
			for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null) { m.Invoke(this, null); return; }
			}
		}

		internal override void Added() { Call("Awake"); }
		internal override void Destroyed() { Call("OnDestroy"); }
	}

	public sealed class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public void SetParent(Transform value, bool worldPositionStays)
		{
			Vector3 world = position;
			Quaternion turn = rotation;
			if (parent != null) parent.children.Remove(this);
			parent = value;
			if (parent != null) parent.children.Add(this);
			// Keeps world position and rotation but not scale, which Unity's SetParent also keeps
			// when worldPositionStays is true.
			if (worldPositionStays) { position = world; rotation = turn; }
		}

		public Vector3 position
		{
			get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
			set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		}

		public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }

		public Vector3 TransformPoint(Vector3 p) { return position + TransformVector(p); }
		public Vector3 TransformVector(Vector3 v) { return rotation * Vector3.Scale(lossyScale, v); }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 local = InverseTransformDirection(p - position), s = lossyScale;
			return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
		}
	}

	public static class Time
	{
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get; private set; }
		/// <summary>
		/// Advanced by the frame's dt like the other clocks, not by wall-clock time as in Unity.
		/// </summary>
		public static float realtimeSinceStartup { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static int frameCount { get; private set; }

		internal static void Advance(float dt)
		{
			frameCount++;
			deltaTime = dt * timeScale;
			time += deltaTime;
			unscaledTime += dt;
			realtimeSinceStartup += dt;
		}
	}

	// Runs one frame as the player loop would: time, Start and Update, LateUpdate, each enabled
	// camera's cull and render callbacks, then OnGUI. The host calls it once per frame.
	public static class PlayerLoop
	{
		public static void RunFrame(float deltaTime)
		{
			Time.Advance(deltaTime);
			foreach (MonoBehaviour b in Running())
				if (!b.started) { b.started = true; b.Call("Start"); }
			foreach (MonoBehaviour b in Running()) b.Call("Update");
			foreach (MonoBehaviour b in Running()) b.Call("LateUpdate");
			foreach (Camera c in Camera.allCameras)
			{
				if (Camera.onPreCull != null) Camera.onPreCull(c);
				if (Camera.onPostRender != null) Camera.onPostRender(c);
			}
			GUI.BeginFrame();
			foreach (MonoBehaviour b in Running()) b.Call("OnGUI");
			Input.EndFrame();
		}

		static IEnumerable<MonoBehaviour> Running()
		{
			foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
				if (b.enabled && b != null) yield return b;
		}
	}

	public static class Application
	{
		/// <summary>
		/// Always true here, where Unity's is false in the editor outside play mode.
		/// </summary>
		public static bool isPlaying { get { return true; } }
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
	}
}
