using System;
using System.Collections.Generic;
using System.Globalization;

namespace VolumetricExplosionFX.Rendering
{
    /// <summary>The settings page as data: its pages, and what its buttons do.</summary>
    internal sealed class UiModel
    {
        internal string Title;
        /// <summary>The caption of the button that restores the defaults.</summary>
        internal string Reset;
        internal Action Close;
        internal Action ResetAll;
        internal Action Changed;
        internal Func<string> Status;
        internal readonly List<UiPage> Pages = new List<UiPage>();
    }

    /// <summary>Text in the player's language, from a table of key to text.</summary>
    internal sealed class UiText
    {
        private readonly IDictionary<string, string> table;

        internal UiText(string language, IDictionary<string, string> table)
        {
            this.table = table;
            try { Culture = CultureInfo.GetCultureInfo(language); }
            catch (CultureNotFoundException) { Culture = CultureInfo.InvariantCulture; }
        }

        /// <summary>How numbers are written: "de-de" writes 1.5 as "1,5".</summary>
        internal IFormatProvider Culture { get; private set; }

        /// <summary>The table's text for the key, or the fallback when it has none.</summary>
        internal string Get(string key, string fallback)
        {
            string text;
            return table != null && table.TryGetValue(key, out text) ? text : fallback;
        }

        internal string Format(string key, string fallback, object arg) => string.Format(Culture, Get(key, fallback), arg);
    }
}
