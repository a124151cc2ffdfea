using UnityEngine;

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
