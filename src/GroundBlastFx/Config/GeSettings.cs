using System;
using System.Collections.Generic;
using GroundBlastFx.Contracts;
using UnityEngine;

namespace GroundBlastFx.Config
{
	/// <summary>The ground effects' live settings, and the word that they changed.</summary>
	public static class GeSettings
	{
		public static RendererSettings Renderer { get; internal set; } = new RendererSettings();

		/// <summary>Whether scorch marks are saved with the game.</summary>
		public static bool PersistentMarks { get; set; } = true;

		/// <summary>Raised once for every change, after it is applied.</summary>
		public static event Action Changed;

		public static void NotifyChanged()
		{
			if (Changed != null) Changed();
		}

		/// <summary>Holds the visual tuning inside its bounds, then tells the listeners.</summary>
		public static void ApplyChanged()
		{
			Renderer.EffectBrightness = VisualTuning.Brightness(Renderer.EffectBrightness);
			Renderer.IgnitionStrength = VisualTuning.IgnitionStrength(Renderer.IgnitionStrength);
			NotifyChanged();
		}

		/// <summary>Brightness and ignition strength back to their defaults.</summary>
		public static void ResetVisualTuning()
		{
			RendererSettings fresh = new RendererSettings();
			Renderer.EffectBrightness = fresh.EffectBrightness;
			Renderer.IgnitionStrength = fresh.IgnitionStrength;
		}
	}

	/// <summary>
	/// Maps the tuning sliders onto what is stored: held in range and snapped to the 0.05 step,
	/// so 1.62 stores 1.5 and 0.93 stores 0.95.
	/// </summary>
	public static class VisualTuning
	{
		public static float Brightness(float value) { return Snap(value, 0.5f, 1.5f); }

		public static float IgnitionStrength(float value) { return Snap(value, 0f, 2f); }

		static float Snap(float value, float min, float max)
		{
			return Mathf.Clamp((float)Math.Round(value / 0.05f) * 0.05f, min, max);
		}
	}

	/// <summary>
	/// The ground effects' game addon: it lives for the flight scene and holds the scorch
	/// marks engines leave. Its renderer is not part of these files.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class GroundBlastFxAddon : MonoBehaviour
	{
		public static GroundBlastFxAddon Instance { get; private set; }

		internal readonly List<ScorchMark> Marks = new List<ScorchMark>();

		void Awake() { Instance = this; }

		void OnDestroy() { if (Instance == this) Instance = null; }

		public void ClearScorchMarks() { Marks.Clear(); }
	}
}
