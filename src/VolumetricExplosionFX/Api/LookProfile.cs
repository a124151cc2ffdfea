using VolumetricExplosionFX.Core;

namespace VolumetricExplosionFX.Api
{
    /// <summary>
    /// Which look a burst is drawn with. Modern looks run the chemistry, the splash, the
    /// smoke styles and the aftermath; a classic look keeps the plain picture.
    /// </summary>
    public sealed class LookProfile
    {
        public LookKind Kind;
        public bool Modern;

        /// <summary>The modern look of a kind.</summary>
        public static LookProfile Default(LookKind kind) => new LookProfile { Kind = kind, Modern = true };
    }
}
