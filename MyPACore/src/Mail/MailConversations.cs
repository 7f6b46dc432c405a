/*
 * Sorts mail rows newest first and buckets them by thread key into conversations, or wraps each
 * row as a conversation of its own. Topic gives a subject with its reply and forward prefixes
 * removed, which the offline mailbox uses to match rows that carry no conversation id. Every
 * conversation built here holds at least one row, newest first, and Latest and When rely on that.
 */
namespace MyPA.Mail
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// One conversation: the rows a reading pane shows together, newest
    /// first.
    /// </summary>
    public sealed class MailConversation
    {
        public MailConversation(string key, IReadOnlyList<MailRow> messages)
        {
            Key = key ?? string.Empty;
            Messages = messages ?? Array.Empty<MailRow>();
        }

        public string Key { get; }

        /// <summary>
        /// Newest first, as grouped.
        /// </summary>
        public IReadOnlyList<MailRow> Messages { get; }

        /// <summary>
        /// Index 0 is the newest row, because Group and Singles both fill the list newest first; an
        /// empty list would throw here.
        /// </summary>
        public MailRow Latest => Messages[0];

        public DateTime When => Latest.When;

        public bool IsUnread => Messages.Any(m => m.IsUnread);

        public bool HasAttachments => Messages.Any(m => m.HasAttachments);

        /// <summary>
        /// Spellings that differ only by case collapse to the first one seen, reading from the
        /// newest row onward, so "Work" on the latest message wins over "work" on an older one.
        /// </summary>
        public IReadOnlyList<string> Categories => Messages
            .SelectMany(m => m.Categories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static class MailConversations
    {
        /// <summary>
        /// The <paramref name="subject"/> with reply and forward prefixes stripped
        /// off the front, so "Eight seats left" and "Fwd: Eight seats left" share
        /// one topic.
        /// </summary>
        public static string Topic(string subject)
        {
            // Repeated prefixes are removed together, and only at the start, each needing its
            // colon: "Re: Fwd:RE: Eight seats left" becomes "Eight seats left", while "Seats left
            // re: Friday" is left unchanged.
            return Regex.Replace(
                subject ?? string.Empty,
                @"^(\s*(re|fw|fwd|aw|sv|wg)\s*:\s*)+",
                string.Empty,
                RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Group the rows by the conversation they belong to.
        /// </summary>
        public static IReadOnlyList<MailConversation> Group(IEnumerable<MailRow> rows)
        {
            // order records each key when it is first met, which after the descending sort is at
            // its newest row, so conversations come out ordered by their latest message. byKey
            // ignores case, so keys that differ only in case share one bucket.
            List<string> order = new List<string>();
            Dictionary<string, List<MailRow>> byKey = new Dictionary<string, List<MailRow>>(StringComparer.OrdinalIgnoreCase);

            // Newest first in, so a key is first seen at its newest row and every
            // bucket stays newest first.
            foreach (MailRow row in (rows ?? Enumerable.Empty<MailRow>()).Where(r => r != null).OrderByDescending(r => r.When))
            {
                string key = row.ThreadKey;
                List<MailRow> bucket;
                if (!byKey.TryGetValue(key, out bucket))
                {
                    bucket = new List<MailRow>();
                    byKey[key] = bucket;
                    order.Add(key);
                }

                bucket.Add(row);
            }

            return order.Select(k => new MailConversation(k, byKey[k])).ToList();
        }

        /// <summary>
        /// One conversation per row - what the reading pane shows when
        /// conversations are switched off.
        /// </summary>
        public static IReadOnlyList<MailConversation> Singles(IEnumerable<MailRow> rows)
        {
            return (rows ?? Enumerable.Empty<MailRow>())
                .Where(r => r != null)
                .OrderByDescending(r => r.When)
                .Select(r => new MailConversation("msg:" + r.EntryId, new[] { r }))
                .ToList();
        }
    }
}
