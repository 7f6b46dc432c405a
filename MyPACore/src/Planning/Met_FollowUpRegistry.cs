using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// A follow-up waiting for its mail to be sent, with what is needed to recognise
    /// that mail again: the draft's entry id, a search key, the conversation index and
    /// the subject.
    /// </summary>
    public sealed class PendingFollowUp
    {
        /// <summary>The entry id of the draft the follow-up was registered for.</summary>
        public string DraftEntryId { get; set; }

        public string SearchKey { get; set; }

        public string ConversationIndex { get; set; }

        public string Subject { get; set; }

        /// <summary>A description of the follow-up for display.</summary>
        public string Description { get; set; }

        /// <summary>What to do once the sent mail is seen.</summary>
        public Action<object> Apply { get; set; }

        public DateTime RegisteredUtc { get; set; }

        /// <summary>Set when the draft was seen being sent.</summary>
        public DateTime? SentUtc { get; set; }
    }

    /// <summary>
    /// The pending follow-ups, held in memory.
    ///
    /// <para>Nothing here calls Outlook, which is what keeps it testable.</para>
    /// </summary>
    public sealed class FollowUpRegistry
    {
        private readonly object _gate = new object();
        private readonly List<PendingFollowUp> _pending = new List<PendingFollowUp>();

        /// <summary>
        /// How long a follow-up is kept after it was registered.
        /// </summary>
        public static readonly TimeSpan DraftLifetime = TimeSpan.FromHours(8);

        /// <summary>
        /// How close to the send a mail with the same subject must arrive for the
        /// subject-only fallback to match.
        /// </summary>
        public static readonly TimeSpan SubjectMatchWindow = TimeSpan.FromMinutes(10);

        public int Count
        {
            get { lock (_gate) return _pending.Count; }
        }

        /// <summary>
        /// Records a follow-up.
        ///
        /// <para>Only the newest one per draft is kept.</para>
        /// </summary>
        public void Register(PendingFollowUp followUp)
        {
            // A follow-up with nothing to apply is never stored.
            if (followUp == null || followUp.Apply == null) return;
            lock (_gate)
            {
                // Without a draft id nothing is replaced, so such follow-ups pile up until they
                // expire or are claimed.
                if (!string.IsNullOrEmpty(followUp.DraftEntryId))
                    _pending.RemoveAll(p => string.Equals(p.DraftEntryId, followUp.DraftEntryId, StringComparison.OrdinalIgnoreCase));
                _pending.Add(followUp);
            }
        }

        /// <summary>
        /// Called when a draft is being sent: marks the matching follow-up as sent and
        /// updates the identities it is known by.
        ///
        /// <para>Matches by draft identity first, then search key, then conversation index.</para>
        /// </summary>
        public PendingFollowUp NoteSending(string draftEntryId, string searchKey, string conversationIndex, string subject, DateTime nowUtc)
        {
            lock (_gate)
            {
                // Follow-ups older than DraftLifetime are dropped before matching, counted from
                // registration rather than from the send.
                Expire(nowUtc);
                // Each lookup takes the newest match, because later registrations are appended to
                // the end.
                PendingFollowUp match = FindByDraft(draftEntryId)
                    ?? FindBy(p => SameKey(p.SearchKey, searchKey))
                    ?? FindBy(p => SameKey(p.ConversationIndex, conversationIndex));
                if (match == null) return null;
                // Identities are only overwritten with non-empty values, so a send that lacks a
                // search key keeps the one known before.
                if (!string.IsNullOrEmpty(searchKey)) match.SearchKey = searchKey;
                if (!string.IsNullOrEmpty(conversationIndex)) match.ConversationIndex = conversationIndex;
                if (!string.IsNullOrEmpty(subject)) match.Subject = subject;
                match.SentUtc = nowUtc;
                return match;
            }
        }

        /// <summary>
        /// Called when a sent mail surfaces: finds the matching follow-up and removes it
        /// from the registry.
        ///
        /// <para>Subject is matched only for follow-ups marked as sent, and only within
        /// SubjectMatchWindow of the send.</para>
        /// </summary>
        public PendingFollowUp Claim(string searchKey, string conversationIndex, string subject, DateTime nowUtc)
        {
            lock (_gate)
            {
                Expire(nowUtc);
                // The subject fallback needs SentUtc, so a follow-up not seen being sent can only
                // be claimed by search key or conversation index; with two sent in the window, the
                // newest wins.
                PendingFollowUp match = FindBy(p => SameKey(p.SearchKey, searchKey))
                    ?? FindBy(p => SameKey(p.ConversationIndex, conversationIndex))
                    ?? FindBy(p => p.SentUtc.HasValue && nowUtc - p.SentUtc.Value <= SubjectMatchWindow && SameSubject(p.Subject, subject));
                // A claimed follow-up is removed, so the same sent mail cannot apply it twice.
                if (match != null) _pending.Remove(match);
                return match;
            }
        }

        /// <summary>Forgets a follow-up, e.g. because it has been applied or cancelled.</summary>
        public void Forget(string draftEntryId)
        {
            if (string.IsNullOrEmpty(draftEntryId)) return;
            lock (_gate) _pending.RemoveAll(p => string.Equals(p.DraftEntryId, draftEntryId, StringComparison.OrdinalIgnoreCase));
        }

        private void Expire(DateTime nowUtc)
        {
            // Expiry compares UTC times; RegisteredUtc must be set in UTC, since a default value
            // would expire the entry at once.
            _pending.RemoveAll(p => nowUtc - p.RegisteredUtc > DraftLifetime);
        }

        private PendingFollowUp FindByDraft(string draftEntryId)
        {
            if (string.IsNullOrEmpty(draftEntryId)) return null;
            return _pending.LastOrDefault(p => string.Equals(p.DraftEntryId, draftEntryId, StringComparison.OrdinalIgnoreCase));
        }

        private PendingFollowUp FindBy(Func<PendingFollowUp, bool> test)
        {
            return _pending.LastOrDefault(test);
        }

        private static bool SameKey(string a, string b)
        {
            // Empty keys never match, even each other.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameSubject(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
