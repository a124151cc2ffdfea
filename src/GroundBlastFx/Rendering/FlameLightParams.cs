using UnityEngine;

namespace GroundBlastFx.Rendering
{
	/// <summary>
	/// What a renderer wants lit on the terrain this event.
	/// </summary>
	public struct FlameLightParams
	{
		/// <summary>
		/// default(FlameLightParams) is disabled, with zero intensity and range.
		/// </summary>
		public bool  Enabled;
		public Vector3 Position;
		public Color Color;
		public float Intensity;
		public float Range;
	}
}
