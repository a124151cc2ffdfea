using System;
using System.Collections.Generic;
using UnityEngine;
using GroundBlastFx.Core;
using VolumetricExplosionFX.Core;
using VolumetricExplosionFX.Rendering;

namespace VFXReconfigured
{
	// What other mods may ask of this one: gravitational lenses, glows, tint
	// spheres, zones of slowed flow, and looks for upcoming explosions.
	public static class EffectsApi
	{
		public const int Version = 3;

		private static int pointIds;

		public static bool Lens(Vector3 position, float radius, float strength,
			float ringRadius, float ringAmp)
		{
			if (LensPass.Material == null || radius <= 0f) return false;
			float s = Mathf.Clamp01(strength);
			// A lens with neither bending nor a ring is not registered.
			if (s < 0.001f && ringAmp < 0.001f) return false;
			// The outer extent covers lens and ring: radius 10 with a ring at 20 gives max(10.5,
			// 26) = 26.
			float halo = Mathf.Max(radius * 1.05f, ringRadius + 0.6f * radius);
			LensPass.Register(new LensPass.Lens
			{
				Position = position,
				Shape = new Vector4(halo, radius, 0.40f * radius * s, 0.13f * radius * s),
				Ring = new Vector4(ringRadius, Mathf.Max(ringAmp, 0f), s, s)
			});
			return true;
		}

		public static bool LensCore(Vector3 position, float radius, float strength,
			float coreShare, float ringRadius, float ringAmp)
		{
			if (LensPass.Material == null || radius <= 0f) return false;
			float s = Mathf.Clamp01(strength);
			if (s < 0.001f && ringAmp < 0.001f) return false;
			float halo = Mathf.Max(radius * 1.05f, ringRadius + 0.6f * radius);
			// The core share is capped at the 0.40 of the third component; Lens uses a fixed 0.13.
			LensPass.Register(new LensPass.Lens
			{
				Position = position,
				Shape = new Vector4(halo, radius, 0.40f * radius * s, Mathf.Clamp(coreShare, 0f, 0.40f) * radius * s),
				Ring = new Vector4(ringRadius, Mathf.Max(ringAmp, 0f), s, s)
			});
			return true;
		}

		public static bool Glow(Vector3 position, float radius, float power, float coreShare,
			Color edge, Color core)
		{
			if (LensPass.GlowMaterial == null || radius <= 0f || power <= 0.003f) return false;
			LensPass.RegisterGlow(new LensPass.Glow
			{
				Position = position,
				Shape = new Vector4(radius, power, Mathf.Clamp01(coreShare), 0f),
				Edge = edge,
				Core = core
			});
			return true;
		}

		// A softly edged tint sphere.
		public static bool TintSphere(Vector3 centre, float radius, Color tint, float strength, Color edge, float edgeStrength) {
			if (LensPass.TintMaterial == null || radius <= 0f) return false;
			LensPass.RegisterTint(new LensPass.Tint {
				Centre = centre, Radius = radius,
				Colour = new Vector4(tint.r, tint.g, tint.b, Mathf.Clamp01(strength)),
				Edge = new Vector4(edge.r, edge.g, edge.b, Mathf.Max(0f, edgeStrength)),
			});
			return true;
		}

		// A region of slowed flow for this mod's simulation. Zones are kept for the
		// frame they were registered in.
		public static void TimeScale(Vector3 centre, float radius, float scale) {
			// The first registration in a new frame drops every zone of earlier frames.
			if (Time.frameCount != zoneFrame) { zones.Clear(); zoneFrame = Time.frameCount; }
			zones.Add(new Zone { Centre = centre, Radius = Mathf.Max(radius, 0f), Scale = Mathf.Clamp01(scale) });
		}

		// The slowest zone containing a point, 1 when none does. Zones registered during
		// a frame are read by the clones' updates later that same frame.
		internal static float ScaleAt(Vector3 at) {
			// Zones from the current or the previous frame still apply; older ones never do.
			if (Time.frameCount - zoneFrame > 1) return 1f;
			float s = 1f;
			// Where zones overlap the smallest scale wins; a zero radius matches only its exact
			// centre.
			foreach (Zone z in zones)
				if ((at - z.Centre).sqrMagnitude <= z.Radius * z.Radius && z.Scale < s) s = z.Scale;
			return s;
		}

// Look-tagged blasts. Two sources name what a burst looks like: a part that is
// tagged before it is destroyed, and a point tagged for a short while.
		/// <summary>Tags a part so an explosion there looks like <paramref name="look"/>;
		/// null or empty clears the tag.</summary>
		public static void SetPartLook(Part part, string look)
		{
			if (part == null) return;
			int id = part.GetInstanceID();
			if (string.IsNullOrEmpty(look)) { tags.Remove(id); return; }
			tags[id] = new Tag { Part = part, Look = look.ToLowerInvariant(),
				Where = part.transform.position };
		}

		/// <summary>
		/// Tags a point so an explosion within <paramref name="within"/> metres of it
		/// during the next <paramref name="seconds"/> seconds takes the look.
		/// </summary>
		public static void SetLookAt(Vector3 position, float within, string look, float seconds)
		{
			if (string.IsNullOrEmpty(look)) return;
			int id = --pointIds; // negative, cannot collide with a part's instance ID
			// Refresh drops a tag 5 s after DiedAt, so back-dating by 5 s less the lifetime
			// expires it after that lifetime: seconds = 2 gives DiedAt = now - 3, gone 2 s from
			// now.
			tags[id] = new Tag { Part = null, Look = look.ToLowerInvariant(), Where = position,
				Within = Mathf.Max(within, 1f), DiedAt = Time.time - 5f + Mathf.Clamp(seconds, 0.1f, 5f) };
		}

		internal static string LookOf(Part part)
		{
			if (part == null) return null;
			Tag t;
			return tags.TryGetValue(part.GetInstanceID(), out t) ? t.Look : null;
		}

		internal static void PartDied(Part part, Vector3 where)
		{
			Tag t;
			if (part == null || !tags.TryGetValue(part.GetInstanceID(), out t)) return;
			t.Where = where;
			t.DiedAt = Time.time;
		}

		/// <summary>The look of the nearest tag that has died or was placed at a
		/// point, or null.</summary>
		internal static string LookNear(Vector3 position, float within)
		{
			string look = null;
			// The nearest tag in its reach wins: a part tag within `within` metres, a point tag
			// within its own radius, whatever the order they are enumerated in.
			float best = float.MaxValue;
			foreach (Tag t in tags.Values)
			{
				if (t.Part != null && t.DiedAt < 0) continue; // a part that has not died yet
				float d = ((t.Part != null ? t.Part.transform.position : t.Where) - position).sqrMagnitude;
				if (t.Within > 0 && d > t.Within * t.Within) continue; // placed at a point: its own radius
				if (t.Within <= 0 && d > within * within) continue;    // otherwise within metres
				if (d > best) continue;                                // the nearest hit wins
				best = d;
				look = t.Look;
			}
			return look;
		}

		/// <summary>Follows live parts, stamps tags whose part is gone, and drops
		/// tags five seconds after their part died or their point was placed to
		/// expire.</summary>
		internal static void Refresh()
		{
			if (tags.Count == 0) return;
			stale.Clear();
			double t = Time.time;
			foreach (KeyValuePair<int, Tag> kv in tags)
			{
				Tag tag = kv.Value;
				// A destroyed part compares equal to null under Unity, so its tag falls through.
				if (tag.Part != null) { tag.Where = tag.Part.transform.position; continue; }
				// A part gone without a PartDied call is stamped here, starting its five seconds.
				if (tag.DiedAt < 0) { tag.DiedAt = t; continue; }
				if (t - tag.DiedAt > 5) stale.Add(kv.Key);
			}
			foreach (int id in stale) tags.Remove(id);
		}

		/// <summary>Follows the floating origin.</summary>
		internal static void Shift(Vector3 by)
		{
			// Live parts are re-read from their transform in Refresh, so only tags without one
			// shift.
			foreach (Tag tag in tags.Values)
				if (tag.Part == null) tag.Where -= by;
		}

		/// <summary>Drops a part's tag.</summary>
		internal static void Forget(Part part)
		{
			if (part != null) tags.Remove(part.GetInstanceID());
		}

		internal static void Clear()
		{
			tags.Clear();
		}

		private static readonly List<Zone> zones = new List<Zone>();
		private static int zoneFrame = -1;

		private static readonly Dictionary<int, Tag> tags = new Dictionary<int, Tag>();
		private static readonly List<int> stale = new List<int>();
		private struct Zone { public Vector3 Centre; public float Radius, Scale; }

		private sealed class Tag
		{
			public Part Part;
			public string Look;
			public Vector3 Where;
			public double DiedAt = -1;
			public float Within = -1; // >=0: a point's confidence radius
		}
	}
}
