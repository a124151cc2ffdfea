using System;
using System.Collections.Generic;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>One setting, described rather than drawn.</summary>
    internal sealed class UiRow
    {
        /// <summary>
        /// Kind decides which of the groups below is read.
        /// </summary>
        internal UiRowKind Kind;
        internal string Label;

        /// <summary>What the control would do; empty for none.</summary>
        internal string Hint;

        /// <summary>
        /// Used by toggles.
        /// </summary>
        internal Func<bool> GetBool;
        internal Action<bool> SetBool;

        /// <summary>
        /// Used by sliders. Min, Max and Step are in the units of GetValue.
        /// </summary>
        internal Func<float> GetValue;
        internal Action<float> SetValue;
        internal float Min, Max, Step;
        internal Func<float, string> Format;

        /// <summary>
        /// Used by choices and actions. GetChoice and SetChoice are indexes into Options.
        /// </summary>
        internal string[] Options;
        internal Func<int> GetChoice;
        internal Action<int> SetChoice;

        /// <summary>
        /// Used by action rows.
        /// </summary>
        internal string Button;
        internal Action Click;

        /// <summary>The words under the setting, when they are not a fixed text.</summary>
        internal Func<string> Text;

        /// <summary>Whether the control can be used; a greyed-out row may be shown rather
        /// than removed, so the player can see what is there.</summary>
        internal Func<bool> Available;
    }

    /// <summary>One page of the settings, in the order it is drawn.</summary>
    internal sealed class UiPage
    {
        internal string Title;
        internal readonly List<UiRow> Rows = new List<UiRow>();
    }
}
