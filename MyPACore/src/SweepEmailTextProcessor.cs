/*
 * Reduces an email body to the lower-cased text of the message above any quoted or forwarded part.
 * Cleanse normalizes line endings, takes the leading lines from ExtractConversationHeadLines, then
 * replaces URLs, addresses and numbers with tokens line by line, strips angle brackets, drops
 * blank lines, collapses whitespace and lower-cases the result. StripUrls is a separate entry
 * point that deletes links instead of tokenizing them. All shared state is static, read-only
 * regexes and arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MyPA
{
    internal static class SweepEmailTextProcessor
    {
        /// <summary>
        /// Indicators that typically start the quoted portion of a message.
        /// </summary>
        internal static readonly string[] ConversationHeaderIndicators =
        {
            "from:",
            "to:",
            "sent:",
            "subject:",
            "cc:",
            "date:"
        };

        /// <summary>
        /// Boundary markers for a forwarded or quoted conversation. Everything from such a
        /// marker on is inherited context rather than the message the user actually wrote.
        /// </summary>
        internal static readonly string[] ConversationBoundaryIndicators =
        {
            "-----original message-----",
            "----- forwarded message -----",
            "begin forwarded message",
            "forwarded message",
            "original message"
        };

        /// <summary>
        /// Every test compares against a lower-cased line, so both indicator lists are lower-cased
        /// once here; an entry written with capitals would otherwise never match.
        /// </summary>
        private static readonly string[] ConversationHeaderIndicatorsLower = ConversationHeaderIndicators
            .Select(indicator => indicator.ToLowerInvariant())
            .ToArray();

        private static readonly string[] ConversationBoundaryIndicatorsLower = ConversationBoundaryIndicators
            .Select(indicator => indicator.ToLowerInvariant())
            .ToArray();

        /// <summary>
        /// Matches an attribution line that starts with "on" and a date: a word then a day number,
        /// a day number then a word and year, a slash or dash numeric date, or a year-month-day
        /// date; the trailing .* accepts the rest of the line.
        /// </summary>
        private static readonly Regex OnDateHeaderRegex = new Regex(
            "^on\\s+(?:\\w{3,9},?\\s+\\d{1,2}(?:st|nd|rd|th)?(?:,\\s*\\d{2,4})?|\\d{1,2}(?:st|nd|rd|th)?\\s+\\w{3,9}\\s+\\d{2,4}|\\d{1,2}[/-]\\d{1,2}(?:[/-]\\d{2,4})?|\\d{4}-\\d{1,2}-\\d{1,2}).*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A link runs to the next whitespace, so a full stop or comma directly after it is taken
        /// with it.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"((http|https|ftp|mailto):\/\/[^\s]+)|(www\.[^\s]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Email addresses become a single token. The look-arounds leave an address that is
        // glued to further word characters or '@' untouched.
        private static readonly Regex EmailRegex = new Regex(
            @"(?<![\w@])(?:[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,})(?![\w@])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches an integer with at most one decimal part. The look-arounds skip digits glued to
        /// letters, digits or underscores, so "v2" stays. "1,000,000" gives the match "1,000" and
        /// then "000", becoming "__NUMBER__,__NUMBER__".
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(
            @"(?<![\w])\d+(?:[.,]\d+)?(?![\w])",
            RegexOptions.Compiled);

        public static string Cleanse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string normalized = NormalizeLineEndings(text);
            // If a stop marker is the first non-blank line, every collected line is blank and gets
            // trimmed, so the result is empty.
            List<string> lines = ExtractConversationHeadLines(normalized);
            if (lines.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(normalized.Length);
            // The limit counts only lines that survive cleansing, so blank lines do not use it up.
            int maxLines = Math.Min(100, lines.Count);
            int processed = 0;
            bool firstAppended = false;

            for (int i = 0; i < lines.Count && processed < maxLines; i++)
            {
                string cleansedLine = ReplaceSpecialTokens(lines[i]);
                cleansedLine = CollapseSpaces(cleansedLine);
                // A line that held only spaces or angle brackets is dropped here, so no blank
                // lines reach the output.
                if (string.IsNullOrEmpty(cleansedLine))
                {
                    continue;
                }

                if (firstAppended)
                {
                    sb.Append('\n');
                }

                sb.Append(cleansedLine);
                processed++;
                firstAppended = true;
            }

            // Lines are already trimmed and single-spaced, so this pass mostly trims the joined
            // text. Lower-casing comes last, so the tokens read "__url__", "__email__" and
            // "__number__".
            string cleaned = CollapseWhitespace(sb.ToString());
            return cleaned.ToLowerInvariant();
        }

        /// <summary>
        /// Null, empty or whitespace-only input is returned unchanged, not converted to an empty
        /// string.
        /// </summary>
        public static string StripUrls(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return UrlRegex.Replace(text, string.Empty);
        }

        public static List<string> ExtractConversationHeadLines(string text)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return lines;
            }

            string[] raw = text.Split(new[] { '\n' });
            // Counts the run of blank lines just before the current line; each kept non-blank line
            // resets it to zero.
            int consecutiveHeaderLines = 0;

            for (int i = 0; i < raw.Length; i++)
            {
                string original = raw[i];
                string trimmed = original.Trim();

                if (string.IsNullOrEmpty(trimmed))
                {
                    consecutiveHeaderLines++;
                    lines.Add(string.Empty);
                    continue;
                }

                string lower = trimmed.ToLowerInvariant();
                // Stops at a boundary phrase anywhere in the line, even one mentioned in ordinary
                // prose; at an "On <date>" line or header-style line after two or more blank
                // lines; or at a From: line directly followed by Sent:. For "Thanks\n\n\nFrom: A"
                // the From: line follows two blanks, so only "Thanks" is kept.
                bool stopHere =
                    ConversationBoundaryIndicatorsLower.Any(indicator => lower.Contains(indicator)) ||
                    (OnDateHeaderRegex.IsMatch(trimmed) && consecutiveHeaderLines >= 2) ||
                    (lower.StartsWith("from:") && i + 1 < raw.Length && raw[i + 1].Trim().ToLowerInvariant().StartsWith("sent:")) ||
                    (consecutiveHeaderLines >= 2 && ConversationHeaderIndicatorsLower.Any(indicator => lower.StartsWith(indicator)));

                if (stopHere)
                {
                    break;
                }

                consecutiveHeaderLines = 0;
                lines.Add(original);
            }

            // Blank entries gathered just before the stop are trimmed from the end; inner blank
            // entries stay.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (!string.IsNullOrEmpty(lines[i]))
                {
                    break;
                }

                lines.RemoveAt(i);
            }

            return lines;
        }

        private static string NormalizeLineEndings(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// URLs are tokenized first so their digits and at-signs are not matched again, and
        /// addresses before numbers so digits inside an address stay in the single token.
        /// </summary>
        private static string ReplaceSpecialTokens(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            string result = UrlRegex.Replace(input, "__URL__");
            result = EmailRegex.Replace(result, "__EMAIL__");
            result = NumberRegex.Replace(result, "__NUMBER__");
            result = StripAngleBrackets(result);
            return result;
        }

        private static string StripAngleBrackets(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(input.Length);
            foreach (char ch in input)
            {
                switch (ch)
                {
                    case '<':
                    case '>':
                        // Citation brackets are formatting only after URL/email tokenization.
                        continue;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only spaces and tabs count here; other whitespace characters pass through unchanged.
        /// </summary>
        private static string CollapseSpaces(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(input.Length);
            bool lastWasSpace = false;
            foreach (char ch in input)
            {
                if (ch == ' ' || ch == '\t')
                {
                    if (!lastWasSpace)
                    {
                        sb.Append(' ');
                        lastWasSpace = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    lastWasSpace = false;
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Collapses runs of spaces and runs of line breaks and removes a space just before a line
        /// break; only ' ' and '\n' are treated as whitespace.
        /// </summary>
        private static string CollapseWhitespace(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(input.Length);
            bool lastWasSpace = false;
            bool lastWasLineBreak = false;

            foreach (char ch in input)
            {
                if (ch == ' ')
                {
                    if (!lastWasSpace)
                    {
                        sb.Append(' ');
                        lastWasSpace = true;
                    }
                }
                else if (ch == '\n')
                {
                    if (!lastWasLineBreak)
                    {
                        if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
                        {
                            sb.Length--;
                        }

                        sb.Append('\n');
                        lastWasLineBreak = true;
                        lastWasSpace = false;
                    }
                }
                else
                {
                    sb.Append(ch);
                    lastWasSpace = false;
                    lastWasLineBreak = false;
                }
            }

            return sb.ToString().Trim();
        }
    }
}
