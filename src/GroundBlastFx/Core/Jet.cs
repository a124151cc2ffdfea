namespace GroundBlastFx.Core
{
	/// <summary>
	/// The jet quantities the placement reads for one burst.
	/// </summary>
	public struct JetEval
	{
		public float ImpingementRadiusM;
		public float WallJetVelocityMs;
		/// <summary>
		/// Cosine of the mixing cone's half-angle.
		/// </summary>
		public float CosAlpha;
		public float MassFlowKgS;
	}

	/// <summary>
	/// Where a burst sits on a surface, and what that surface is.
	/// </summary>
	public struct JetHit
	{
		/// <summary>
		/// default(JetHit) has Hit false, zero vectors and a null collider, anchor and SiteKey.
		/// </summary>
		public bool Hit;

		/// <summary>
		/// Where the burst landed.
		/// </summary>
		public UnityEngine.Vector3 PointWorld;

		/// <summary>
		/// The surface normal at PointWorld.
		/// </summary>
		public UnityEngine.Vector3 NormalWorld;
		public float DistanceM;

		public Contracts.SurfaceKind Surface;

		/// <summary>
		/// What the hit is attached to, for surfaces that move.
		/// </summary>
		public UnityEngine.Transform AnchorTransform;

		public UnityEngine.Collider Collider;

		public int RingHits;

		/// <summary>
		/// Key naming the surface patch the hit read; null when unknown.
		/// </summary>
		public string SiteKey;
	}
}
