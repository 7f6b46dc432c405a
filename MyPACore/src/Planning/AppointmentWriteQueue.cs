using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// One change the planner has made to an appointment, waiting to be written back.
    /// </summary>
    public sealed class AppointmentWrite
    {
        public AppointmentWrite(string storeKey, string accountEntryId, AppointmentWriteKind kind, long revision)
        {
            StoreKey = storeKey;
            AccountEntryId = accountEntryId;
            Kind = kind;
            Revision = revision;
        }

        /// <summary>The key the store holds the appointment under.</summary>
        public string StoreKey { get; }

        /// <summary>The account whose calendar a create goes to.</summary>
        public string AccountEntryId { get; }
        public AppointmentWriteKind Kind { get; }

        /// <summary>The revision the write was made at.</summary>
        public long Revision { get; }

        /// <summary>What an update changes.</summary>
        public AppointmentEdit Edit { get; set; }

        /// <summary>The Outlook item a delete removes.</summary>
        public string EntryId { get; set; }

        /// <summary>The start of the one occurrence a delete removes, for a recurring item.</summary>
        public DateTime? OccurrenceStart { get; set; }

        /// <summary>How many attempts have failed.</summary>
        public int Attempts { get; internal set; }

        public override string ToString()
        {
            string detail = Kind == AppointmentWriteKind.Update && Edit != null ? " [" + Edit + "]" : "";
            return $"{Kind} appointment {StoreKey}{detail} (rev {Revision}, {Attempts} attempts)";
        }
    }

    /// <summary>
    /// Appointment edits that have been applied locally but not yet written back, held until
    /// they can be. The mirror of <see cref="TaskWriteQueue"/>.
    /// </summary>
    /// <remarks>
    /// One write is kept per appointment and kind; a newer update is folded into the older one,
    /// so the fields the older one changed are still written.
    /// </remarks>
    public sealed class AppointmentWriteQueue
    {
        /// <summary>
        /// After this many failed attempts a write is given up.
        /// </summary>
        public const int MaxAttempts = 5;

        private readonly object _gate = new object();
        private readonly List<AppointmentWrite> _pending = new List<AppointmentWrite>();

        public int Count { get { lock (_gate) return _pending.Count; } }
        public bool IsEmpty => Count == 0;

        private static bool Same(AppointmentWrite a, string storeKey)
            => string.Equals(a.StoreKey, storeKey, StringComparison.OrdinalIgnoreCase);

        public void Enqueue(AppointmentWrite write)
        {
            if (write == null || string.IsNullOrEmpty(write.StoreKey)) return;
            lock (_gate)
            {
                int i = _pending.FindIndex(w => w.Kind == write.Kind && Same(w, write.StoreKey));
                if (i < 0)
                {
                    _pending.Add(write);
                    return;
                }
                // The newer write takes the older one's place in the queue; an update carries the
                // older edit's changes forward under its own.
                if (write.Kind == AppointmentWriteKind.Update && _pending[i].Edit != null)
                    write.Edit = _pending[i].Edit.Then(write.Edit);
                _pending[i] = write;
            }
        }

        /// <summary>
        /// Up to <paramref name="max"/> writes, at most one per appointment, so a create is
        /// written before the edits that follow it.
        /// </summary>
        public IReadOnlyList<AppointmentWrite> TakeBatch(int max)
        {
            if (max <= 0) return Array.Empty<AppointmentWrite>();
            lock (_gate)
            {
                var taken = new List<AppointmentWrite>();
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var w in _pending)
                {
                    if (taken.Count >= max) break;
                    if (keys.Add(w.StoreKey)) taken.Add(w);
                }
                foreach (var w in taken) _pending.Remove(w);
                return taken;
            }
        }

        /// <summary>Put a failed write back at the front, unless a newer one for the same
        /// appointment and kind has arrived. False once the write is out of attempts.</summary>
        public bool Retry(AppointmentWrite write)
        {
            if (write == null) return false;
            lock (_gate)
            {
                write.Attempts++;
                if (write.Attempts >= MaxAttempts) return false;
                PutBack(write);
                return true;
            }
        }

        /// <summary>Put a write back at the front without spending an attempt.</summary>
        public void Defer(AppointmentWrite write)
        {
            if (write == null) return;
            lock (_gate) PutBack(write);
        }

        private void PutBack(AppointmentWrite write)
        {
            int i = _pending.FindIndex(w => w.Kind == write.Kind && Same(w, write.StoreKey));
            if (i < 0)
            {
                _pending.Insert(0, write);
                return;
            }
            // A newer update queued meanwhile still needs what this one was to write.
            if (write.Kind == AppointmentWriteKind.Update && write.Edit != null)
                _pending[i].Edit = write.Edit.Then(_pending[i].Edit);
        }

        /// <summary>Move every queued write from one key to another; how many moved.</summary>
        public int Rekey(string oldStoreKey, string newStoreKey)
        {
            if (string.IsNullOrEmpty(oldStoreKey) || string.IsNullOrEmpty(newStoreKey)) return 0;
            if (string.Equals(oldStoreKey, newStoreKey, StringComparison.OrdinalIgnoreCase)) return 0;
            lock (_gate)
            {
                int moved = 0;
                for (int i = 0; i < _pending.Count; i++)
                {
                    var w = _pending[i];
                    if (!Same(w, oldStoreKey)) continue;
                    _pending[i] = new AppointmentWrite(newStoreKey, w.AccountEntryId, w.Kind, w.Revision)
                    {
                        Edit = w.Edit,
                        EntryId = w.EntryId,
                        OccurrenceStart = w.OccurrenceStart,
                        Attempts = w.Attempts
                    };
                    moved++;
                }
                return moved;
            }
        }

        /// <summary>Remove and return the first queued write for an appointment, or null.</summary>
        public AppointmentWrite TakeFirstFor(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey)) return null;
            lock (_gate)
            {
                int i = _pending.FindIndex(w => Same(w, storeKey));
                if (i < 0) return null;
                var taken = _pending[i];
                _pending.RemoveAt(i);
                return taken;
            }
        }

        /// <summary>The first queued write for an appointment, left in place; null if none.</summary>
        public AppointmentWrite PeekFirstFor(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey)) return null;
            lock (_gate) return _pending.Find(w => Same(w, storeKey));
        }

        /// <summary>Drop every queued write for an appointment; how many were dropped.</summary>
        public int Discard(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey)) return 0;
            lock (_gate) return _pending.RemoveAll(w => Same(w, storeKey));
        }
    }
}
