using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Mail
{
    /// <summary>
    /// The searches asked at each mailbox, kept in one setting string.
    ///
    /// <para>
    /// One line per query: the mailbox's store id, a tab, then the query.
    /// </para>
    /// </summary>
    public static class MailSavedSearches
    {
        /// <summary>Recent searches kept per mailbox.</summary>
        public const int RecentKept = 8;

        /// <summary>Every question kept for one mailbox, in stored order.</summary>
        public static IReadOnlyList<string> For(string text, string storeId) =>
            Lines(text).Where(l => string.Equals(l.tab, storeId, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.query).ToList();

        /// <summary>
        /// Case-insensitive, the same as Same, so saving "Budget" finds a stored "budget".
        /// </summary>
        public static bool Contains(string text, string storeId, string query) =>
            For(text, storeId).Contains(query ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Remembers one asking at the top and gives back the setting that remembers it. An asking
        /// already there is moved to the front, not kept twice. Whitespace is not an asking.
        /// </summary>
        public static string Remember(string text, string storeId, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return text ?? string.Empty;

            // Drops the earlier copy of the query first, so it is moved to the front rather than
            // duplicated.
            var lines = Lines(text).Where(l => !Same(l, storeId, query)).ToList();
            lines.Insert(0, (storeId ?? string.Empty, query.Trim()));

            var mine = 0;
            // The counter rises only for this mailbox's lines, so only its lines past the first
            // eight are cut; other mailboxes keep all of theirs.
            return Join(lines.Where(l => !string.Equals(l.tab, storeId, StringComparison.OrdinalIgnoreCase) || ++mine <= RecentKept));
        }

        /// <summary>
        /// Saves the query if it was not, unsaves it if it was.
        /// </summary>
        public static string Toggle(string text, string storeId, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return text ?? string.Empty;

            var lines = Lines(text).ToList();
            // Removing nothing means the query was not saved, so it is added at the end, after the
            // saved ones.
            if (lines.RemoveAll(l => Same(l, storeId, query)) == 0)
                lines.Add((storeId ?? string.Empty, query.Trim()));
            return Join(lines);
        }

        static bool Same((string tab, string query) line, string storeId, string query) =>
            string.Equals(line.tab, storeId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(line.query, query.Trim(), StringComparison.OrdinalIgnoreCase);

        static IEnumerable<(string tab, string query)> Lines(string text)
        {
            foreach (var raw in (text ?? string.Empty).Split('\n'))
            {
                var cut = raw.IndexOf('\t');
                // A line with no tab or an empty store id is skipped, and is lost on the next
                // Join.
                if (cut <= 0) continue;
                var query = raw.Substring(cut + 1).Trim();
                // Trailing \r from Windows line breaks goes with the trim; the store id is kept as
                // written.
                if (query.Length > 0) yield return (raw.Substring(0, cut), query);
            }
        }

        static string Join(IEnumerable<(string tab, string query)> lines) =>
            string.Join("\n", lines.Select(l => l.tab + "\t" + l.query));
    }
}
