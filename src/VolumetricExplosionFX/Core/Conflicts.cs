/*
 * Looks for other explosion-effect mods among loaded assembly names and installed folder names,
 * and returns a display text for the first known one it finds, or null when none is present.
 */
using System;
using System.Collections.Generic;

namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Detects another explosion-effects mod installed alongside this one.
    /// </summary>
    public static class Conflicts
    {
        /// <summary>
        /// Each row pairs a name to match with the text returned for it; rows are checked top to
        /// bottom, so an earlier row wins when several match.
        /// </summary>
        private static readonly string[,] Known = new string[,]
        {
            { "VolumetricExplosions", "Volumetric Explosions" },
            { "VolumetricExplosionFX", "Volumetric Explosion FX (VFX Reconfigured replaces it)" },
            { "GroundBlastFx", "Volumetric Ground FX (VFX Reconfigured replaces it)" },
            { "Volumetric Ground FX", "Volumetric Ground FX (VFX Reconfigured replaces it)" }
        };

        /// <summary>Returns the offending mod's name, or null if clear.</summary>
        public static string Find(IEnumerable<string> assemblies, IEnumerable<string> folders)
        {
            // Both sources are merged into one case-insensitive set; null sequences count as empty
            // and null entries are skipped.
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (assemblies != null)
            {
                foreach (string a in assemblies)
                {
                    if (a != null)
                    {
                        have.Add(a);
                    }
                }
            }
            if (folders != null)
            {
                foreach (string f in folders)
                {
                    if (f != null)
                    {
                        have.Add(f);
                    }
                }
            }
            // Stops at the first known name present in the set; reaching the end means no
            // conflict.
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                if (have.Contains(Known[i, 0]))
                {
                    return Known[i, 1];
                }
            }
            return null;
        }
    }
}
