using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>One icon on a phrase mark's line: a fixed glyph and the action it performs for the guest on that mark.</summary>
    internal sealed class PhraseMarkButton
    {
        public string Glyph { get; }
        public string Tooltip { get; }
        public Action Click { get; }
        public PhraseMarkButton(string glyph, string tooltip, Action click)
        {
            Glyph = glyph;
            Tooltip = tooltip;
            Click = click;
        }
    }

    /// <summary>One span of a request the guest is expected to edit: where it starts and how long it is.</summary>
    internal sealed class PhraseMark
    {
        /// <summary>
        /// Start and Length count characters in the request text; nothing here checks that they
        /// stay inside it.
        /// </summary>
        public int Start { get; set; }
        public int Length { get; set; }
        public string Tooltip { get; set; }

        /// <summary>
        /// The icons on this mark's line.
        /// </summary>
        public IList<PhraseMarkButton> Buttons { get; } = new List<PhraseMarkButton>();
        public PhraseMarkKind Kind { get; set; }
    }
}
