namespace GroundBlastFx.Contracts
{
	/// <summary>
	/// What the ground effects' renderer is told to draw. The settings page edits one live
	/// instance; a fresh one holds the defaults.
	/// </summary>
	public sealed class RendererSettings
	{
		public int MaxRenderedClusters = 8;
		public bool EnableFlameGroundLight = true;
		/// <summary>Metres; 5000 draws plumes out to 5 km.</summary>
		public float MaxRenderDistanceM = 5000f;
		public bool EnableDust = true;
		public bool EnablePadSteam = true;
		public bool EnableWater = true;
		public bool EnableVacuumEjecta = true;
		public float GlobalIntensity = 1f;
		public float EffectBrightness = 1f;
		public float IgnitionStrength = 1f;
		public bool EnableScorch = true;
	}

	/// <summary>Where one engine's exhaust meets a surface this frame.</summary>
	public struct ImpingementCluster
	{
	}
}
