/*
 * Bundles one blast's plan, layout, settings, event kind, surface flags, physics values and seed
 * into one struct, and declares a surface-probe delegate.
 */
namespace VolumetricExplosionFX.Rendering {
    using VolumetricExplosionFX.Core;
    using UnityEngine;

    internal struct BlastContext {
        internal FxPlan Plan;
        internal BlastLayout Layout;
        internal FxSettings Settings;
        internal EventKind Kind;
        internal bool Ground, Water, Surface, Dome;
        internal float Air;
        internal float DomeRadius, Gravity, ImpactSpeed;
        internal Vector3 Velocity;
        /// <summary>
        /// Nullable, so having no floor value stays distinct from a floor at zero.
        /// </summary>
        internal float? Floor;
        internal float Sunlit;
        internal double GasRate;
        internal bool FloorWet;
        internal bool SplashVolume;
        internal int DebrisBudget;
        internal uint Seed;
    }

    /// <summary>
    /// Returns whether a hit was found, giving its point and normal through out parameters.
    /// </summary>
    internal delegate bool GroundProbe(
        Vector3 local, out Vector3 point, out Vector3 normal);
}
