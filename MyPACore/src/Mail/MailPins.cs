/*
 * Reads and rewrites the pinned-folder text, a list of store and folder id pairs, one pair to a
 * line. For and IsPinned only read it; Toggle returns new text for the caller to store, so nothing
 * here holds state. Every id comparison ignores case.
 */
namespace MyPA.Mail
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The Mail surface's folder pins.
    ///
    /// A pin is a store and a folder kept as a pair, separated by a tab (never
    /// part of either an entry id or a store id, unlike ';') and one pair to a
    /// line.  The store rides along because an id without its store reads
    /// nothing.  Lines that do not parse as a pair are ignored.
    /// </summary>
    public static class MailPins
    {
        private const char Separator = '\t';

        /// <summary>
        /// The folder ids pinned under a store, pairs of other stores ignored.
        /// </summary>
        public static IReadOnlyList<string> For(string text, string storeId)
        {
            return Parse(text).Where(p => string.Equals(p.Store, storeId, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Folder).ToList();
        }

        public static bool IsPinned(string text, string storeId, string folderEntryId)
        {
            return For(text, storeId).Contains(folderEntryId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pin the pair if it is not pinned, unpin it if it is, and return the
        /// value to store: pairs in the order they were pinned.
        /// </summary>
        public static string Toggle(string text, string storeId, string folderEntryId)
        {
            // Without both ids the text comes back unchanged; otherwise the result is rebuilt from
            // the parsed pairs, so lines that did not parse are dropped and every line break
            // becomes "\n".
            if (string.IsNullOrEmpty(storeId) || string.IsNullOrEmpty(folderEntryId)) return text ?? string.Empty;

            List<(string Store, string Folder)> pairs = Parse(text).ToList();
            int at = pairs.FindIndex(p => string.Equals(p.Store, storeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Folder, folderEntryId, StringComparison.OrdinalIgnoreCase));
            // Pinning appends, which keeps pins in the order they were made; unpinning removes the
            // matching pair where it stands.
            if (at >= 0) pairs.RemoveAt(at);
            else pairs.Add((storeId, folderEntryId));

            return string.Join("\n", pairs.Select(p => p.Store + Separator + p.Folder));
        }

        private static IEnumerable<(string Store, string Folder)> Parse(string text)
        {
            // Splitting on both '\r' and '\n' and removing empties reads "\r\n" text the same as
            // "\n" text.
            foreach (string line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] cells = line.Split(Separator);
                // A line with no tab, more than one tab, or an empty side is skipped: "s1\tf1"
                // parses, while "s1\tf1\tx" and "\tf1" do not.
                if (cells.Length == 2 && cells[0].Length > 0 && cells[1].Length > 0) yield return (cells[0], cells[1]);
            }
        }
    }
}
