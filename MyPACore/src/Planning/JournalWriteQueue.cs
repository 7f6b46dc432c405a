using System;
using System.Collections.Generic;

namespace MyPA.Planning
{
    /// <summary>
    /// One change to the work log, waiting to be written to the Journal.
    /// </summary>
    public sealed class JournalWrite
    {
        public JournalWrite(JournalWriteKind kind, WorkLogEntry entry)
        {
            Kind = kind;
            Entry = entry;
        }

        public JournalWriteKind Kind { get; }

        /// <summary>The entry itself; a create records the Journal's entry id on it.</summary>
        public WorkLogEntry Entry { get; }

        /// <summary>How many attempts have failed.</summary>
        public int Attempts { get; internal set; }

        public override string ToString() => $"{Kind} work log {Entry} ({Attempts} attempts)";
    }

    /// <summary>
    /// Work log writes waiting for Outlook, written in the order they were made: an entry is
    /// created before it is corrected or removed, so nothing here is coalesced or reordered.
    /// </summary>
    public sealed class JournalWriteQueue
    {
        /// <summary>After this many failed attempts a write is given up.</summary>
        public const int MaxAttempts = 5;

        private readonly object _gate = new object();
        private readonly List<JournalWrite> _pending = new List<JournalWrite>();

        public int Count { get { lock (_gate) return _pending.Count; } }
        public bool IsEmpty => Count == 0;

        public void Enqueue(JournalWrite write)
        {
            if (write == null || write.Entry == null) return;
            lock (_gate) _pending.Add(write);
        }

        /// <summary>The first <paramref name="max"/> writes, in order.</summary>
        public IReadOnlyList<JournalWrite> TakeBatch(int max)
        {
            if (max <= 0) return Array.Empty<JournalWrite>();
            lock (_gate)
            {
                int n = Math.Min(max, _pending.Count);
                var taken = _pending.GetRange(0, n);
                _pending.RemoveRange(0, n);
                return taken;
            }
        }

        /// <summary>Put a failed write back at the front; false once it is out of attempts.</summary>
        public bool Retry(JournalWrite write)
        {
            if (write == null) return false;
            lock (_gate)
            {
                write.Attempts++;
                if (write.Attempts >= MaxAttempts) return false;
                _pending.Insert(0, write);
                return true;
            }
        }

        /// <summary>Put a write back at the front without spending an attempt.</summary>
        public void Defer(JournalWrite write)
        {
            if (write == null) return;
            lock (_gate) _pending.Insert(0, write);
        }
    }
}
