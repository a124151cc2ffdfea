using System.IO;
using UnityEngine;

namespace VFXReconfigured
{
	/// <summary>Where this mod's data lives, found from wherever the DLL has been put.</summary>
	// Everything lives under GameData/VolumetricFXReconfigured/, with written data
	// under PluginData/. Every path is asked of this class rather than hardcoded.
	public static class ModPaths
	{
		/// <summary>The install folder's name under GameData.</summary>
		public const string FolderName = "VolumetricFXReconfigured";

		/// <summary>The player-facing product name.</summary>
		public const string DisplayName = "Volumetric FX Reconfigured";

		/// <summary>
		/// Cached on first read; the folder is not looked up again.
		/// </summary>
		private static string modRoot;

		/// <summary>The installed mod folder (GameData/VolumetricFXReconfigured), wherever
		/// that is. Derived from the assembly's own location, falling back to the
		/// default folder when that cannot be found.</summary>
		public static string ModRoot
		{
			get
			{
				if (modRoot != null) return modRoot;
				try
				{
					// .../GameData/VolumetricFXReconfigured/Plugins/VolumetricFXReconfigured.dll -> .../GameData/VolumetricFXReconfigured
					modRoot = Path.GetDirectoryName(Path.GetDirectoryName(
						typeof(ModPaths).Assembly.Location));
				}
				catch (System.Exception) { modRoot = null; }
				// An empty assembly location, a throwing lookup or a folder that does not exist
				// all land on the default path.
				if (string.IsNullOrEmpty(modRoot) || !Directory.Exists(modRoot))
					modRoot = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), FolderName);
				return modRoot;
			}
		}

		/// <summary>Everything this mod writes and reads rather than ships, each kind
		/// of data in its own folder below it.</summary>
		public static string PluginData { get { return Path.Combine(ModRoot, "PluginData"); } }

		/// <summary>Explosion data.</summary>
		public static string ExplosionsData { get { return Path.Combine(PluginData, "Explosions"); } }

		/// <summary>Ground data.</summary>
		public static string GroundData { get { return Path.Combine(PluginData, "Ground"); } }

		/// <summary>The shipped assets.</summary>
		public static string Assets { get { return Path.Combine(ModRoot, "Assets"); } }

		/// <summary>
		/// When true, the mod uses a single toolbar button.
		/// </summary>
		public static readonly bool SingleToolbarButton = true;
	}
}
// ==========================================================================
// GroundBlastFx
// ==========================================================================
namespace GroundBlastFx.Contracts
{
    public interface IGroundBlastFxRenderer
    {
        /// <summary>Whether the backend is available on this install.</summary>
        bool IsAvailable { get; }

        /// <summary>Human readable backend identity for the debug log.</summary>
        string BackendName { get; }

        /// <summary>Pushes the initial settings.</summary>
        void Initialize(RendererSettings settings);

        /// <summary>Re-push settings; cheap.</summary>
        void ApplySettings(RendererSettings settings);

        /// <summary>Hands the renderer this frame's impingement clusters and scorch marks.</summary>
        void Submit(ImpingementCluster[] clusters, int clusterCount, ScorchMark[] marks, int markCount);

        /// <summary>Releases everything the renderer holds.</summary>
        void Shutdown();

        /// <summary>One line for the debug log.</summary>
        string GetDebugInfo();
    }

    /// <summary>
    /// These enums fix their values explicitly, so stored or cast integers keep their meaning if
    /// members are reordered.
    /// </summary>
    public enum MediumKind
    {
        Atmosphere = 0,
        Vacuum = 1,
    }

    public enum QualityLevel
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Ultra = 3,
    }

    /// <summary>
    /// A value type holding a Transform reference: copies share the same anchor, and a destroyed
    /// anchor compares equal to null.
    /// </summary>
    public struct ScorchMark
    {
        public int Id;
        public Vector3 CenterWorld;
        public Vector3 NormalWorld;
        public float RadiusM;
        public float Strength01;
        public SurfaceKind Surface;
        public MediumKind Medium;
        public float AgeS;
        public Transform AnchorTransform;
        public float Soot01;
    }

    public enum SurfaceKind
    {
        Unknown = 0,
        Terrain = 1,
        LaunchPad = 2,
        Structure = 3,
        Water = 4,
        VesselDeck = 5,
    }
}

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
