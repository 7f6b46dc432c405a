using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Contacts;

namespace MyPA.Planning
{
    /// <summary>
    /// One change the planner has made to a task, waiting to be written back.
    /// </summary>
    public sealed class TaskWrite
    {
        /// <summary>An edit not yet stamped; <see cref="OutlookDrain.ApplyTaskEdit"/> stamps it.</summary>
        public TaskWrite(string entryId, TaskWriteKind kind) : this(entryId, kind, 0L) { }

        public TaskWrite(string entryId, TaskWriteKind kind, long revision)
        {
            EntryId = entryId;
            Kind = kind;
            Revision = revision;
        }

        public string EntryId { get; }
        public TaskWriteKind Kind { get; }

        /// <summary>The revision the write was made at.</summary>
        public long Revision { get; }
        public int IntValue { get; set; }
        /// <summary>The day the work was done, or null when only minutes are
        /// known.</summary>
        public DateTime? Start { get; set; }

        public DateTime? Due { get; set; }
        public string TextValue { get; set; }
        public DateTime? Reminder { get; set; }
        public bool ArchiveAfterClearing { get; set; }
        public string LinkToAppointmentKey { get; set; }

        /// <summary>
        /// How many attempts have failed.
        /// </summary>
        public int Attempts { get; internal set; }

        public override string ToString()
        {
            // State, not only identity.
            string detail = "";
            if (Kind == TaskWriteKind.RecordedWork)
                detail = $" recorded={IntValue} on={Start?.ToString("yyyy-MM-dd HH:mm") ?? "none"}";
            else if (Kind == TaskWriteKind.Contacts)
                detail = $" people={ContactList.Parse(TextValue).Count}";
            else if (Start.HasValue || Due.HasValue)
                detail = $" start={Start?.ToString("yyyy-MM-dd") ?? "none"} due={Due?.ToString("yyyy-MM-dd") ?? "none"}";
            else if (Reminder.HasValue)
                detail = $" reminder={Reminder:yyyy-MM-dd HH:mm}";
            else if (!string.IsNullOrEmpty(TextValue))
                detail = " text='" + TextValue + "'";
            else if (IntValue != 0)
                detail = $" value={IntValue}";
            return $"{Kind} on {EntryId}{detail} (rev {Revision}, {Attempts} attempts)";
        }
    }

    /// <summary>
    /// Planner edits that have been applied locally but not yet written back,
    /// held until they can be.
    /// </summary>
    /// <remarks>
    /// One value is kept per task and kind; a newer edit replaces the older one.
    /// </remarks>
    public sealed class TaskWriteQueue
    {
        /// <summary>
        /// After this many failed attempts a write is held aside as failed
        /// instead of being put back.
        /// </summary>
        public const int MaxAttempts = 5;

        private readonly object _gate = new object();
        private readonly List<TaskWrite> _pending = new List<TaskWrite>();
        private readonly List<TaskWrite> _failed = new List<TaskWrite>();

        public int Count { get { lock (_gate) return _pending.Count; } }

        /// <summary>Writes that exhausted their retries.</summary>
        public int FailedCount { get { lock (_gate) return _failed.Count; } }
        public bool IsEmpty => Count == 0;

        /// <summary>Each kind for a task is independent, so one stuck value
        /// cannot block the others.</summary>
        public void Enqueue(TaskWrite write)
        {
            if (write == null || string.IsNullOrEmpty(write.EntryId)) return;
            lock (_gate)
            {
                // Matching is on kind and case-insensitive id; a newer write replaces the older in
                // place, keeping its queue position.
                int i = _pending.FindIndex(w => w.Kind == write.Kind
                    && string.Equals(w.EntryId, write.EntryId, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) _pending[i] = write;
                else _pending.Add(write);
            }
        }

        /// <summary>
        /// Up to <paramref name="max"/> writes, at most one per task. The cap
        /// bounds the batch message.
        /// </summary>
        public IReadOnlyList<TaskWrite> TakeBatch(int max)
        {
            if (max <= 0) return Array.Empty<TaskWrite>();
            lock (_gate)
            {
                var taken = new List<TaskWrite>();
                var tasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var w in _pending)
                {
                    if (taken.Count >= max) break;
                    // Only the first write per task in queue order is taken; that task's other
                    // kinds stay queued for a later batch.
                    if (tasks.Add(w.EntryId)) taken.Add(w);
                }
                foreach (var w in taken) _pending.Remove(w);
                return taken;
            }
        }

        /// <summary>Put a failed write back, unless a newer value for the same
        /// task and kind has already arrived. A write out of attempts is held
        /// aside as failed instead.</summary>
        public bool Retry(TaskWrite write)
        {
            if (write == null) return false;
            lock (_gate)
            {
                write.Attempts++;
                // With MaxAttempts 5, the fifth failure moves the write to the failed list instead
                // of back to the queue.
                if (write.Attempts >= MaxAttempts)
                {
                    _failed.Add(write);
                    return false;
                }
                // A newer queued value wins and the failed one is dropped, though true is still
                // returned.
                if (!_pending.Any(w => w.Kind == write.Kind
                    && string.Equals(w.EntryId, write.EntryId, StringComparison.OrdinalIgnoreCase)))
                    _pending.Insert(0, write);
                return true;
            }
        }

        /// <summary>
        /// Put a write back at the front without spending an attempt, unless a
        /// value for the same task and kind is already queued.
        /// </summary>
        public void Defer(TaskWrite write)
        {
            if (write == null) return;
            lock (_gate)
            {
                if (!_pending.Any(w => w.Kind == write.Kind
                    && string.Equals(w.EntryId, write.EntryId,
                        StringComparison.OrdinalIgnoreCase)))
                    _pending.Insert(0, write);
            }
        }

        /// <summary>Takes the failures for the owner to report and clear.</summary>
        public IReadOnlyList<TaskWrite> TakeFailures()
        {
            lock (_gate)
            {
                var failed = _failed.ToList();
                _failed.Clear();
                return failed;
            }
        }

        /// <summary>
        /// Move every queued edit for a task from one id to another. Returns how
        /// many writes moved — 0 means nothing queued was under the old id.
        /// </summary>
        public int Rekey(string oldEntryId, string newEntryId)
        {
            if (string.IsNullOrEmpty(oldEntryId) || string.IsNullOrEmpty(newEntryId)) return 0;
            // Ids are compared ignoring case, so a change of case alone moves nothing.
            if (string.Equals(oldEntryId, newEntryId, StringComparison.OrdinalIgnoreCase)) return 0;
            lock (_gate)
            {
                int moved = 0;
                for (int i = 0; i < _pending.Count; i++)
                {
                    var w = _pending[i];
                    if (string.Equals(w.EntryId, oldEntryId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The id cannot be changed in place, so the write is
                        // copied under the new one.
                        _pending[i] = new TaskWrite(newEntryId, w.Kind, w.Revision)
                        {
                            IntValue = w.IntValue,
                            Start = w.Start,
                            Due = w.Due,
                            TextValue = w.TextValue,
                            Reminder = w.Reminder,
                            ArchiveAfterClearing = w.ArchiveAfterClearing,
                            LinkToAppointmentKey = w.LinkToAppointmentKey,
                            Attempts = w.Attempts
                        };
                        moved++;
                    }
                }
                return moved;
            }
        }

        /// <summary>Remove and return the first queued write for a task, or
        /// null if there is none.</summary>
        public TaskWrite TakeFirstFor(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return null;
            lock (_gate)
            {
                // The earliest queued write for the task is taken, whatever its kind.
                int i = _pending.FindIndex(w => string.Equals(w.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return null;
                var taken = _pending[i];
                _pending.RemoveAt(i);
                return taken;
            }
        }

        /// <summary>
        /// Look at the first queued write for a task without removing it.
        /// </summary>
        /// <remarks>
        /// Failed writes held aside are not consulted.
        /// </remarks>
        public TaskWrite PeekFirstFor(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return null;
            lock (_gate)
                return _pending.Find(w => string.Equals(w.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drop every queued write for a task. Returns how many were dropped.
        /// </summary>
        public int Discard(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return 0;
            lock (_gate)
                return _pending.RemoveAll(w => string.Equals(w.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        }

        public void Clear()
        {
            lock (_gate)
            {
                _pending.Clear();
                _failed.Clear();
            }
        }
    }
}
