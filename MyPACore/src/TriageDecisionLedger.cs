using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA
{
    /// <summary>
    /// What the triage tab remembers of the mail it has been asked about while it is open.
    ///
    /// Identity is the entry id, never the object reference, and every recording member here is idempotent,
    /// so a late duplicate can never put a decided id back into the pending set.
    ///
    /// Kept independent of COM so queuing, counting and undo can be exercised without Outlook.
    /// </summary>
    public sealed class TriageDecisionLedger
    {
        /// <summary>
        /// Invariant: an id is in at most one of _pending and _decided.
        /// </summary>
        private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _decided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Recorded order, so undo takes the card the user most recently acted on rather than one at random.
        private readonly List<string> _order = new List<string>();

        /// <summary>How many items are still waiting for a verdict.</summary>
        public int PendingCount => _pending.Count;

        /// <summary>How many items already have one.</summary>
        public int DecidedCount => _decided.Count;

        /// <summary>True once something has been decided.</summary>
        public bool HasDecisions => _decided.Count > 0;

        /// <summary>True once there is nothing left to decide. Only after at least one decision, so an
        /// empty sweep still reports that there was nothing to do rather than appearing already finished.</summary>
        public bool IsDrained => _pending.Count == 0 && _decided.Count > 0;

        public bool IsPending(string entryId) =>
            !string.IsNullOrEmpty(entryId) && _pending.Contains(entryId);

        public bool IsDecided(string entryId) =>
            !string.IsNullOrEmpty(entryId) && _decided.Contains(entryId);

        /// <summary>Decided ids, oldest first.</summary>
        public IReadOnlyList<string> DecidedInOrder => _order;

        /// <summary>
        /// Records items handed to the tab. Already-decided items are not re-queued, which is what stops a
        /// message decided a moment ago reappearing if it is announced again. An id already waiting is left
        /// as it stands.
        /// </summary>
        public void Track(string entryId)
        {
            // A decided id is never put back to pending by Track; only Undo and UndoLast requeue.
            if (string.IsNullOrEmpty(entryId) || _decided.Contains(entryId)) return;
            _pending.Add(entryId);
        }

        /// <summary>
        /// Marks an item decided. Returns false for one this ledger was not tracking, or had already decided,
        /// so a card rendered from a snapshot cannot be applied twice.
        /// </summary>
        public bool Decide(string entryId)
        {
            // Only a pending id can be decided, which also covers ids decided already.
            if (string.IsNullOrEmpty(entryId) || !_pending.Remove(entryId)) return false;
            if (_decided.Add(entryId)) _order.Add(entryId);
            return true;
        }

        /// <summary>
        /// Decides each of the given entry ids that is pending and returns how many were decided.
        /// </summary>
        public int DecideAll(IEnumerable<string> entryIds)
        {
            if (entryIds == null) return 0;
            int decided = 0;
            // Copied first, so the caller's sequence can be one of this ledger's own collections.
            foreach (var id in entryIds.ToList())
            {
                if (Decide(id)) decided++;
            }
            return decided;
        }

        /// <summary>
        /// Takes back the most recent decision and requeues it. Returns its id, or null when there is
        /// nothing to take back.
        /// </summary>
        public string UndoLast()
        {
            // Empty order means nothing decided, so null rather than an exception.
            if (_order.Count == 0) return null;
            string id = _order[_order.Count - 1];
            _order.RemoveAt(_order.Count - 1);
            _decided.Remove(id);
            _pending.Add(id);
            return id;
        }

        /// <summary>Takes back a specific decision and requeues it.</summary>
        public bool Undo(string entryId)
        {
            if (string.IsNullOrEmpty(entryId) || !_decided.Remove(entryId)) return false;
            // Removes by the same case-insensitive rule the sets use, so a differently cased id
            // still clears its entry.
            _order.RemoveAll(id => string.Equals(id, entryId, StringComparison.OrdinalIgnoreCase));
            _pending.Add(entryId);
            return true;
        }

        /// <summary>Drops an entry from both the pending and the decided sets.</summary>
        public void Forget(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            _pending.Remove(entryId);
            // The order list is only touched when the id was decided, since pending ids never
            // appear in it.
            if (_decided.Remove(entryId)) _order.RemoveAll(id => string.Equals(id, entryId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Starts again.</summary>
        public void Clear()
        {
            _pending.Clear();
            _decided.Clear();
            _order.Clear();
        }
    }
}
