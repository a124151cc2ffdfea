namespace GroundBlastFx.Model
{
	/// <summary>
	/// 6 has no name; casting 6 gives an unnamed value that a switch falls past.
	/// </summary>
	public enum DemoKind
	{
		None = 0,
		S1Landing = 1,
		S2Barge = 2,
		S3PadLaunch = 3,
		S4Stress33 = 4,
		S5Moon = 5,
		S7Water = 7,
	}

	public enum DemoPropellant
	{
		Kerolox = 0,
		Methalox = 1,
		Hypergolic = 2,
	}

	/// <summary>
	/// default(DemoState) has the engines off at zero throttle.
	/// </summary>
	public struct DemoState
	{
		public bool EnginesOn;
		public float StandoffM;
		public float Throttle01;
		public float LateralOffsetM;
	}

	/// <summary>
	/// Numbering differs from SurfaceKind (Water is 3 here, 4 there), so convert by name or switch,
	/// never by cast.
	/// </summary>
	public enum DemoSurface
	{
		Real = 0,
		Terrain = 1,
		LaunchPad = 2,
		Water = 3,
		VesselDeck = 4,
	}

	/// <summary>
	/// What the engines say. No altitude, no planet, no surface.
	/// </summary>
	public struct JetInput
	{
		public float ThrustN;
		public float ExhaustVelocityMs;
		public float ExitRadiusM;
		public float StandoffM;
		public float CosAlpha;
		public float AmbientPressurePa;
	}

	/// <summary>
	/// The jet model for one instant: derived quantities only.
	/// </summary>
	public struct JetImpingement
	{
		public float ExhaustVelocityMs;
		public float MassFlowKgS;
		public float HalfAngleRad;            // of the mixing cone
		public float ImpingementRadiusM;      // where the cone meets the ground
		public float ImpingementPressurePa;
		public float WallJetVelocityMs;
		public float ActivationHeightM;
		public float ActivationFade01;
	}
}
