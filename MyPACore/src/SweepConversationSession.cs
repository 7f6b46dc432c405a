using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>
    /// Session-wide deduper for the conversations in a sweep.
    ///
    /// <para>This object is what makes a multi-pass sweep behave like one pass over
    /// a snapshot. It has two jobs: the first makes the queue complete, the second
    /// makes resuming it safe.</para>
    ///
    /// <para><b>Scanned queue.</b> Every conversation a pass analyses is remembered
    /// by the suggestion that first represented it. Later messages of that
    /// conversation are kept as members of the representative instead of being
    /// raised as suggestions of their own.</para>
    ///
    /// <para><b>Arrivals.</b> A newly arrived message in a remembered conversation
    /// replaces the representative and keeps the decision already made for that
    /// thread. A message that disrupts today is shown beside the representative
    /// instead.</para>
    ///
    /// <para>A conversation with peers is never suggested for deletion; its
    /// suggestions are turned into Archive. The remembered messages stay on their
    /// suggestion as RelatedConversationItems, so backward navigation costs no
    /// Outlook round trip. Nobody is deleted, flagged, scheduled, or moved. This
    /// class is not a cross-thread object store.</para>
    /// </summary>
    internal sealed class SweepConversationSession
    {
        /// <summary>
        /// Folder the remembered state belongs to. A different folder makes the
        /// whole memory wrong.
        /// </summary>
        public string FolderEntryId { get; private set; }

        /// <summary>
        /// Store of that folder. Two stores can share an entry id, so both have to
        /// match.
        /// </summary>
        public string StoreId { get; private set; }

        /// <summary>Number of conversations the session is currently remembering.</summary>
        public int TrackedConversationCount
        {
            get { return _states.Count; }
        }

        /// <summary>
        /// True when this session was begun for exactly the folder the caller is
        /// asking about.
        /// </summary>
        public bool Matches(string folderEntryId, string storeId)
        {
            // A session that has never been reset matches nothing, so the first sweep of any
            // folder always starts from an empty memory.
            if (string.IsNullOrEmpty(FolderEntryId))
            {
                return false;
            }

            // A null store id is compared as empty, so a folder whose store id is unknown still
            // matches a session begun with no store id.
            return string.Equals(FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(StoreId ?? string.Empty, storeId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forget everything and remember the folder the next passes belong to.
        /// </summary>
        public void Reset(string folderEntryId, string storeId)
        {
            // Clearing before assigning the folder means no conversation from the previous folder
            // can suppress a suggestion in the new one.
            _states.Clear();
            FolderEntryId = folderEntryId;
            StoreId = storeId;
        }

        /// <summary>True when this is a conversation the session is tracking.</summary>
        public bool IsTracking(string conversationId)
        {
            return !string.IsNullOrEmpty(conversationId) && _states.ContainsKey(conversationId);
        }

        /// <summary>
        /// Accept a suggestion found by an ordinary analysis pass.
        ///
        /// <para>Returns false when the conversation is already represented; the
        /// suggestion is then remembered as a member of the representative. A
        /// suggestion that disrupts today is kept beside the representative and
        /// returns true. This path performs no child counting.</para>
        /// </summary>
        public bool RegisterScanned(SweepSuggestion suggestion, string conversationId)
        {
            if (suggestion == null)
            {
                return false;
            }

            // Without a conversation id the message cannot be grouped, so it is always raised on
            // its own and never counted as having peers.
            if (string.IsNullOrEmpty(conversationId))
            {
                suggestion.HasConversationPeers = false;
                return true;
            }

            ConversationState state;
            if (!_states.TryGetValue(conversationId, out state))
            {
                // The first suggestion seen for a conversation becomes its representative; later
                // passes only add members or arrivals to it.
                _states[conversationId] = new ConversationState(suggestion);
                return true;
            }

            // A message that disrupts today is never folded away as a member, even when its thread
            // is already represented.
            if (suggestion.DisruptsToday)
            {
                state.RegisterAdditionalSuggestion(suggestion);
                return true;
            }

            // Returning false tells the caller not to show this suggestion; it survives only as an
            // entry in the representative's RelatedConversationItems.
            state.AddMember(suggestion);
            return false;
        }

        /// <summary>
        /// Resolve a newly arrived message inside the resume pass.
        ///
        /// <para>A new reply to a remembered conversation replaces the
        /// representative and receives the conversation decision already on that
        /// thread. A new "today matters" message is shown alongside the
        /// representative.</para>
        /// </summary>
        public SweepArrivalPlacement RegisterArrival(SweepSuggestion suggestion, string conversationId)
        {
            if (suggestion == null)
            {
                return SweepArrivalPlacement.None;
            }

            if (string.IsNullOrEmpty(conversationId))
            {
                suggestion.HasConversationPeers = false;
                return SweepArrivalPlacement.None;
            }

            ConversationState state;
            if (!_states.TryGetValue(conversationId, out state))
            {
                // An arrival in an unseen conversation starts a new state exactly as a scanned
                // suggestion would, so the next arrival in that thread will replace it.
                _states[conversationId] = new ConversationState(suggestion);
                return SweepArrivalPlacement.None;
            }

            if (suggestion.DisruptsToday)
            {
                // Read before registering, so the placement points at the representative the
                // arrival sits beside rather than at the arrival.
                SweepSuggestion priorPrimary = state.Primary;
                state.RegisterAdditionalSuggestion(suggestion);
                return SweepArrivalPlacement.Beside(priorPrimary);
            }

            // The arrival becomes the representative; the former one joins its
            // Back list.
            return SweepArrivalPlacement.Replacing(state.PromoteArrival(suggestion));
        }

        /// <summary>
        /// Forget a message that left the folder. A conversation with no tracked
        /// suggestion left is forgotten too, so it cannot suppress a genuinely new
        /// arrival.
        /// </summary>
        public void Forget(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }

            // Emptied conversations are collected first and removed afterwards, because removing
            // from the dictionary while enumerating it throws.
            List<string> empty = new List<string>();
            foreach (KeyValuePair<string, ConversationState> pair in _states)
            {
                // One entry id can be tracked under more than one conversation, so every state is
                // asked rather than stopping at the first hit.
                if (pair.Value.Remove(entryId) && pair.Value.IsEmpty)
                {
                    empty.Add(pair.Key);
                }
            }

            foreach (string conversationId in empty)
            {
                _states.Remove(conversationId);
            }
        }

        /// <summary>Describes a message that is tracked but not the representative.</summary>
        internal static SweepConversationItem MemberOf(SweepSuggestion suggestion)
        {
            return new SweepConversationItem
            {
                EntryId = suggestion.EntryId,
                StoreId = suggestion.StoreId,
                ReceivedTime = suggestion.ReceivedTime,
                Subject = suggestion.Subject,
                SenderName = suggestion.SenderName,
                SenderAddress = suggestion.SenderAddress,
                Preview = suggestion.BodyPreview,
                IsRead = suggestion.IsRead,
                IsFlagged = suggestion.IsFlagged,
            };
        }

        /// <summary>
        /// Fold a former member's standing into the conversation's representative.
        ///
        /// <para>A flag on any message in the thread carries onto the representative
        /// as its flag anchor, unless the representative is flagged or anchored
        /// already. A member suggested for Flag makes the representative a Flag
        /// suggestion too, with the member's schedule.</para>
        /// </summary>
        internal static void Absorb(SweepSuggestion row, SweepSuggestion member)
        {
            if (row == null || member == null)
            {
                return;
            }

            // An existing flag or anchor on the representative always wins; a member never
            // overwrites it.
            if (!row.IsFlagged && string.IsNullOrEmpty(row.FlagAnchorEntryId))
            {
                if (member.IsFlagged)
                {
                    // The member is itself the flag, so the whole-conversation
                    // condition can reference it directly.
                    row.FlagAnchorEntryId = member.EntryId;
                }
                else if (!string.IsNullOrEmpty(member.FlagAnchorEntryId))
                {
                    // The member's own anchor is already the right condition.
                    row.FlagAnchorEntryId = member.FlagAnchorEntryId;
                }
            }

            // Only plain threads take the member's Flag, and the whole schedule is copied together
            // so the dates and target stay consistent with each other.
            if (row.ThreadKind == SweepThreadKind.None
                && member.SuggestedAction == SweepAction.Flag
                && row.SuggestedAction != SweepAction.Flag)
            {
                // The member already carries the classifier's derived dates and
                // target, so the representative inherits the action with them.
                row.SuggestedAction = SweepAction.Flag;
                // Confidence only rises: with 0.6 on the row and 0.8 on the member the row ends at
                // 0.8.
                row.Confidence = Math.Max(row.Confidence, member.Confidence);
                row.Reason = SweepSuggestionEngine.BuildReason(
                    "An earlier message in this thread needs doing",
                    member.Reason);
                row.SuggestedTarget = member.SuggestedTarget;
                row.SuggestedStartDate = member.SuggestedStartDate;
                row.SuggestedDueDate = member.SuggestedDueDate;
                row.SuggestedTargetTime = member.SuggestedTargetTime;
                row.SuggestedDurationMinutes = member.SuggestedDurationMinutes;
                row.SuggestedPriority = member.SuggestedPriority;
                row.SuggestedIntensity = member.SuggestedIntensity;
                row.SuggestedTaskStatus = member.SuggestedTaskStatus;
            }
        }

        /// <summary>
        /// Conversation id -> state.
        /// </summary>
        private readonly Dictionary<string, ConversationState> _states
            = new Dictionary<string, ConversationState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Everything the session knows about one conversation.
        /// </summary>
        private sealed class ConversationState
        {
            // Every representative and arrival currently presented for this
            // conversation. Usually exactly one: today-relevant work may intentionally
            // sit beside the newest message, otherwise the representative owns the
            // whole thread.
            private readonly List<SweepSuggestion> _suggestions = new List<SweepSuggestion>();

            // Messages merely remembered in the representative's
            // RelatedConversationItems. Only suggestions keep the conversation alive.
            private readonly HashSet<string> _memberEntryIds
                = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public ConversationState(SweepSuggestion latest)
            {
                // The constructor rejects null, so Primary is never null once a state exists.
                Primary = latest ?? throw new ArgumentNullException("latest");
                _suggestions.Add(latest);
            }

            /// <summary>
            /// The suggestion currently representing the conversation. It changes
            /// when an arrival is promoted or when the representative leaves the
            /// folder while another suggestion remains.
            /// </summary>
            public SweepSuggestion Primary { get; private set; }

            /// <summary>True once no suggestion is being tracked.</summary>
            public bool IsEmpty
            {
                get { return _suggestions.Count == 0; }
            }

            /// <summary>Stop tracking a message that left the folder.</summary>
            public bool Remove(string entryId)
            {
                // Removing both a suggestion and a member with the same id in one call is allowed;
                // either counts as a removal.
                bool removed = _suggestions.RemoveAll(
                    delegate(SweepSuggestion s)
                    {
                        return string.Equals(s == null ? null : s.EntryId, entryId, StringComparison.OrdinalIgnoreCase);
                    }) > 0;

                if (_memberEntryIds.Remove(entryId))
                {
                    // Walking backwards keeps the indices of unvisited items valid while RemoveAt
                    // shifts the list.
                    for (int i = Primary.RelatedConversationItems.Count - 1; i >= 0; i--)
                    {
                        if (string.Equals(
                            Primary.RelatedConversationItems[i] == null ? null : Primary.RelatedConversationItems[i].EntryId,
                            entryId,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            Primary.RelatedConversationItems.RemoveAt(i);
                        }
                    }

                    removed = true;
                }

                // When the representative leaves and nothing else remains, Primary is left
                // pointing at it; the state is then empty and the session drops it.
                if (removed
                    && string.Equals(Primary == null ? null : Primary.EntryId, entryId, StringComparison.OrdinalIgnoreCase)
                    && _suggestions.Count > 0)
                {
                    // The representative left; the next remaining suggestion takes
                    // over as leader together with the remembered members.
                    SweepSuggestion replacement = _suggestions[0];
                    // Members move across before Primary is reassigned, otherwise they would be
                    // lost with the departed representative.
                    foreach (SweepConversationItem member in Primary.RelatedConversationItems)
                    {
                        replacement.RelatedConversationItems.Add(member);
                    }

                    Primary.RelatedConversationItems.Clear();
                    Primary = replacement;
                }

                return removed;
            }

            /// <summary>
            /// Move coverage from the old representative to a newly arrived message.
            ///
            /// <para>The former representative and its remembered members move into
            /// the arrival's Back list and its standing is absorbed. Returns the
            /// former representative.</para>
            /// </summary>
            public SweepSuggestion PromoteArrival(SweepSuggestion arrival)
            {
                SweepSuggestion former = Primary;
                foreach (SweepConversationItem member in former.RelatedConversationItems)
                {
                    arrival.RelatedConversationItems.Add(member);
                }
                former.RelatedConversationItems.Clear();

                // The former representative is described as a member only once; if its id was
                // already remembered it is not added again.
                if (_memberEntryIds.Add(former.EntryId))
                {
                    arrival.RelatedConversationItems.Add(MemberOf(former));
                }
                // Absorbing after the move lets the arrival inherit a flag or Flag action from the
                // thread it now represents.
                Absorb(arrival, former);

                _suggestions.Remove(former);
                _suggestions.Add(arrival);
                Primary = arrival;
                // Every promotion means at least two messages in the thread, so any Delete on the
                // visible suggestions becomes Archive.
                MarkHasPeers();
                return former;
            }

            /// <summary>
            /// Add a peer without remembering its individual id. Used when a
            /// "today" message needs to be visible beside the existing
            /// representative while the conversation-level count remains one.
            /// </summary>
            public void RegisterAdditionalSuggestion(SweepSuggestion suggestion)
            {
                if (suggestion == null)
                {
                    return;
                }

                // The added suggestion's id is not put in the member set, so only Remove through
                // the suggestion list can drop it.
                _suggestions.Add(suggestion);
                MarkHasPeers();
            }

            /// <summary>
            /// Remember a message the classifier did not pick as the representative.
            /// </summary>
            public void AddMember(SweepSuggestion member)
            {
                if (member == null || string.IsNullOrEmpty(member.EntryId))
                {
                    return;
                }

                // A message already remembered by an earlier pass must not be
                // recorded twice.
                if (_memberEntryIds.Add(member.EntryId))
                {
                    Primary.RelatedConversationItems.Add(MemberOf(member));
                    Absorb(Primary, member);
                    MarkHasPeers();
                }
            }

            /// <summary>
            /// Stop any suggestion of this conversation from being a destructive
            /// action while it has company.
            /// </summary>
            private void MarkHasPeers()
            {
                // Applied to every visible suggestion, not only the newcomer, so a representative
                // suggested for Delete earlier is downgraded too.
                foreach (SweepSuggestion suggestion in _suggestions)
                {
                    suggestion.HasConversationPeers = true;
                    if (suggestion.SuggestedAction != SweepAction.Delete)
                    {
                        continue;
                    }

                    suggestion.Reason = SweepSuggestionEngine.BuildReason(
                        suggestion.Reason,
                        "Conversation protected from delete");
                    suggestion.SuggestedAction = SweepAction.Archive;
                }
            }
        }
    }
}
