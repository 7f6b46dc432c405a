using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Tasks;

namespace MyPA.Planning
{
    /// <summary>
    /// The result of one planning pass, before any of it is written to Outlook.
    ///
    /// A pass computes everything it is going to do; nothing touches Outlook until
    /// the pass has finished cleanly. A pass that throws part way through therefore
    /// leaves the calendar exactly as it was, which is the whole point.
    /// </summary>
    internal sealed class ReplanRun
    {
        //Keyed by mailbox ENTRY ID, never by store, so two mailboxes never stand in
        //for each other.
        private readonly Dictionary<string, List<PlannedBlock>> _planned =
            new Dictionary<string, List<PlannedBlock>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Existing blocks are keyed the same way as planned ones, so TakeFor returns both halves
        /// for one account together.
        /// </summary>
        private readonly Dictionary<string, List<ExistingBlock>> _existing =
            new Dictionary<string, List<ExistingBlock>>(StringComparer.OrdinalIgnoreCase);

        //One allocator per MAILBOX rather than one for the whole run, so an account's
        //IDs depend on its own work alone.
        private readonly Dictionary<string, TaskBlockIdAllocator> _allocators =
            new Dictionary<string, TaskBlockIdAllocator>(StringComparer.OrdinalIgnoreCase);

        //Remembered per account, not per run, so one account's label is never read as
        //another account's change.
        private readonly Dictionary<string, long> _calendarEpochs =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether the appointments this run read were served from the cache rather
        /// than read fresh.
        /// </summary>
        public bool AppointmentsWereCached { get; set; }

        public void NoteCalendarEpoch(string accountEntryId, long epoch)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }

            _calendarEpochs[accountEntryId] = epoch;
        }

        public bool TryGetCalendarEpoch(string accountEntryId, out long epoch)
        {
            epoch = 0;
            // A blank ID never matches, since NoteCalendarEpoch refuses to store one; epoch is
            // then 0.
            return !string.IsNullOrEmpty(accountEntryId) &&
                   _calendarEpochs.TryGetValue(accountEntryId, out epoch);
        }

        public TaskBlockIdAllocator AllocatorFor(string accountEntryId)
        {
            // A null ID shares the empty-string allocator instead of throwing, unlike the other
            // methods, which reject a blank ID.
            string key = accountEntryId ?? string.Empty;

            TaskBlockIdAllocator allocator;
            if (!_allocators.TryGetValue(key, out allocator))
            {
                allocator = new TaskBlockIdAllocator();
                _allocators[key] = allocator;
            }

            return allocator;
        }

        /// <summary>
        /// Blocks this pass will take back off the calendar, per account.
        /// </summary>
        private readonly Dictionary<string, List<BlockTrim>> _trims =
            new Dictionary<string, List<BlockTrim>>(StringComparer.OrdinalIgnoreCase);

        public void RegisterExisting(string accountEntryId, ExistingBlock block)
        {
            // Entries without an entry ID or account are dropped silently, since nothing could
            // later match them.
            if (block == null || string.IsNullOrEmpty(block.EntryId) ||
                string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }

            List<ExistingBlock> list;
            if (!_existing.TryGetValue(accountEntryId, out list))
            {
                list = new List<ExistingBlock>();
                _existing[accountEntryId] = list;
            }

            list.Add(block);
        }

        /// <summary>
        /// Queue a new block for an account.
        ///
        /// Returns false when the block cannot be applied: without a record there is no
        /// way for a later replan to recognise it, so the next pass would create another
        /// identical block, and the one after that another. Such a block is never queued.
        /// </summary>
        public bool Plan(string accountEntryId, PlannedBlock block)
        {
            if (block == null || string.IsNullOrEmpty(accountEntryId))
            {
                return false;
            }

            if (block.Record == null)
            {
                Logger.LogError(
                    "A block was planned for " + accountEntryId + " with no appointment record " +
                    $"({block.BlockId}, at {block.Start:g}). It was dropped; a block that cannot be " +
                    "recorded would be created again by every replan after this one.");
                return false;
            }

            List<PlannedBlock> list;
            if (!_planned.TryGetValue(accountEntryId, out list))
            {
                list = new List<PlannedBlock>();
                _planned[accountEntryId] = list;
            }

            //Two blocks with the same ID in the same account: the second is dropped.
            if (!string.IsNullOrEmpty(block.BlockId) &&
                list.Any(b => string.Equals(b.BlockId, block.BlockId, StringComparison.Ordinal)))
            {
                Logger.LogError(
                    "Two blocks were planned with the same name for " + accountEntryId + " " +
                    $"({block.BlockId}, at {block.Start:g}). The second was dropped; something has " +
                    "planned this account twice.");
                return false;
            }

            list.Add(block);
            return true;
        }

        /// <summary>
        /// Register a block this pass has decided to take back off the calendar.
        /// </summary>
        public void PlanTrim(string accountEntryId, BlockTrim trim)
        {
            if (trim == null || string.IsNullOrEmpty(trim.EntryId) ||
                string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }

            List<BlockTrim> list;
            if (!_trims.TryGetValue(accountEntryId, out list))
            {
                list = new List<BlockTrim>();
                _trims[accountEntryId] = list;
            }

            list.Add(trim);
        }

        public List<BlockTrim> TakeTrimsFor(string accountEntryId)
        {
            List<BlockTrim> list;
            if (string.IsNullOrEmpty(accountEntryId) || !_trims.TryGetValue(accountEntryId, out list))
            {
                return new List<BlockTrim>();
            }

            // Removing the list makes taking trims one-shot: a second call for the same account
            // returns an empty list.
            _trims.Remove(accountEntryId);
            return list;
        }

        public int PlannedCountFor(string accountEntryId)
        {
            List<PlannedBlock> list;
            return _planned.TryGetValue(accountEntryId ?? string.Empty, out list) ? list.Count : 0;
        }

        public void TakeFor(
            string accountEntryId,
            out List<PlannedBlock> planned,
            out List<ExistingBlock> existing)
        {
            // Either out value is null when the account had nothing of that kind; callers must
            // check. A null account ID throws here, because the dictionary rejects null keys.
            _planned.TryGetValue(accountEntryId, out planned);
            _existing.TryGetValue(accountEntryId, out existing);
            // Removal means a taken account no longer shows up in AccountsNotCommitted.
            _planned.Remove(accountEntryId);
            _existing.Remove(accountEntryId);
        }

        public IEnumerable<string> AccountsNotCommitted()
        {
            // Accounts with an empty planned list are not reported, so only accounts still holding
            // queued blocks count as uncommitted.
            return _planned.Where(e => e.Value != null && e.Value.Count > 0)
                           .Select(e => e.Key);
        }
    }
}
