using System;
using System.Text;

namespace MyPA.Planning
{
    /// <summary>
    /// One message in a thread, taken from a row of Outlook's conversation listing.
    ///
    /// A value class on purpose: the rows it is read from are COM objects that have to be opened and released one at a time
    /// while the conversation is still being built, so everything the panel needs is copied out into here.
    /// </summary>
    public sealed class ConversationMessage
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }

        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }

        /// <summary>When the message arrived, else when it was sent, else when a draft was last saved.</summary>
        public DateTime SentAt { get; set; }
        public bool IsUnread { get; set; }
        public bool HasAttachments { get; set; }
        public bool IsFlagged { get; set; }
        public bool IsFromMe { get; set; }
        public bool IsDraft { get; set; }

        /// <summary>The display name of the folder the message is in.</summary>
        public string FolderName { get; set; }

        /// <summary>The opening words of the message, for a preview that does not have to open the item.</summary>
        public string Snippet { get; set; }

        public bool IsLinked { get; set; }
    }

    /// <summary>
    /// The few rules the conversation panel follows about a thread, kept apart from the COM reading so they can be
    /// tested without an Outlook session.
    /// </summary>
    public static class ConversationText
    {
        public const int SnippetLength = 160;

        /// <summary>
        /// The prefixes that mark a message as a reply or a forward, across the languages Outlook localises them into.
        ///
        /// A message that is neither is the one that started or renamed the conversation, which is why this is how a thread
        /// is told apart from one repeated subject.
        /// </summary>
        private static readonly string[] ReplyPrefixes =
        {
            "re:", "fw:", "fwd:",
            "aw:", "wg:",
            "tr:", "rv:",
            "sv:", "vs:",
            "antw:", "doorst:", "res:", "enc:",
        };

        /// <summary>
        /// Where a message's own text gives way to text quoted from earlier in the thread.
        ///
        /// Cut at the first of any of these rather than only at a recognised reply header, because clients quote in more
        /// ways than one: Outlook's separator, Gmail's "On ... wrote:", a bare header block.
        /// </summary>
        private static readonly string[] QuoteMarkers =
        {
            "-----Original Message-----",
            "-----Original Appointment-----",
            "\r\nFrom:", "\nFrom:",
            "\r\n________________________________",
            "\n________________________________",
            "\r\nOn ", "\nOn ",
            "\r\nSent from ", "\nSent from ",
        };

        public static bool IsReplyOrForward(string subject)
        {
            // Only leading whitespace is skipped, so " RE: x" counts as a reply.
            var value = (subject ?? string.Empty).TrimStart();
            foreach (var prefix in ReplyPrefixes)
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The subject with its reply and forward prefixes removed, and no matter how many stacked on.</summary>
        public static string NormalizeSubject(string subject)
        {
            var value = (subject ?? string.Empty).Trim();
            bool stripped = true;
            // Repeated until no prefix matches, so "RE: FW: Re: Plan" comes down to "Plan".
            while (stripped)
            {
                stripped = false;
                foreach (var prefix in ReplyPrefixes)
                {
                    if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The whitespace after each prefix is dropped so the next prefix can match
                        // at the start.
                        value = value.Substring(prefix.Length).TrimStart();
                        stripped = true;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Whether a message's subject says something about the thread rather than repeating it: it is not empty and differs
        /// from the thread's once reply and forward prefixes are removed.
        /// </summary>
        public static bool IsSubjectWorthShowing(string threadSubject, string messageSubject)
        {
            var message = NormalizeSubject(messageSubject);
            // A subject that was only prefixes, such as "RE:", is not worth showing.
            if (message.Length == 0) return false;
            return !string.Equals(NormalizeSubject(threadSubject), message, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A one-or-two line preview: the message's own words, cut before any quoted ones.
        ///
        /// It stops at the first quote marker, because everything after it was said by somebody else, and at the length
        /// limit for being one line. Collapsing whitespace first keeps a wrapped plain text body from spending its whole
        /// length on its own line breaks.
        /// </summary>
        public static string Snippet(string body, int max = SnippetLength)
        {
            if (string.IsNullOrWhiteSpace(body)) return string.Empty;

            // Cut at every quote marker found past the start, so the text ends before the earliest of them.
            var text = body;
            foreach (var marker in QuoteMarkers)
            {
                var index = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // A marker at index 0 is ignored, so a body that opens with "From:" keeps its text
                // rather than becoming empty.
                if (index > 0) text = text.Substring(0, index);
            }

            var builder = new StringBuilder(Math.Min(text.Length, max) + 1);
            bool gap = false;
            foreach (var ch in text)
            {
                // A non-breaking space counts as a gap like any other whitespace.
                if (char.IsWhiteSpace(ch) || ch == '\u00A0')
                {
                    // Leading whitespace is dropped and each run collapses to one space: "a \r\n
                    // b" becomes "a b".
                    if (builder.Length > 0 && !gap) { builder.Append(' '); gap = true; }
                    continue;
                }
                // Other control characters are removed outright rather than turned into gaps.
                if (char.IsControl(ch)) continue;
                builder.Append(ch);
                gap = false;
                // Stops at max kept characters, whatever is left of the body.
                if (builder.Length >= max) break;
            }

            var preview = builder.ToString().TrimEnd();
            // An ellipsis is added when the preview reached max, even if the body ended exactly
            // there; at 160 it grows to 161 characters.
            return preview.Length < max ? preview : preview + "\u2026";
        }

        /// <summary>
        /// How old a message is, in the way a mail client shows it: the time today, then "Yesterday", then the
        /// weekday within the last week, then a date.
        /// </summary>
        public static string WhenText(DateTime sentAt, DateTime now)
        {
            if (sentAt == DateTime.MinValue) return string.Empty;

            var age = now - sentAt;
            // A time in the future, as from a skewed clock, is shown as a plain time rather than a
            // negative age.
            if (age < TimeSpan.Zero) return sentAt.ToString("HH:mm");
            if (age < TimeSpan.FromMinutes(1)) return "just now";
            // Minutes are truncated, so 59 minutes 50 seconds shows as "59m ago".
            if (age < TimeSpan.FromHours(1)) return string.Format("{0}m ago", (int)age.TotalMinutes);

            if (sentAt.Date == now.Date) return sentAt.ToString("HH:mm");
            if (sentAt.Date == now.Date.AddDays(-1)) return "Yesterday";
            // Counted in calendar days, so a message 6 days before today shows as "ddd HH:mm" and
            // one 7 days before as a date.
            if (now.Date - sentAt.Date < TimeSpan.FromDays(7)) return sentAt.ToString("ddd HH:mm");
            // A different year needs saying: "2 Feb" alone is ambiguous for a thread older than a year.
            return sentAt.Year == now.Year ? sentAt.ToString("d MMM") : sentAt.ToString("d MMM yyyy");
        }
    }
}
