using System.Text;

namespace MyPA
{
    /// <summary>
    /// Turns Outlook's Preview, tags included, into the plain text of a message.
    ///
    /// Only ever used as a fallback, for a message whose body is not read as HTML; it cannot get back what
    /// it throws away.
    /// </summary>
    public static class SweepPreviewText
    {
        // The longest tag this has to recognize as a tag — a FONT with several attributes. Anything with more
        // between the brackets is not one, and is left as it stands.
        private const int LongestTag = 200;

        /// <summary>Strips tags, decodes entities and collapses whitespace.</summary>
        public static string Clean(string preview)
        {
            // Null or whitespace-only input gives an empty string, never null.
            if (string.IsNullOrWhiteSpace(preview)) return string.Empty;

            // Tags are stripped before decoding, so an encoded "&lt;b&gt;" cannot become a tag
            // that is then removed as markup.
            string stripped = DecodeEntities(StripTags(preview));

            var sb = new StringBuilder(stripped.Length);
            bool pendingSpace = false;
            foreach (char c in stripped)
            {
                if (c == '<' || c == '>') continue; // a stray bracket is markup, never content
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // Leading whitespace is dropped and a run collapses to one space; trailing
                    // whitespace never emits a space.
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each tag with a space.
        ///
        /// A tag is only treated as one when a closing bracket follows within <see cref="LongestTag"/>
        /// characters. Without that, a trailing <c>2 &lt; 3</c> would swallow everything after it.
        /// </summary>
        private static string StripTags(string value)
        {
            if (value.IndexOf('<') < 0) return value;

            var kept = new StringBuilder(value.Length);
            int index = 0;
            while (index < value.Length)
            {
                int open = value.IndexOf('<', index);
                if (open < 0)
                {
                    kept.Append(value, index, value.Length - index);
                    break;
                }

                int close = value.IndexOf('>', open + 1);
                // Example: "a < b" with no '>' keeps "a <" and resumes after the bracket; a '>'
                // 201 characters away likewise does not form a tag.
                if (close < 0 || close - open > LongestTag)
                {
                    // Not a tag: keep the bracket and carry on, so an unmatched stray '<' does not swallow the
                    // rest of the preview.
                    kept.Append(value, index, open - index + 1);
                    index = open + 1;
                    continue;
                }

                // A tag becomes a space so words on either side, as in "a<br>b", stay apart.
                kept.Append(value, index, open - index);
                kept.Append(' ');
                index = close + 1;
            }
            return kept.ToString();
        }

        /// <summary>
        /// Turns the common entities back into characters, after the tags are gone. <c>&amp;lt;</c> and
        /// <c>&amp;gt;</c> are dropped, since angle brackets are treated as markup. Other numeric entities
        /// are not handled.
        /// </summary>
        private static string DecodeEntities(string value)
        {
            if (value.IndexOf('&') < 0) return value;
            return value
                .Replace("&nbsp;", " ")
                .Replace("&#160;", " ")
                .Replace("&lt;", string.Empty)
                .Replace("&gt;", string.Empty)
                .Replace("&quot;", "\"")
                .Replace("&#39;", "'")
                .Replace("&apos;", "'")
                .Replace("&amp;", "&");
        }
    }
}
