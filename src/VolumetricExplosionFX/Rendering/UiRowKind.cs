/*
 * Lists the six UI row kinds, from section headings to info rows.
 */
namespace VolumetricExplosionFX.Rendering {
    using UnityEngine;
    using VolumetricExplosionFX.Core;

    internal enum UiRowKind {
        Section,
        Toggle,
        Slider,
        Choice,
        Action,
        Info
    }
}
