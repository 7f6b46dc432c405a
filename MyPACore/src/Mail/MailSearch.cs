using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Mail
{
    /// <summary>
    /// The pure part of searching a mailbox: which folders a query goes to, whether a message
    /// answers it, and which results match best.
    ///
    /// <para>
    /// No Outlook here, and nothing asynchronous either: the folders and rows are already a
    /// snapshot.
    /// </para>
    /// </summary>
    public static class MailSearch
    {
        /// <summary>The most matches a search returns.</summary>
        public const int MaxResults = 300;

        /// <summary>
        /// Which folders a query asks of. A query with no folder named is the user's mail –
        /// every folder but junk and deleted; those are opened by naming them.
        /// </summary>
        public static IReadOnlyList<MailFolderInfo> Choose(IReadOnlyList<MailFolderInfo> folders, MailQuery query)
        {
            if (folders == null) return Array.Empty<MailFolderInfo>();

            // A blank or whitespace folder counts as none named, the same as IsEmpty treats it.
            var named = query?.Folder?.Trim();
            if (!string.IsNullOrEmpty(named))
            {
                // by display name, path, or the folder's short word
                return folders.Where(f => f.Name.IndexOf(named, StringComparison.OrdinalIgnoreCase) >= 0
                    || f.Path.IndexOf(named, StringComparison.OrdinalIgnoreCase) >= 0
                    || ShortName(f).Equals(named, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Junk and Deleted are left out by default but not when named, so in:Junk still
            // reaches them.
            return folders.Where(f => f.Kind != MailFolderKind.Junk && f.Kind != MailFolderKind.Deleted).ToList();
        }

        /// <summary>The short word a query names a folder by.</summary>
        public static string ShortName(MailFolderInfo folder) => folder.Kind switch
        {
            MailFolderKind.Sent => "Sent",
            MailFolderKind.Deleted => "Deleted",
            MailFolderKind.Junk => "Junk",
            _ => folder.Name,
        };

        /// <summary>Whether one message answers a query, the interval in <paramref name="now"/>'s clock.</summary>
        public static bool Matches(MailRow row, MailQuery query, DateTime now)
        {
            // An empty query matches nothing, so an empty box never lists the whole mailbox.
            if (row == null || query == null || query.IsEmpty) return false;

            if (query.HasPerson && !MatchesPerson(row, query)) return false;

            // Null fields join as empty text; each word must occur somewhere in the joined text,
            // not in one field.
            var haystack = string.Join(" ", new[] { row.Subject, row.Preview, row.SenderName, row.To });
            foreach (var word in query.WordList)
                if (haystack.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return false;

            if (query.HasAttachment && !row.HasAttachments) return false;
            if (query.Unread && !row.IsUnread) return false;
            if (query.OnBoard && (!row.IsFlagged || row.IsFlagComplete)) return false;
            if (!string.IsNullOrWhiteSpace(query.Category)
                && !row.Categories.Any(c => c.IndexOf(query.Category.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                return false;

            var (after, before) = query.Range(now);
            // The interval is half-open: a message at exactly the before date is excluded, one at
            // exactly after is included.
            if (after != null && row.When < after.Value) return false;
            if (before != null && row.When >= before.Value) return false;

            return true;
        }

        static bool MatchesPerson(MailRow row, MailQuery query)
        {
            // Addresses match the sender exactly but recipients by substring, since To and Cc hold
            // several names in one string.
            var fromThem = Contains(row.SenderName, query.PersonName)
                || query.PersonAddresses.Any(a => string.Equals(a, row.SenderAddress, StringComparison.OrdinalIgnoreCase));
            var toThem = Contains(row.To, query.PersonName) || Contains(row.Cc, query.PersonName)
                || query.PersonAddresses.Any(a => Contains(row.To, a) || Contains(row.Cc, a));

            return query.PersonRole switch
            {
                MailPersonRole.From => fromThem,
                MailPersonRole.To => toThem,
                _ => fromThem || toThem,
            };
        }

        static bool Contains(string text, string part) =>
            !string.IsNullOrWhiteSpace(part) && !string.IsNullOrEmpty(text)
            && text.IndexOf(part.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The newest <paramref name="take"/> results whose subject holds every wanted word.
        /// Empty when there are no words, or when the results are few enough to read whole.
        /// </summary>
        public static IReadOnlyList<MailRow> TopResults(IReadOnlyList<MailRow> results, MailQuery query, int take = 3)
        {
            var words = query?.WordList ?? Array.Empty<string>();
            // Six results or fewer return no top matches, as the list is short enough to scan.
            if (results == null || words.Count == 0 || results.Count <= 6) return Array.Empty<MailRow>(); // small enough to read

            return results
                .Where(r => words.All(w => (r.Subject ?? string.Empty).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(r => r.When)
                .Take(take)
                .ToList();
        }
    }
}
