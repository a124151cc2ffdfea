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
