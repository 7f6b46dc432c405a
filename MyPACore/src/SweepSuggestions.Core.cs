using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyPA.Contacts;
using MyPA.Mail.Reader;

namespace MyPA
{
    /// <summary>
    /// One inbox item shown to the user, with its proposed action and the reason for it.
    /// Plain data. No Outlook objects are kept here, so the whole list can be inspected,
    /// exercised by tests and replayed without Outlook running.
    /// </summary>
    public sealed class SweepSuggestion
    {
        /// <summary>The message, referenced by its MAPI EntryID so it survives restarts.</summary>
        public string EntryId { get; set; }

        public string StoreId { get; set; }
        public string ConversationId { get; set; }

        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }
        /// <summary>The message's To line, as sent, so a recipient can be told who it was sent to.</summary>
        public string ToLine { get; set; }
        /// <summary>The message's Cc line, as sent.</summary>
        public string CcLine { get; set; }
        public DateTime ReceivedTime { get; set; }
        public bool HasAttachments { get; set; }

        /// <summary>How many attachments the message carries (0 when there are none).</summary>
        public int AttachmentCount { get; set; }

        public bool IsRead { get; set; }
        public bool IsFlagged { get; set; }
        public bool WasRepliedTo { get; set; }

        /// <summary>The action the engine proposes.</summary>
        public SweepAction SuggestedAction { get; set; }

        /// <summary>The action the user confirmed or changed. <see cref="SweepAction.None"/> until then.</summary>
        public SweepAction FinalAction { get; set; }

        /// <summary>How sure the engine is, 0 to 1.</summary>
        public double Confidence { get; set; }

        /// <summary>A short, plain statement of why this action, shown to the user.</summary>
        public string Reason { get; set; }

        /// <summary>Which rule decided this action, if a rule decided it at all.</summary>
        public string TriggeredRule { get; set; }

        /// <summary>Decided by a rule rather than left to the user or to the model.</summary>
        public bool FromRule
        {
            // Null and empty both mean that no rule decided the action.
            get { return !string.IsNullOrEmpty(TriggeredRule); }
        }

        /// <summary>
        /// The first lines of the message body, as plain text, when one could be read. The
        /// bundled model tends to treat a short or vague subject as a setup without a task,
        /// so it is shown with this, letting the user see what was actually written.
        /// </summary>
        public string BodyPreview { get; set; }

        /// <summary>When the schedule starts. Blank where the user must set one.</summary>
        public DateTime? SuggestedStartDate { get; set; }

        public DateTime? SuggestedDueDate { get; set; }

        /// <summary>The time of day the item starts.</summary>
        public DateTime? SuggestedTargetTime { get; set; }

        /// <summary>
        /// The time of day for the schedule of a given due date: the suggested time while it is
        /// still today and about to come, otherwise nothing.
        /// </summary>
        public DateTime? TargetTimeFor(DateTime due, DateTime now)
        {
            // A time is returned only when it falls on the due date and is still ahead of now. For
            // example, a target of 14:00 on the 5th with a due date on the 5th gives 14:00 if now
            // is 13:00. It gives null if now is 15:00 or if the due date is the 6th.
            return SuggestedTargetTime.HasValue
                && SuggestedTargetTime.Value.Date == due.Date
                && SuggestedTargetTime.Value > now
                    ? (DateTime?)SuggestedTargetTime.Value
                    : null;
        }

        public int SuggestedDurationMinutes { get; set; }

        public int? SuggestedPriority { get; set; }

        public int? SuggestedIntensity { get; set; }

        public int? SuggestedTaskStatus { get; set; }

        /// <summary>
        /// The value the user chose for this item, confirmed or changed; the engine never
        /// sets this. Nothing at all until they do.
        /// </summary>
        public int? FinalTaskStatus { get; set; }

        public SweepAction? ModelAction { get; set; }

        public double? ModelConfidence { get; set; }

        public DateTime? ModelStartDate { get; set; }
        public DateTime? ModelDueDate { get; set; }
        public int? ModelDurationMinutes { get; set; }
        public int? ModelPriority { get; set; }
        public int? ModelIntensity { get; set; }

        /// <summary>
        /// A real task the message and its answers belong to, when one has been found to be
        /// updated rather than a new one (see <see cref="SweepScheduleTarget"/>).
        /// </summary>
        public SweepScheduleTarget? ModelTarget { get; set; }

        public SweepScheduleTarget? SuggestedTarget { get; set; }

        /// <summary>
        /// The content pass found a real when/how-long in the text, so these values are
        /// well supported. The model alone is the unreliable source here — it labels
        /// sent mail and mailer status notices as tasks — so it confirms rather than
        /// creates one of these.
        /// </summary>
        public bool HasContentDerivedSchedule { get; set; }

        public bool HasConversationPeers { get; set; }

        /// <summary>A reply has been sent in this conversation: it has received an answer.</summary>
        public bool HasSentReplyInConversation { get; set; }

        /// <summary>The user has opened this message while it was already flagged.</summary>
        public bool WasOpenedWhileFlagged { get; set; }

        /// <summary>
        /// What kind of thread the item belongs to, which bounds what the sweep may do for it and
        /// which thread flag the action keeps (see <see cref="SweepThreadRules"/>).
        /// </summary>
        public SweepThreadKind ThreadKind { get; set; }

        /// <summary>The strongest flag anywhere on the thread.</summary>
        public SweepThreadFlag PrincipalFlag
        {
            get { return SweepThreadRules.PrincipalFlag(ThreadFlags); }
        }

        /// <summary>Some task reply on the thread is waiting on a person (each waits as its own task).</summary>
        public bool HasWaitingTask
        {
            // Null flags and flags already in the swept folder are ignored.
            get { return ThreadFlags.Any(f => f != null && f.IsWaiting && !f.InSweptFolder); }
        }

        /// <summary>
        /// Every task reply on the thread and whether each is live, so the user can see what the
        /// sweep found there.
        /// </summary>
        public IList<SweepThreadFlag> ThreadFlags { get; } = new List<SweepThreadFlag>();

        /// <summary>
        /// The linked task each of <see cref="ThreadFlags"/> refers to, index for index, read
        /// while the message is still open (empty where it had none).
        /// </summary>
        public IList<string> ThreadLinkedTaskKeys { get; } = new List<string>();

        /// <summary>The appointments the message links to, as found at collection time.</summary>
        public IList<string> ThreadLinkedAppointmentKeys { get; } = new List<string>();

        /// <summary>
        /// The entry ID of the flagged message that anchored this item, when the engine froze a
        /// newer message back to the reply the user asked about (never the other way round).
        /// </summary>
        public string FlagAnchorEntryId { get; set; }

        /// <summary>Whether the item includes a flagged message anywhere on the thread.</summary>
        public bool IncludesFlaggedMessage
        {
            // Null conversation items are skipped.
            get { return IsFlagged || RelatedConversationItems.Any(item => item != null && item.IsFlagged); }
        }

        /// <summary>
        /// The actions this item may be given, from what it is and what it already has.
        /// A thread's continuation is answered, tidied away or left for later, and once it has a
        /// task waiting on a person nothing may add another; anything else keeps the full
        /// working set. Replying stays the user's job.
        /// </summary>
        public IReadOnlyList<SweepAction> AllowedActions
        {
            get { return SweepThreadRules.AllowedActions(ThreadKind, HasWaitingTask); }
        }

        /// <summary>
        /// The task, app appointment or planner entry a link reply refers to, found while the
        /// message is still open (the match's EntryID, or a store-independent CalDAV key for
        /// entries the store holds). Link replies only.
        /// </summary>
        public string LinkAppointmentKey { get; set; }

        public bool LinksToAppointment
        {
            get { return !string.IsNullOrEmpty(LinkAppointmentKey); }
        }

        /// <summary>
        /// The match for a link reply, read while the message is still open (empty when the
        /// legacy key chain found it instead).
        /// </summary>
        public string LinkTaskId { get; set; }
        public string LinkTaskKey { get; set; }
        public string LinkTaskTitle { get; set; }

        /// <summary>
        /// The link reply answers output that has since been edited in Outlook; answer with
        /// the edited version and update it too.
        /// </summary>
        public bool LinkNeedsPromotion { get; set; }

        public bool HasLinkTarget
        {
            // Any one of the three links is enough.
            get { return !string.IsNullOrEmpty(LinkTaskId) || !string.IsNullOrEmpty(LinkTaskKey) || LinksToAppointment; }
        }

        /// <summary>A new appointment that will be scheduled during the working day that starts today.</summary>
        public bool DisruptsToday { get; set; }

        /// <summary>When an appointment in the queue starts (for day briefing).</summary>
        public DateTime? MeetingStart { get; set; }

        /// <summary>
        /// The appointment's series (null when it is a single instance). See
        /// <see cref="MeetingRecurrence"/> for what this stands for and the limit on it.
        /// </summary>
        public MeetingRecurrence MeetingSeries { get; set; }

        public double? ModelCategoryConfidence { get; set; }

        public string OriginalCategory
        {
            get { return _originalCategory; }
            set { _originalCategory = NormalizeCategoryValue(value); }
        }

        public string SuggestedCategory
        {
            get { return _suggestedCategory; }
            set { _suggestedCategory = NormalizeCategoryValue(value); }
        }

        public string FinalCategory
        {
            get { return _finalCategory; }
            set { _finalCategory = NormalizeCategoryValue(value); }
        }

        public string ModelCategory
        {
            get { return _modelCategory; }
            set { _modelCategory = NormalizeCategoryValue(value); }
        }

        /// <summary>What the item should carry: the user's say-so first, otherwise the engine's.</summary>
        public SweepAction EffectiveAction
        {
            // SweepAction.None in FinalAction means the user has not decided, so the suggestion
            // stands.
            get { return FinalAction != SweepAction.None ? FinalAction : SuggestedAction; }
        }

        public bool HasSchedule
        {
            // True when either the engine or the user chose Flag. A suggested Flag that the user
            // has overridden still counts.
            get { return SuggestedAction == SweepAction.Flag || EffectiveAction == SweepAction.Flag; }
        }

        /// <summary>
        /// The task status the item should carry once the sweep has applied it: the user's
        /// confirmed or chosen value where there is one, otherwise the engine's suggestion.
        /// Null means "no opinion; leave whatever is set".
        /// </summary>
        public int? EffectiveTaskStatus
        {
            // A null FinalTaskStatus falls through to the suggestion. If both are null, the result
            // is null.
            get { return FinalTaskStatus ?? SuggestedTaskStatus; }
        }

        public bool ShouldApplyCategory
        {
            // Both sides are normalized, so null, blank and padded values compare equal to their
            // trimmed form, ignoring case. " Work " against "work" applies nothing, while null
            // against "Work" applies the category.
            get { return !string.Equals(NormalizeCategoryValue(EffectiveCategory), NormalizeCategoryValue(OriginalCategory), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Preferred category for the message list. User <see cref="FinalCategory"/> wins over
        /// <see cref="SuggestedCategory"/> (model may leave it null).
        /// </summary>
        public string EffectiveCategory
        {
            // FinalCategory is null until the user picks one, because setters turn blank into
            // null. A blank choice therefore falls back to the suggestion.
            get { return FinalCategory ?? SuggestedCategory; }
        }

        public override string ToString()
        {
            // The due date is appended only for Flag and prints empty when it is unset.
            return string.Format("{0} ({1}{2})", Subject, SuggestedAction, SuggestedAction == SweepAction.Flag ? "-" + SuggestedDueDate : string.Empty);
        }

        private string _originalCategory;
        private string _suggestedCategory;
        private string _finalCategory;
        private string _modelCategory;

        public static string NormalizeCategoryValue(string value)
        {
            // Blank or whitespace becomes null, and anything else is trimmed. Every category
            // setter routes through here, so the stored values are never blank.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// The other people there are: the sender and each To/Cc recipient, already put into
        /// one role each. Empty until the pass that works this out has had a chance to run.
        /// </summary>
        public IReadOnlyList<ContactRef> People { get; set; } = Array.Empty<ContactRef>();
        /// <summary>
        /// The thread itself, so the user can read what came before and a question can be
        /// answered in that context.
        /// </summary>
        public IList<SweepConversationItem> RelatedConversationItems { get; } = new List<SweepConversationItem>();
    }

    /// <summary>
    /// An inbox held on disk instead: the mail and the answers it was given at the last
    /// sweep. It stands in for the real inbox wherever the sweep reads from and clears, so
    /// "Review mail" and "Sweep mail" work the same as with a mailbox open.
    /// </summary>
    public sealed class OfflineSweepInbox : ISweepSuggestionSource
    {
        /// <summary>
        /// Ids built from this prefix are pseudo folders, told apart from real folder ids by this
        /// text.
        /// </summary>
        private const string FolderPrefix = "offline-inbox:";

        private readonly List<SweepSuggestion> _mail;
        /// <summary>
        /// Every read and write of _mail takes this lock. Queries are materialized inside it, so
        /// nothing enumerates the list after it is released.
        /// </summary>
        private readonly object _gate = new object();

        public OfflineSweepInbox(IEnumerable<SweepSuggestion> mail)
        {
            // A null sequence becomes an empty inbox, and null entries are dropped, so the later
            // lambdas can dereference m without a check.
            _mail = (mail ?? Enumerable.Empty<SweepSuggestion>()).Where(m => m != null).ToList();
        }

        /// <summary>
        /// The pseudo folder id for one account's offline copy. Built from the store id, so
        /// with more than one account each keeps its own copy.
        /// </summary>
        public static string FolderFor(string accountEntryId)
        {
            // The account id is appended as given, so a null id yields the bare prefix.
            return FolderPrefix + accountEntryId;
        }

        public bool HasModel
        {
            // Always true, so callers treat this source as having a model available.
            get { return true; }
        }

        public IList<SweepSuggestion> CollectSuggestions(string folderEntryId, string storeId, int maxItems,
            IProgress<SweepProgress> progress, System.Threading.CancellationToken cancellationToken, bool useModel = true,
            ISet<string> excludeEntryIds = null)
        {
            // Cancellation is checked once, before the lock. The copying itself is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            List<SweepSuggestion> result;
            lock (_gate)
            {
                // The answers already given stand, so the model adds to them instead of
                // judging the same message twice. Each gets its own copy, since the sweep
                // goes on to change what it is given.
                result = InAccount(storeId)
                    .OrderByDescending(m => m.ReceivedTime)
                    .Select(Copy)
                    .Where(s => excludeEntryIds == null || !excludeEntryIds.Contains(s.EntryId))
                    .Take(Math.Max(0, maxItems))
                    .ToList();
            }

            // Progress is reported once, as already complete, because nothing here is read
            // incrementally.
            if (progress != null) progress.Report(new SweepProgress("Reading the inbox", result.Count, result.Count));
            return result;
        }

        /// <summary>How many messages the account holds, its conversation items included.</summary>
        public int Count(string storeId)
        {
            // Each top-level message counts once, plus one for each conversation item it carries.
            // For example, three messages with 2, 0 and 1 items give 6.
            lock (_gate) return InAccount(storeId).Sum(m => 1 + m.RelatedConversationItems.Count);
        }

        /// <summary>How many of those arrived before the cutoff.</summary>
        public int CountOlderThan(string storeId, DateTime cutoff)
        {
            // Only top-level messages are counted here, judged by their own ReceivedTime.
            lock (_gate) return InAccount(storeId).Count(m => m.ReceivedTime < cutoff);
        }

        /// <summary>
        /// Who and what a person is answering, read while this sweep's own copy of the mail is
        /// still there and before anything is changed about it. It stands in for the real
        /// MailItem when the sweep is about to delete the mail it was read from, since the
        /// MailItem is gone by then and there is nothing else left to read.
        /// </summary>
        public bool TryDescribe(string entryId, out Described message)
        {
            message = null;
            // A null or empty id never matches, and message stays null.
            if (string.IsNullOrEmpty(entryId)) return false;

            lock (_gate)
            {
                foreach (SweepSuggestion m in _mail)
                {
                    // The top-level message is checked before its conversation items, and the
                    // first match in list order wins. Ids are compared without regard to case.
                    if (string.Equals(m.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
                    {
                        message = new Described
                        {
                            Subject = m.Subject,
                            SenderName = m.SenderName,
                            SenderAddress = m.SenderAddress,
                            ReceivedTime = m.ReceivedTime,
                            Preview = m.BodyPreview,
                            HasAttachments = m.HasAttachments,
                            IsMeeting = string.Equals(m.TriggeredRule, "meeting-item", StringComparison.OrdinalIgnoreCase),
                            MeetingStart = m.MeetingStart,
                            MeetingSeries = m.MeetingSeries,
                            ToLine = m.ToLine,
                            CcLine = m.CcLine,
                            Others = (m.People ?? Array.Empty<ContactRef>())
                                .Where(p => p != null && p.Role != ContactRole.Self && !string.IsNullOrWhiteSpace(p.DisplayName))
                                .Select(p => p.DisplayName)
                                .ToList()
                        };
                        return true;
                    }

                    foreach (SweepConversationItem item in m.RelatedConversationItems)
                    {
                        if (item != null && string.Equals(item.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
                        {
                            // Conversation items carry no attachment, meeting or recipient data,
                            // so those fields keep their defaults (false, null, an empty Others).
                            message = new Described
                            {
                                Subject = item.Subject ?? m.Subject,
                                SenderName = item.SenderName,
                                SenderAddress = item.SenderAddress,
                                ReceivedTime = item.ReceivedTime,
                                Preview = item.Preview
                            };
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the mail with those ids, as the real inbox does once the sweep has dealt with
        /// a message: deleted from the server, replied to, archived away. Otherwise it would
        /// still be waiting here for the next sweep.
        /// </summary>
        public void Remove(IEnumerable<string> entryIds)
        {
            HashSet<string> ids = new HashSet<string>(entryIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // With no ids there is nothing to drop, so the lock is never taken.
            if (ids.Count == 0) return;
            // Only top-level messages are matched, so an id that belongs only to a conversation
            // item removes nothing. A null EntryId is compared as the empty string.
            lock (_gate) _mail.RemoveAll(m => ids.Contains(m.EntryId ?? string.Empty));
        }

        /// <summary>
        /// Drops that account's mail older than the given cutoff, as the real inbox does once
        /// it has been swept to Deleted Items. Left here, every one of those messages would
        /// still come back as waiting on the next sweep.
        /// </summary>
        public int RemoveOlderThan(string storeId, DateTime cutoff)
        {
            lock (_gate)
            {
                // The matches are collected into a list before anything is removed, so _mail is
                // never changed while it is being enumerated.
                List<SweepSuggestion> old = InAccount(storeId).Where(m => m.ReceivedTime < cutoff).ToList();
                foreach (SweepSuggestion m in old) _mail.Remove(m);
                return old.Count;
            }
        }

        private IEnumerable<SweepSuggestion> InAccount(string storeId)
        {
            // A null store id on either side is treated as the empty string, so mail without a
            // store matches a null or empty storeId.
            return _mail.Where(m => string.Equals(m.StoreId ?? string.Empty, storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private static SweepSuggestion Copy(SweepSuggestion source)
        {
            SweepSuggestion copy = new SweepSuggestion();
            foreach (System.Reflection.PropertyInfo p in typeof(SweepSuggestion).GetProperties())
            {
                // Reflection copies only the public properties with both a getter and a setter.
                // The get-only lists (ThreadFlags, ThreadLinkedTaskKeys,
                // ThreadLinkedAppointmentKeys, RelatedConversationItems) are skipped here and
                // filled by the loops below. Reference-typed values such as People and
                // MeetingSeries end up shared with the source, not duplicated.
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(copy, p.GetValue(source));
            }

            foreach (SweepConversationItem item in source.RelatedConversationItems)
            {
                // Conversation items get new objects so the sweep can change them without touching
                // the stored copy. Any field added to SweepConversationItem has to be added here
                // too, or copies will lose it.
                copy.RelatedConversationItems.Add(new SweepConversationItem
                {
                    EntryId = item.EntryId, StoreId = item.StoreId, ReceivedTime = item.ReceivedTime,
                    Subject = item.Subject, SenderName = item.SenderName, SenderAddress = item.SenderAddress,
                    Preview = item.Preview, IsRead = item.IsRead, IsFlagged = item.IsFlagged
                });
            }
            // The flag objects themselves are shared with the stored mail. Only the list holding
            // them is new.
            foreach (SweepThreadFlag flag in source.ThreadFlags) copy.ThreadFlags.Add(flag);
            foreach (string key in source.ThreadLinkedTaskKeys) copy.ThreadLinkedTaskKeys.Add(key);
            foreach (string key in source.ThreadLinkedAppointmentKeys) copy.ThreadLinkedAppointmentKeys.Add(key);
            return copy;
        }

        /// <summary>Enough of a message to write a reply to it: who, about what, what was said.</summary>
        public sealed class Described
        {
            public string Subject { get; set; }
            public string SenderName { get; set; }
            public string SenderAddress { get; set; }
            public DateTime ReceivedTime { get; set; }
            public string Preview { get; set; }
            public bool HasAttachments { get; set; }
            public bool IsMeeting { get; set; }
            public DateTime? MeetingStart { get; set; }
            public MeetingRecurrence MeetingSeries { get; set; }
            public string ToLine { get; set; }
            public string CcLine { get; set; }
            public IReadOnlyList<string> Others { get; set; } = Array.Empty<string>();
        }
    }
}
