using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Mail
{
    /// <summary>
    /// One structured mailbox search: free words beside a person, a when, and field facts.
    /// Built from the search box's token text – see <see cref="MailQueryParser"/>.
    /// </summary>
    public sealed class MailQuery
    {
        /// <summary>Free words every match contains (the box's text that is not a token).</summary>
        public string Words { get; set; } = string.Empty;

        /// <summary>Mail to or with this human, by display name.</summary>
        public string PersonName { get; set; }

        /// <summary>Mail to or with these addresses, as typed.</summary>
        public IReadOnlyList<string> PersonAddresses { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Only From and To narrow the match; any other role matches mail from or to the person.
        /// </summary>
        public MailPersonRole PersonRole { get; set; }

        public bool HasAttachment { get; set; }
        public bool Unread { get; set; }

        /// <summary>Wants the flagged mail that is not yet done.</summary>
        public bool OnBoard { get; set; }

        /// <summary>A category name, as Outlook words it.</summary>
        public string Category { get; set; }

        /// <summary>A folder by name; null or empty = the user's mail (no Junk, no Deleted).</summary>
        public string Folder { get; set; }

        /// <summary>
        /// Any leaves the interval to After and Before only; the other values set a start relative
        /// to the clock passed to Range.
        /// </summary>
        public MailWhen When { get; set; }
        public DateTime? After { get; set; }
        public DateTime? Before { get; set; }

        /// <summary>
        /// An address alone counts as a person even with no name, which Format then writes out from
        /// the first address.
        /// </summary>
        public bool HasPerson => !string.IsNullOrWhiteSpace(PersonName) || PersonAddresses.Count > 0;

        /// <summary>Whether anything was asked at all.</summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Words) && !HasPerson
            && !HasAttachment && !Unread && !OnBoard
            && string.IsNullOrWhiteSpace(Category) && string.IsNullOrWhiteSpace(Folder)
            && When == MailWhen.Any && After == null && Before == null;

        /// <summary>The free words, split on spaces and tabs.</summary>
        public IReadOnlyList<string> WordList =>
            (Words ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// The [after, before) interval a query asks of, whether named in dates or in the when
        /// word. Where both the after date and the when word give a start, the later one wins.
        /// </summary>
        public (DateTime? after, DateTime? before) Range(DateTime now)
        {
            // Dates lose their time of day, so before:2024-03-10 excludes all of that day and
            // after: includes all of its day.
            var after = After?.Date;
            var before = Before?.Date;

            // Monday-based week start: Sunday is 0, so (0 + 6) % 7 = 6 steps back to the Monday; a
            // Wednesday gives (3 + 6) % 7 = 2.
            DateTime? perWord = When switch
            {
                MailWhen.Today => now.Date,
                MailWhen.ThisWeek => now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)), // Monday
                MailWhen.ThisMonth => new DateTime(now.Year, now.Month, 1),
                MailWhen.ThisYear => new DateTime(now.Year, 1, 1),
                _ => null,
            };
            // Only raises the start, so a when word never widens an explicit after date.
            // after:2024-01-05 with when:month read in mid-January keeps the 5th.
            if (perWord != null && (after == null || perWord > after))
                after = perWord;

            return (after, before);
        }

        /// <summary>
        /// Shallow copy: PersonAddresses is shared with the original, so swap the list rather than
        /// change it in place.
        /// </summary>
        public MailQuery Clone() => (MailQuery)MemberwiseClone();
    }
}
